/*
 * Draws the scene-graph layers' line-brush, image-brush and eraser meshes from the shared
 * CachedDrawBuffer into the camera's targets, by one of two routes. When RenderTextureManager
 * offers a workspace intermediate texture, an unsafe pass clears that texture, draws into it
 * (possibly in a reduced viewport) and blits the result to the camera color target. Otherwise a
 * raster pass draws straight into camera color and depth. Both routes update the cache when the
 * scene has changed, refresh frustum culling for the camera, and use desaturated brush materials
 * in animation mode. ValidatePass resolves the scene objects lazily and initializes the cache;
 * recording stops with no layers or in full-screen mode.
 */
using Velreno.LWRPRendering;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

public class DrawMeshesRenderPass : ScriptableRenderPass
{
    /// <summary>
    /// With AnimationModeColoring off the pass always uses paint-mode materials; Wrapping defaults
    /// to true.
    /// </summary>
    [System.Serializable]
    public class DrawMeshesSettings
    {
        public LayerMask LayerMask;
        public RenderPassEvent Event;
        public Material LineBrushMaterial;
        public Material LineBrushDesaturatedMaterial;
        public Material ImageBrushMaterial;
        public Material ImageBrushDesaturatedMaterial;
        public Material EraserMaterial;
        public bool AnimationModeColoring = false;
        public bool CanvasCulling = false;
        public bool Wrapping = true;
    }

    /// <summary>
    /// Per-pass snapshot; in the raster route Intermediate is null and ClearColor is left at
    /// default.
    /// </summary>
    private class PassData
    {
        public TTData.eGuiMode Mode;
        public TextureHandle ColorTarget;
        public TextureHandle DepthTarget;
        public RenderTexture Intermediate;
        public Color ClearColor;
        public Camera Camera;
        // Store scaled dimensions so they're immutable for this pass
        public int ScaledWidth;
        public int ScaledHeight;
    }

    // Working variables
    private LayerMask _layerMask;
    private Material _lineBrushMaterial;
    private Material _lineBrushDesaturatedMaterial;
    private Material _imageBrushMaterial;
    private Material _imageBrushDesaturatedMaterial;
    private Material _eraserMaterial;
    private bool _animationModeColoring = false;
    /// <summary>
    /// Overwritten in the constructor by the settings value.
    /// </summary>
    private bool _wrapping = false;

    private TTData itsData;
    private TTSceneGraph itsSceneGraph;
    private TTSceneGraphLayerManager _layerManager;
    private TTUniverse itsUniverse;
    /// <summary>
    /// Half of the universe's WorldSize, e.g. a world size of (100, 60) gives (50, 30); it is set
    /// only when the universe is first found.
    /// </summary>
    private Vector2 itsUniverseSize;

    public DrawMeshesRenderPass(DrawMeshesSettings settings)
    {
        renderPassEvent = settings.Event;
        _layerMask = settings.LayerMask;
        _lineBrushMaterial = settings.LineBrushMaterial;
        _lineBrushDesaturatedMaterial = settings.LineBrushDesaturatedMaterial;
        _imageBrushMaterial = settings.ImageBrushMaterial;
        _imageBrushDesaturatedMaterial = settings.ImageBrushDesaturatedMaterial;
        _eraserMaterial = settings.EraserMaterial;
        _animationModeColoring = settings.AnimationModeColoring;
        _wrapping = settings.Wrapping;
    }

