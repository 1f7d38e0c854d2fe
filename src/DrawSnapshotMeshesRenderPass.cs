/*
 * Renders the scene-graph layers that belong to the current snapshot node into the active color
 * and depth targets. RecordRenderGraph resolves the scene graph and managers and skips the frame
 * when there are no layers. It then captures the layer list, capture mode, opacity flag and
 * main-viewport bounds in PassData. At execution the targets are cleared; in snapshot capture mode
 * the layers are first drawn with the prepass materials, then depth is cleared and the brush
 * materials draw them again. Each drawn layer gets a growing global depth bias, and within a layer
 * erasers, images and strokes are drawn in a fixed order.
 */
using System;
using System.Collections.Generic;
using Velreno.LWRPRendering;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using static TTSnapshotManager;

public class DrawSnapshotMeshesRenderPass : ScriptableRenderPass
{
    /// <summary>
    /// State gathered while the pass is recorded and read later by the render function.
    /// </summary>
    private class PassData
    {
        public List<TTSceneGraphLayer> Layers;
        public eCaptureMode CaptureMode;
        public bool ForceOpaqueLayerAlpha;
        public Bounds? ViewportBounds; // null if no main viewport exists

        public PassData()
        {
        }
    }

    [Serializable]
    public class DrawSnapshotMeshesSettings
    {
        public RenderPassEvent Event;
        public Material LineBrushMaterial;
        public Material ImageBrushMaterial;
        public Material EraserMaterial;
        public Material LinePrepassMaterial;
        public Material ImagePrepassMaterial;

        public bool CanvasCulling;
    }

    private Material _lineBrushMaterial;
    private Material _imageBrushMaterial;
    private Material _eraserMaterial;
    private Material _linePrepassMaterial;
    private Material _imagePrepassMaterial;

    private bool _culling;

    private TTData _data;
    private TTSceneGraph _sceneGraph;

    /// <summary>
    /// Resolved through the locator on every access rather than cached.
    /// </summary>
    private IViewportManager SceneGraphViewportManager => Locator.Resolve<IViewportManager>();
    private ISnapshotManager SnapshotManager => Locator.Resolve<ISnapshotManager>();
    
    

    private static readonly int LayerDepthBiasProp = Shader.PropertyToID("_LayerDepthBias");

    private string _renderPassName = "DrawSnapshotMeshesPass";

    public DrawSnapshotMeshesRenderPass(DrawSnapshotMeshesSettings settings)
    {
        renderPassEvent = settings.Event;
        _lineBrushMaterial = settings.LineBrushMaterial;
        _imageBrushMaterial = settings.ImageBrushMaterial;
        _eraserMaterial = settings.EraserMaterial;
        _linePrepassMaterial = settings.LinePrepassMaterial;
        _imagePrepassMaterial = settings.ImagePrepassMaterial;

        _culling = settings.CanvasCulling;
    }


    public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
    {
        if (!ValidatePass())
        {
            return;
        }

        if (_sceneGraph.GetSceneGraphLayersAsDepthsortedList().Count == 0)
        {
            return;
        }

        Bounds? viewportBounds = null;
        if (SceneGraphViewportManager.HasMainViewport())
        {
            // Bounds of the main viewport's camera, which DrawMeshes uses to cull layers lying
            // outside it.
            viewportBounds = _sceneGraph.GetSceneGraphCamera(Locator.Resolve<IViewportManager>().GetMainViewport().GetCameraID()).CalculateBounds();
        }

        using (var builder = renderGraph.AddRasterRenderPass<PassData>(_renderPassName, out var passData))
        {
            // Keeps the render graph from removing the pass. Global state modification must be
            // allowed because the render function sets the layer depth bias with SetGlobalFloat.
            builder.AllowPassCulling(false);
            builder.AllowGlobalStateModification(true);
            UniversalResourceData resourceData = frameData.Get<UniversalResourceData>();
            builder.SetRenderAttachment(resourceData.activeColorTexture, 0, AccessFlags.Write);
            builder.SetRenderAttachmentDepth(resourceData.activeDepthTexture, AccessFlags.Write);

            passData.Layers = _sceneGraph.GetSceneGraphLayersAsDepthsortedList();
            passData.CaptureMode = SnapshotManager.GetCaptureMode();
            passData.ForceOpaqueLayerAlpha = SnapshotManager.GetForceOpaqueLayerAlpha();
            passData.ViewportBounds = viewportBounds;

            builder.SetRenderFunc((PassData data, RasterGraphContext context) =>
            {
                ExecutePass(data, context);
            });
        }
    }

    private void ExecutePass(PassData data, RasterGraphContext context)
    {
        CachedDrawBuffer.BindPlaceholderBuffers(context.cmd);
        Guid snapshotNodeID = SnapshotManager.GetSnapshotNodeID();
        if (data.CaptureMode == eCaptureMode.Snapshot)
        {
            // Snapshot mode starts from transparent black, and this first DrawMeshes call passes
            // true so the prepass materials are used.
            context.cmd.ClearRenderTarget(true, true, new Color(0f, 0f, 0f, 0f));
            DrawMeshes(data, context, snapshotNodeID, true, data.ForceOpaqueLayerAlpha);
        }
        else
        {
            context.cmd.ClearRenderTarget(true, true, SnapshotManager.GetBackgroundColor());
        }
        
        // Clears depth only, keeping the color from the prepass or background, so the main draw
        // starts from empty depth.
        context.cmd.ClearRenderTarget(true,false,Color.clear);
        DrawMeshes(data, context, snapshotNodeID, false, data.ForceOpaqueLayerAlpha);
        
        // Resets the bias so draws after this pass don't inherit the last layer's offset.
        context.cmd.SetGlobalFloat(LayerDepthBiasProp, 0.0f);

    }

