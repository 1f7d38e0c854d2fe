/*
 * Defines the render features that put the app's passes into the Universal pipeline. A generic
 * base builds the pass in Create from a settings object. Its AddRenderPasses then enqueues that
 * pass for each camera that RendersFor accepts. Subclasses supply the pass, and some add a camera
 * filter or disposal. Two features keep static camera state: the selection eraser holds one
 * request of camera, layer and target, set and cleared from outside, and the display blit keeps a
 * set of switched-on cameras that its Create empties.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Velreno.LWRPRendering
{
    /// <summary>
    /// A renderer feature that makes one pass from its settings and queues it for the cameras of its
    /// renderer. Set itsSettings before the renderer is built: the renderer calls Create.
    /// </summary>
    public abstract class VelrenoPassFeature<TPass, TSettings> : ScriptableRendererFeature
        where TPass : ScriptableRenderPass where TSettings : class, new()
    {
        /// <summary>
        /// The new() constraint lets every feature start with default settings; this same object is
        /// handed to the pass in Create.
        /// </summary>
        public TSettings itsSettings = new TSettings();
        protected TPass itsPass;

        public override void Create()
        {
            // Each Create replaces the pass, so settings changed afterwards reach the pass only
            // where it reads them from the shared object.
            itsPass = CreatePass(itsSettings);
        }

        protected abstract TPass CreatePass(TSettings theSettings);

        /// <summary>
        /// Subclasses narrow this to choose the cameras a pass runs for; by default every camera of
        /// the renderer gets it.
        /// </summary>
        protected virtual bool RendersFor(Camera theCamera)
        {
            return true;
        }

        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            // The null check covers calls made before Create has built a pass.
            if (itsPass != null && RendersFor(renderingData.cameraData.camera))
            {
                renderer.EnqueuePass(itsPass);
            }
        }
    }

    public class OutputRenderFeature : VelrenoPassFeature<OutputRenderPass, OutputRenderPass.OutputRenderSettings>
    {
        protected override OutputRenderPass CreatePass(OutputRenderPass.OutputRenderSettings theSettings) { return new OutputRenderPass(theSettings); }
        /// <summary>
        /// Disposing the feature disposes its pass, which is null when Create never ran.
        /// </summary>
        protected override void Dispose(bool disposing) { itsPass?.Dispose(); }
    }

    /// <summary>
    /// Draws one layer, its erasers with the eraser material, into the colour sampling texture of
    /// the selection camera while a request for that camera is set.
    /// </summary>
    public class SelectionEraserRenderFeature : VelrenoPassFeature<SelectionEraserRenderFeature.SelectionEraserRenderPass, SelectionEraserRenderFeature.SelectionEraserSettings>
    {
        [System.Serializable]
        public class SelectionEraserSettings
        {
            public RenderPassEvent Event = RenderPassEvent.AfterRenderingOpaques;
            public Material LineMaterial;
            public Material ImageMaterial;
            public Material EraserMaterial;
        }

        /// <summary>
        /// Static, so one request is shared by every instance of this feature and stays in force on
        /// each frame of its camera until ClearRequest.
        /// </summary>
        static Camera itsRequestCamera;
        static TTSceneGraphLayer itsRequestLayer;
        static RenderTexture itsRequestTarget;

        public static void SetRequest(Camera theCamera, TTSceneGraphLayer theLayer, RenderTexture theTarget)
        {
            itsRequestCamera = theCamera;
            itsRequestLayer = theLayer;
            itsRequestTarget = theTarget;
        }

        public static void ClearRequest()
        {
            itsRequestCamera = null;
            itsRequestLayer = null;
            itsRequestTarget = null;
        }

        protected override SelectionEraserRenderPass CreatePass(SelectionEraserSettings theSettings) { return new SelectionEraserRenderPass(theSettings); }

        protected override bool RendersFor(Camera theCamera)
        {
            // All three parts must be set, so a half-cleared request draws nothing.
            return theCamera != null && theCamera == itsRequestCamera && itsRequestLayer != null && itsRequestTarget != null;
        }

        public class SelectionEraserRenderPass : ScriptableRenderPass
        {
            class PassData
            {
                public TTSceneGraphLayer Layer;
            }

            readonly SelectionEraserSettings itsSettings;

            public SelectionEraserRenderPass(SelectionEraserSettings theSettings)
            {
                itsSettings = theSettings;
                // The event is read once here; changing Event later has no effect until Create
                // builds a new pass.
                renderPassEvent = theSettings.Event;
            }

            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                // The request's texture is imported into the graph so the pass writes into it
                // rather than into the camera's own target; it is read when the graph is recorded.
                TextureHandle aTarget = renderGraph.ImportTexture(RTHandles.Alloc(itsRequestTarget));
                using (var aBuilder = renderGraph.AddRasterRenderPass<PassData>("SelectionEraser", out var aData))
                {
                    // The layer is copied into pass data so the render function uses the layer of
                    // this recording, not whatever the static holds when the function runs.
                    aData.Layer = itsRequestLayer;
                    aBuilder.SetRenderAttachment(aTarget, 0, AccessFlags.Write);
                    aBuilder.SetRenderFunc((PassData theData, RasterGraphContext theContext) => Draw(theData.Layer, theContext.cmd));
                }
            }

            void Draw(TTSceneGraphLayer theLayer, RasterCommandBuffer theCmd)
            {
                // Colour and depth are cleared to transparent on every run, so the target holds
                // only this layer's drawing.
                theCmd.ClearRenderTarget(true, true, Color.clear);
                CachedDrawBuffer.BindPlaceholderBuffers(theCmd);
                // Meshes, then lines, then images are drawn in that order; objects inactive in the
                // hierarchy are skipped, and lines and images use a zero offset.
                foreach (TTSceneGraphMesh aMesh in theLayer.GetMeshes())
                {
                    if (aMesh.GetTransform().gameObject.activeInHierarchy)
                    {
                        // An eraser mesh uses the eraser material; every other mesh uses the line
                        // material.
                        DrawUtil.DrawBakedMesh(theCmd, aMesh, aMesh.GetIsEraser() ? itsSettings.EraserMaterial : itsSettings.LineMaterial, null, false);
                    }
                }
                foreach (TTSceneGraphLine aLine in theLayer.GetLines())
                {
                    if (!aLine.GetTransform().gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    Material aMaterial = aLine.GetIsEraser() ? itsSettings.EraserMaterial : itsSettings.LineMaterial;
                    // Finished and unfinished lines take separate draw paths with the same
                    // material choice.
                    if (aLine.IsFinished())
                    {
                        DrawUtil.DrawFinishedLine(theCmd, aLine, aMaterial, Vector2.zero, false);
                    }
                    else
                    {
                        DrawUtil.DrawUnfinishedLine(theCmd, aLine, aMaterial, Vector2.zero, false);
                    }
                }
                foreach (TTSceneGraphImage anImage in theLayer.GetImages())
                {
                    if (anImage.GetTransform().gameObject.activeInHierarchy)
                    {
                        // Images have no eraser variant and always use the image material.
                        DrawUtil.DrawImage(theCmd, anImage, itsSettings.ImageMaterial, Vector2.zero, false);
                    }
                }
            }
        }
    }
}

/// <summary>
/// This feature and the plain ones after it keep the base filter, so their passes run for every
/// camera of the renderer.
/// </summary>
public class DrawMeshesRenderFeature : Velreno.LWRPRendering.VelrenoPassFeature<DrawMeshesRenderPass, DrawMeshesRenderPass.DrawMeshesSettings>
{
    protected override DrawMeshesRenderPass CreatePass(DrawMeshesRenderPass.DrawMeshesSettings theSettings) { return new DrawMeshesRenderPass(theSettings); }
}

public class DrawSnapshotMeshesRenderFeature : Velreno.LWRPRendering.VelrenoPassFeature<DrawSnapshotMeshesRenderPass, DrawSnapshotMeshesRenderPass.DrawSnapshotMeshesSettings>
{
    protected override DrawSnapshotMeshesRenderPass CreatePass(DrawSnapshotMeshesRenderPass.DrawSnapshotMeshesSettings theSettings) { return new DrawSnapshotMeshesRenderPass(theSettings); }
}

public class UniverseMaskRenderFeature : Velreno.LWRPRendering.VelrenoPassFeature<UniverseMaskRenderPass, UniverseMaskRenderPass.UniverseMaskSettings>
{
    protected override UniverseMaskRenderPass CreatePass(UniverseMaskRenderPass.UniverseMaskSettings theSettings) { return new UniverseMaskRenderPass(theSettings); }
}

public class DrawAimRenderFeature : Velreno.LWRPRendering.VelrenoPassFeature<DrawAimRenderPass, DrawAimRenderPass.DrawAimSettings>
{
    protected override DrawAimRenderPass CreatePass(DrawAimRenderPass.DrawAimSettings theSettings) { return new DrawAimRenderPass(theSettings); }
    protected override void Dispose(bool disposing) { itsPass?.Dispose(); }
}

public class DrawSelectionBoxRenderFeature : Velreno.LWRPRendering.VelrenoPassFeature<DrawSelectionBoxRenderPass, DrawSelectionBoxRenderPass.DrawSelectionBoxSettings>
{
    protected override DrawSelectionBoxRenderPass CreatePass(DrawSelectionBoxRenderPass.DrawSelectionBoxSettings theSettings) { return new DrawSelectionBoxRenderPass(theSettings); }
    protected override void Dispose(bool disposing) { itsPass?.Dispose(); }
}

public class DrawViewportBoundsRenderFeature : Velreno.LWRPRendering.VelrenoPassFeature<DrawViewportBoundsRenderPass, DrawViewportBoundsRenderPass.DrawViewportBoundsSettings>
{
    protected override DrawViewportBoundsRenderPass CreatePass(DrawViewportBoundsRenderPass.DrawViewportBoundsSettings theSettings) { return new DrawViewportBoundsRenderPass(theSettings); }
    protected override void Dispose(bool disposing) { itsPass?.Dispose(); }
}

/// <summary>
/// Copies the opaque canvas onto the cameras switched on with SetCameraBlitEnabled (external
/// display and full screen); other cameras of its renderer draw nothing.
/// </summary>
public class DisplayBlitRenderFeature : Velreno.LWRPRendering.VelrenoPassFeature<DisplayBlitRenderPass, DisplayBlitRenderPass.DisplayBlitSettings>
{
    /// <summary>
    /// Static, so the set outlives any one feature instance and is shared by all of them until
    /// Create clears it.
    /// </summary>
    static readonly HashSet<Camera> itsBlitCameras = new HashSet<Camera>();

    public static bool IsCameraBlitEnabled(Camera theCamera)
    {
        return theCamera != null && itsBlitCameras.Contains(theCamera);
    }

    public static void SetCameraBlitEnabled(Camera theCamera, bool theEnabled)
    {
        // A null camera is ignored, and because a HashSet keeps one entry per camera, enabling
        // twice or disabling an absent camera changes nothing.
        if (theCamera == null)
        {
            return;
        }
        if (theEnabled)
        {
            itsBlitCameras.Add(theCamera);
        }
        else
        {
            itsBlitCameras.Remove(theCamera);
        }
    }

    // A new pipeline starts with no camera switched on.
    public override void Create()
    {
        // Switch-ons made before Create are lost, so cameras must be switched on after the
        // renderer is built.
        itsBlitCameras.Clear();
        base.Create();
    }

    protected override DisplayBlitRenderPass CreatePass(DisplayBlitRenderPass.DisplayBlitSettings theSettings) { return new DisplayBlitRenderPass(theSettings); }
    protected override bool RendersFor(Camera theCamera) { return IsCameraBlitEnabled(theCamera); }
    protected override void Dispose(bool disposing) { itsPass?.Dispose(); }
}
