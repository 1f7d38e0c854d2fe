/*
 * Draws the main viewport camera's four world-space corners as a closed outline over the active
 * color target, reading depth only. The line color depends on the current GUI mode and is tinted
 * by the camera's own color. ValidatePass re-fetches the needed scene objects and the main
 * viewport every frame and logs a throttled warning while any of them is missing.
 */
using System;
using Velreno.LWRPRendering;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

public class DrawViewportBoundsRenderPass : ScriptableRenderPass
{
    [Serializable]
    public class DrawViewportBoundsSettings
    {
        public RenderPassEvent Event;
        public Material LineMaterial;
        public Color LinePaintModeBaseColor;
        public Color LineAnimationModeBaseColor;
    }

    private class PassData
    {
        public TTSceneGraphCamera sceneGraphCamera;
    }

    private Material _lineMaterial;
    private ComputeBuffer _linesBuffer;
    private Color _basePaintColor;
    private Color _baseAnimationColor;

    private TTData itsData;
    private TTSceneGraph itsSceneGraph;
    private TTSceneGraphViewport _mainViewport;
    private IViewportManager itsViewportManager => Locator.Resolve<IViewportManager>();
    private TTUniverse itsUniverse;

    /// <summary>
    /// Property IDs are computed once instead of hashing the names on every draw.
    /// </summary>
    private static readonly int s_color = Shader.PropertyToID("_Color");
    private static readonly int s_lines = Shader.PropertyToID("_Lines");

    public DrawViewportBoundsRenderPass(DrawViewportBoundsSettings settings)
    {
        renderPassEvent = settings.Event;
        // Makes a private copy of the material, so SetBuffer and SetColor in DrawViewport don't
        // alter the shared asset. Dispose destroys this copy.
        _lineMaterial = GameObject.Instantiate(settings.LineMaterial);
        _linesBuffer = new ComputeBuffer(4, sizeof(float) * 6);
        _basePaintColor = settings.LinePaintModeBaseColor;
        _baseAnimationColor = settings.LineAnimationModeBaseColor;
    }

    public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
    {
        if ( !ValidatePass() )
        {
            return;
        }

        using (var builder = renderGraph.AddRasterRenderPass<PassData>("DrawViewportBounds", out var passData))
        {
            // setup pass inputs and outputs
            UniversalResourceData resourceData = frameData.Get<UniversalResourceData>();

            // The camera is read from the main viewport at record time and reaches the render
            // function through PassData.
            passData.sceneGraphCamera = _mainViewport.GetViewportCamera() ;


            builder.SetRenderAttachment(resourceData.activeColorTexture, 0, AccessFlags.ReadWrite);
            builder.SetRenderAttachmentDepth(resourceData.activeDepthTexture, AccessFlags.Read);

            // handle render function
            builder.SetRenderFunc((PassData data, RasterGraphContext context) =>
            {
                ExecutePass(data, context);
            });
        }
    }

    private void ExecutePass(PassData data, RasterGraphContext context)
    {
        DrawViewport(context.cmd, data.sceneGraphCamera);
    }

    private void DrawViewport(RasterCommandBuffer cmd, TTSceneGraphCamera camera)
    {
        var corners = camera.GetCornersWorldSpace();
        var linesArray = new Line[4];
        // Joins corners 0-1, 1-2, 2-3 and 3-0, closing a loop through the four returned corners.
        linesArray[0] = new Line { a = corners[0], b = corners[1] };
        linesArray[1] = new Line { a = corners[2], b = corners[1] };
        linesArray[2] = new Line { a = corners[2], b = corners[3] };
        linesArray[3] = new Line { a = corners[0], b = corners[3] };
        _linesBuffer.SetData(linesArray);

        _lineMaterial.SetBuffer(s_lines, _linesBuffer);
        // Animation mode uses the animation base color and every other mode the paint color. The
        // result is multiplied component-wise by the camera color, so white × (1, 0.5, 0, 1) gives
        // (1, 0.5, 0, 1).
        _lineMaterial.SetColor(s_color, (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation ? _baseAnimationColor : _basePaintColor) * camera.GetColor());

        // The buffer and color are set on the material itself, which works because there is only
        // one outline and one draw per frame. Eight vertices make four segments.
        cmd.DrawProcedural(Matrix4x4.identity, _lineMaterial, 0, MeshTopology.Lines, 4 * 2);
    }

    public void Dispose()
    {
        _linesBuffer?.Release();
        _linesBuffer = null;

        if (_lineMaterial != null)
        {
            // Destroys the copy made in the constructor.
            GameObject.DestroyImmediate(_lineMaterial);
            _lineMaterial = null;
        }
    }
    private bool ValidatePass()
    {
        if ( !itsSceneGraph )
        {
            itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>() ;
        }

        if (!itsData)
        {
            itsData = KGFAccessor.GetObject<TTData>();
        }
        
        if (!itsUniverse)
        {
            itsUniverse = KGFAccessor.GetObject<TTUniverse>();
        }
        
        if (itsViewportManager != null)
        {
            // Re-read on every call so that a change of main viewport takes effect on the next
            // frame.
            _mainViewport = itsViewportManager.GetMainViewport();
        }

        // Return false if any of the required objects are missing or viewport camera is null.
        bool valid = itsSceneGraph != null && itsViewportManager != null && itsData != null && itsUniverse != null &&
                     _mainViewport != null && _mainViewport.GetViewportCamera() != null;

        // Logs only on frames whose count is a multiple of 120, so a lasting failure doesn't flood
        // the console.
        if (!valid && Time.frameCount % 120 == 0)
        {
            Debug.LogWarning($"[ViewportBounds] ValidatePass FAILED — sg:{itsSceneGraph != null} vm:{itsViewportManager != null} data:{itsData != null} uni:{itsUniverse != null} vp:{_mainViewport != null} cam:{(_mainViewport != null ? (_mainViewport.GetViewportCamera() != null).ToString() : "n/a")}");
        }

        return valid;
    }
}