    private void DrawMeshes(PassData data, RasterGraphContext context, Guid snapshotNodeID, bool alphaMask, bool forceOpaqueLayerAlpha)
    {
        bool isCaptureModeSnapshot = data.CaptureMode == eCaptureMode.Snapshot;
        
        // Counts only layers actually drawn, so skipped layers don't use up a bias step.
        int layersToProcess = 0;
        
        float stepSize = CachedDrawBuffer.DepthBiasPerLayer;

        foreach (TTSceneGraphLayer layer in data.Layers)
        {
            if(!layer.GetGameObject().activeInHierarchy)
                continue; 
            
            // Only layers whose root node is the current snapshot node are drawn.
            if (!snapshotNodeID.Equals(layer.GetRootNode().GetID()))
                continue;
            
            // Viewport culling applies only outside snapshot mode, when CanvasCulling was set and
            // a main viewport supplied bounds.
            if (!isCaptureModeSnapshot && _culling && data.ViewportBounds.HasValue &&
                !DrawUtil.IsLayerIntersectingViewport(layer, data.ViewportBounds.Value))
            {
                continue;
            }
            
            // Layers arrive depth-sorted. The first layer drawn gets zero bias and the third gets
            // 2 × DepthBiasPerLayer.
            context.cmd.SetGlobalFloat(LayerDepthBiasProp, layersToProcess * stepSize);
            DrawLayerSnapshot(context.cmd, layer, alphaMask, forceOpaqueLayerAlpha);
            layersToProcess++;
        }
    }

    private void DrawLayerSnapshot(RasterCommandBuffer commandBuffer, TTSceneGraphLayer layer, bool prepass,
        bool forceOpaqueLayerAlpha)
    {
        // ForceOpaqueLayerAlpha replaces the layer's animated global alpha with full opacity.
        float alpha = forceOpaqueLayerAlpha ? 1.0f : layer.GetNodeAnimations().GetAlphaGlobal();

        List<TTSceneGraphMesh> meshes = layer.GetMeshes();
        int meshIndex = 0;

        List<TTSceneGraphLine> lines = layer.GetLines();
        int lineIndex = 0;

        // Draws only the leading run of eraser meshes, always with the eraser material whatever
        // the prepass flag. meshIndex is left on the first non-eraser mesh for the later loop.
        // With meshes [eraser, eraser, brush], indices 0 and 1 are drawn here and index 2 after
        // the images.
        for (; meshIndex < meshes.Count; meshIndex++)
        {
            var mesh = meshes[meshIndex];
            if (!mesh.GetIsEraser())
            {
                break;
            }

            DrawUtil.DrawBakedMeshSnapshot(commandBuffer, mesh, _eraserMaterial, alpha);
        }

        // Lines are drawn only when the layer has no meshes. Null entries are passed over, and as
        // with meshes only the leading eraser lines are drawn here.
        for (; meshes.Count == 0 && lineIndex < lines.Count; lineIndex++)
        {
            var line = lines[lineIndex];
            if (line is null)
            {
                continue;
            }

            if (!line.GetIsEraser())
            {
                break;
            }

            // Finished and unfinished lines go through separate DrawUtil calls.
            if (line.IsFinished())
            {
                DrawUtil.DrawFinishedLineSnapshot(commandBuffer, line, _eraserMaterial, alpha);
            }
            else
            {
                DrawUtil.DrawUnfinishedLineSnapshot(commandBuffer, line, _eraserMaterial, alpha); 
            }
        }

        var images = layer.GetImages();

        // Images are drawn after the erasers and before the remaining strokes.
        foreach (var image in images)
        {
            var material = prepass ? _imagePrepassMaterial : _imageBrushMaterial;
            DrawUtil.DrawImageSnapshot(commandBuffer, image, material, alpha);
        }

        // Resumes at meshIndex, where the eraser loop stopped.
        for (; meshIndex < meshes.Count; meshIndex++)
        {
            var material = prepass ? _linePrepassMaterial : _lineBrushMaterial;

            DrawUtil.DrawBakedMeshSnapshot(commandBuffer, meshes[meshIndex], material, alpha);
        }

        // Resumes at lineIndex, under the same no-meshes condition as the eraser line loop.
        for (; meshes.Count == 0 && lineIndex < lines.Count; lineIndex++)
        {
            var line = lines[lineIndex];
            if (line is null)
            {
                continue;
            }

            var material = prepass ? _linePrepassMaterial : _lineBrushMaterial;

            if (line.IsFinished())
            {
                DrawUtil.DrawFinishedLineSnapshot(commandBuffer, line, material, alpha);
            }
            else
            {
                DrawUtil.DrawUnfinishedLineSnapshot(commandBuffer, line, material, alpha);
            }
        }
    }

    private bool ValidatePass()
    {
        // Scene objects are looked up once and cached, while both managers are resolved again on
        // every call.
        if (_data == null)
        {
            _data = KGFAccessor.GetObject<TTData>();
        }
        if (_sceneGraph == null)
        {
            _sceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        }
        return _data != null && _sceneGraph != null && SceneGraphViewportManager != null && SnapshotManager != null;
    }
}