    public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
    {
        if (!ValidatePass())
            return;

        // When coloring is disabled the mode is forced to ePaint, so the desaturated materials are
        // never chosen.
        TTData.eGuiMode guiMode = _animationModeColoring ? itsData.GetGuiMode() : TTData.eGuiMode.ePaint;

        if (itsSceneGraph.GetSceneGraphLayersAsDepthsortedList().Count == 0)
        {
            // Still update cache even if no layers so the cache validation state is current
            CachedDrawBuffer.UpdateIfNeeded(itsSceneGraph, itsUniverseSize, _wrapping, _layerMask, 
                _lineBrushMaterial, _imageBrushMaterial, _eraserMaterial);
            return;
        }

        // Unlike the empty-layer case, full-screen mode records nothing and leaves the cache
        // untouched this frame.
        if(itsData.GetFullScreen())
            return; // pass culling

        // A null intermediate texture selects the direct raster route below.
        RenderTexture intermediateTexture = RenderTextureManager.WorkspaceIntermediateTexture;

        UniversalResourceData resourceData = frameData.Get<UniversalResourceData>();
        UniversalCameraData cameraData = frameData.Get<UniversalCameraData>();

        if (intermediateTexture != null)
        {
            using (var builder = renderGraph.AddUnsafePass<PassData>("DrawMeshes (HCD)", out var passData))
            {
                passData.Mode = guiMode;
                passData.ColorTarget = resourceData.activeColorTexture;
                passData.DepthTarget = resourceData.activeDepthTexture;
                passData.Intermediate = intermediateTexture;
                passData.ClearColor = cameraData.camera.backgroundColor;
                passData.Camera = cameraData.camera;
                passData.ScaledWidth = RenderTextureManager.WorkspaceScaledWidth;
                passData.ScaledHeight = RenderTextureManager.WorkspaceScaledHeight;

                // The unsafe pass binds its own targets, so its writes to camera color and depth
                // are declared with UseTexture instead of attachments.
                builder.UseTexture(resourceData.activeColorTexture, AccessFlags.Write);
                builder.UseTexture(resourceData.activeDepthTexture, AccessFlags.Write);

                // Kept even though the graph may see no reader of its output.
                builder.AllowPassCulling(false);
                builder.SetRenderFunc((PassData data, UnsafeGraphContext context) => { ExecuteUnsafePass(data, context); });
            }
        }
        else
        {
            using (var builder = renderGraph.AddRasterRenderPass<PassData>("DrawMeshes", out var passData))
            {
                passData.Mode = guiMode;
                passData.ColorTarget = resourceData.activeColorTexture;
                passData.DepthTarget = resourceData.activeDepthTexture;
                passData.Intermediate = null;
                passData.ClearColor = default;
                passData.Camera = cameraData.camera;

                // Both attachments are read-write so the meshes draw over existing color and test
                // against and write existing depth.
                builder.SetRenderAttachment(resourceData.activeColorTexture, 0, AccessFlags.ReadWrite);
                builder.SetRenderAttachmentDepth(resourceData.activeDepthTexture, AccessFlags.ReadWrite);
                builder.AllowPassCulling(false);
                // Lets the render function change global render state, which a raster pass may not
                // do otherwise.
                builder.AllowGlobalStateModification(true);

                builder.SetRenderFunc((PassData data, RasterGraphContext context) => { ExecuteRasterPass(data, context); });
            }
        }
    }

    private void ExecuteRasterPass(PassData data, RasterGraphContext context)
    {
        // Animation mode is judged from the mode captured when recording, not from the current
        // data.
        bool animationMode = (data.Mode == TTData.eGuiMode.eAnimation);
        
        // Update cache if scene has changed (fast path - skips if no changes)
        CachedDrawBuffer.UpdateIfNeeded(itsSceneGraph, itsUniverseSize, _wrapping, _layerMask,
            _lineBrushMaterial, _imageBrushMaterial, _eraserMaterial);
        
        // Refresh frustum planes for the camera being rendered (per-frame culling)
        float canvasCullingZ = 0.2f * itsUniverseSize.x;
        CachedDrawBuffer.RefreshFrustumForCamera(data.Camera, itsUniverseSize, canvasCullingZ);
        
        // Select appropriate materials based on mode
        Material lineMaterial = animationMode ? _lineBrushDesaturatedMaterial : _lineBrushMaterial;
        Material imageMaterial = animationMode ? _imageBrushDesaturatedMaterial : _imageBrushMaterial;
        
        // Execute draw from cache
        CachedDrawBuffer.Execute(context.cmd, animationMode, lineMaterial, imageMaterial, _eraserMaterial,
            itsUniverseSize, _wrapping, animationMode);
    }

