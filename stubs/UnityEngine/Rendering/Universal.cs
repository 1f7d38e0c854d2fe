// Stand-in for the Universal Render Pipeline (UnityEngine.Rendering.Universal) and ContextContainer:
// a camera renders by letting its renderer's features enqueue passes and recording each pass into a
// RenderGraph whose passes run at once. No pixel is produced.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering
{
    public partial class ContextContainer
    {
        readonly Dictionary<Type, object> itsItems = new Dictionary<Type, object>();
        public T Get<T>() where T : class, new()
        {
            // A type that has not been stored yet is created on its first Get here, whereas
            // Unity's ContextContainer.Get throws for a type that was not created first.
            if (!itsItems.TryGetValue(typeof(T), out object aItem)) itsItems[typeof(T)] = aItem = new T();
            return (T)aItem;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent
    {
        BeforeRendering = 0, BeforeRenderingShadows = 50, AfterRenderingShadows = 100, BeforeRenderingPrePasses = 150,
        AfterRenderingPrePasses = 200, BeforeRenderingOpaques = 250, AfterRenderingOpaques = 300, BeforeRenderingSkybox = 350,
        AfterRenderingSkybox = 400, BeforeRenderingTransparents = 450, AfterRenderingTransparents = 500,
        BeforeRenderingPostProcessing = 550, AfterRenderingPostProcessing = 600, AfterRendering = 1000
    }

    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }

    public partial class UniversalResourceData
    {
        public TextureHandle activeColorTexture;
        public TextureHandle activeDepthTexture;
    }

    public partial class UniversalCameraData
    {
        public Camera camera;
    }

    public partial struct CameraData
    {
        public Camera camera;
    }

    public partial struct RenderingData
    {
        public ContextContainer frameData;
        public CameraData cameraData;
    }

    public abstract partial class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; } = RenderPassEvent.AfterRenderingOpaques;
        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }

    public abstract partial class ScriptableRendererFeature : IDisposable
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool theActive) { isActive = theActive; }
        public abstract void Create();
        public abstract void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData);
        public virtual void SetupRenderPasses(ScriptableRenderer renderer, in RenderingData renderingData) { }
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }

    // One renderer of the pipeline asset: its features, created once, and the passes queued for the camera being rendered.
    public partial class ScriptableRenderer
    {
        public readonly List<ScriptableRendererFeature> rendererFeatures = new List<ScriptableRendererFeature>();
        readonly List<ScriptableRenderPass> itsQueue = new List<ScriptableRenderPass>();

        public ScriptableRenderer(params ScriptableRendererFeature[] theFeatures)
        {
            foreach (ScriptableRendererFeature aFeature in theFeatures)
            {
                aFeature.Create();
                rendererFeatures.Add(aFeature);
            }
        }

        public void EnqueuePass(ScriptableRenderPass thePass) { itsQueue.Add(thePass); }

        internal RenderGraph Render(Camera theCamera)
        {
            var aFrame = new ContextContainer();
            aFrame.Get<UniversalCameraData>().camera = theCamera;
            UniversalResourceData aResources = aFrame.Get<UniversalResourceData>();
            RTHandle aTarget = RTHandles.Alloc(theCamera.targetTexture);
            // Color and depth wrap the same RTHandle here, made from the camera's target texture;
            // URP gives them separate targets.
            aResources.activeColorTexture = new TextureHandle { handle = aTarget, valid = true, desc = new TextureDesc(theCamera.pixelWidth, theCamera.pixelHeight) { name = "CameraColor" } };
            aResources.activeDepthTexture = new TextureHandle { handle = aTarget, valid = true, desc = new TextureDesc(theCamera.pixelWidth, theCamera.pixelHeight) { name = "CameraDepth" } };
            var aData = new RenderingData { frameData = aFrame, cameraData = new CameraData { camera = theCamera } };

            itsQueue.Clear();
            foreach (ScriptableRendererFeature aFeature in rendererFeatures)
            {
                if (!aFeature.isActive) continue;
                aFeature.AddRenderPasses(this, ref aData);
                aFeature.SetupRenderPasses(this, in aData);
            }
            var aGraph = new RenderGraph();
            // Stable sort: passes with the same event keep their enqueue order, as in URP.
            foreach (ScriptableRenderPass aPass in itsQueue.OrderBy(p => (int)p.renderPassEvent).ToList())
                aPass.RecordRenderGraph(aGraph, aFrame);
            itsQueue.Clear();
            return aGraph;
        }
    }

    // The pipeline asset's renderer list, and the frame's camera loop that the player calls.
    public static partial class UniversalRenderPipeline
    {
        public static readonly List<ScriptableRenderer> renderers = new List<ScriptableRenderer>();
        // The graph each camera recorded in its last render, for inspection.
        public static readonly Dictionary<Camera, RenderGraph> lastGraphs = new Dictionary<Camera, RenderGraph>();

        public static RenderGraph RenderCamera(Camera theCamera)
        {
            if (renderers.Count == 0) return null;
            var aData = theCamera.GetComponent<UniversalAdditionalCameraData>();
            int aIndex = aData != null ? aData.rendererIndex : -1;
            ScriptableRenderer aRenderer = renderers[aIndex >= 0 && aIndex < renderers.Count ? aIndex : 0];
            RenderGraph aGraph = aRenderer.Render(theCamera);
            lastGraphs[theCamera] = aGraph;
            return aGraph;
        }

        public static void RenderCameras()
        {
            // Cameras render in Camera.allCameras order here, without URP's sorting of cameras by
            // depth.
            foreach (Camera aCamera in Camera.allCameras)
                RenderCamera(aCamera);
        }
    }

    public partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public bool renderShadows { get; set; } = true;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public int rendererIndex { get; private set; } = -1;
        public void SetRenderer(int theIndex) { rendererIndex = theIndex; }
    }

    public static partial class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera theCamera)
        {
            var aData = theCamera.GetComponent<UniversalAdditionalCameraData>();
            return aData != null ? aData : theCamera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, D24_UNorm_S8_UInt = 92 }
}