    private void ExecuteUnsafePass(PassData data, UnsafeGraphContext context)
    {
        var cmd = CommandBufferHelpers.GetNativeCommandBuffer(context.cmd);

        // The intermediate's earlier contents are discarded and then cleared to the camera
        // background color, so drawing starts from an empty canvas.
        cmd.SetRenderTarget(data.Intermediate, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.DontCare);
        cmd.ClearRenderTarget(true, true, data.ClearColor);

        int viewportWidth = data.Intermediate.width;   // Actual render texture size
        int viewportHeight = data.Intermediate.height;
        int scaledWidth = data.ScaledWidth;            // Our captured scaled size
        int scaledHeight = data.ScaledHeight;
        
        // True when either captured dimension is smaller, e.g. a 1920x1080 texture with a 960x540
        // scaled size limits drawing to the bottom-left 960x540 region.
        bool isScaledDown = scaledWidth < viewportWidth || scaledHeight < viewportHeight;
        if (isScaledDown) {
            cmd.SetViewport(new Rect(0, 0, scaledWidth, scaledHeight));
        }

        bool animationMode = (data.Mode == TTData.eGuiMode.eAnimation);
        
        // Update cache if scene has changed (fast path - skips if no changes)
        CachedDrawBuffer.UpdateIfNeeded(itsSceneGraph, itsUniverseSize, _wrapping, _layerMask,
            _lineBrushMaterial, _imageBrushMaterial, _eraserMaterial);
        
        // Refresh frustum planes for the camera being rendered (per-frame culling)
        float canvasCullingZ = 0.2f * itsUniverseSize.x;
        CachedDrawBuffer.RefreshFrustumForCamera(data.Camera, itsUniverseSize, canvasCullingZ);
        
        // Select appropriate materials based on mode
        Material lineMaterial = animationMode ? _lineBrushDesaturatedMaterial : _lineBrushMaterial;
        Material imageMaterial = animationMode ? _imageBrushDesaturatedMaterial : _imageBrushMaterial;
        
        // Execute draw from cache
        CachedDrawBuffer.Execute(cmd, animationMode, lineMaterial, imageMaterial, _eraserMaterial, 
            itsUniverseSize, _wrapping, animationMode);

        var colorHandle = (RTHandle)data.ColorTarget;

        if (isScaledDown)
        {
            // Scale only needed when working at reduced resolution
            float sx = (float)scaledWidth / viewportWidth;
            float sy = (float)scaledHeight / viewportHeight;

            cmd.Blit(data.Intermediate, colorHandle, new Vector2(sx, sy), Vector2.zero);
        }
        else
        {
            // Not scaled down — direct blit, no scale needed
            cmd.Blit(data.Intermediate, colorHandle);
        }
    }

    private bool ValidatePass()
    {
        // Each object is looked up again only while it is still missing.
        if (!itsSceneGraph)
            itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        if (!(bool)itsData)
            itsData = KGFAccessor.GetObject<TTData>();
        if (_layerManager == null)
            _layerManager = KGFAccessor.GetObject<TTSceneGraphLayerManager>();
        if (!(bool)itsUniverse)
        {
            itsUniverse = KGFAccessor.GetObject<TTUniverse>();
            // The size is computed only when the lookup succeeds; if the universe turns up on a
            // later frame, it is computed then.
            if (itsUniverse != null)
                itsUniverseSize = itsUniverse.WorldSize / 2;
        }

        if (itsSceneGraph != null && _layerManager != null)
        {
            // Runs on every record once both objects exist, so CachedDrawBuffer.Initialize is
            // called again each frame.
            CachedDrawBuffer.Initialize(itsSceneGraph, _layerManager);
        }

        // The layer manager is not part of this result, so recording can go ahead without it.
        return itsSceneGraph != null && itsData != null && itsUniverse != null;
    }
}
