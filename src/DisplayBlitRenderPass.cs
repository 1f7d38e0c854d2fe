/*
 * Copies the opaque canvas render texture onto the camera's active color target late in the frame,
 * either as a plain copy or through a material that is given the canvas aspect ratio and pixel
 * size. The constructor clones the configured material so the per-frame property writes land on
 * this pass's own copy, and Dispose destroys that copy. RecordRenderGraph skips the frame when the
 * canvas texture or the color target is missing. Otherwise it registers an unsafe pass that cannot
 * be culled, and ExecutePass binds the target and blits.
 */
using Velreno.LWRPRendering;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Renders the opaque canvas texture to the active color target that Unity uses for final display.
/// </summary>
public class DisplayBlitRenderPass : ScriptableRenderPass
{
    /// <summary>
    /// Event defaults to AfterRendering; leaving BlitMaterial empty makes the pass do a plain copy
    /// blit with no material.
    /// </summary>
    [System.Serializable]
    public class DisplayBlitSettings
    {
        public RenderPassEvent Event = RenderPassEvent.AfterRendering;
        public Material BlitMaterial;
    }

    /// <summary>
    /// Values captured while recording and read later by the static ExecutePass, which has no other
    /// access to the pass's fields.
    /// </summary>
    private class PassData
    {
        public RenderTexture SourceTexture;
        public Material BlitMaterial;
        public float SourceAspect;
        public TextureHandle CameraColorTarget;
    }

    private const string PassName = "DisplayBlitPass";

    private readonly Material _blitMaterialAsset;
    /// <summary>
    /// Runtime copy of the material asset, null when none is configured; this pass owns it and
    /// frees it in Dispose.
    /// </summary>
    private Material _blitMaterialInstance;

    /// <summary>
    /// Shader property IDs resolved once per type; the names must match properties in the blit
    /// material's shader.
    /// </summary>
    private static readonly int SourceAspectId = Shader.PropertyToID("_SourceAspect");
    private static readonly int CanvasWidthId  = Shader.PropertyToID("_CanvasWidth");
    private static readonly int CanvasHeightId = Shader.PropertyToID("_CanvasHeight");

    public DisplayBlitRenderPass(DisplayBlitSettings settings)
    {
        // Null settings fall back to AfterRendering with no material.
        renderPassEvent      = settings != null ? settings.Event : RenderPassEvent.AfterRendering;
        _blitMaterialAsset   = settings?.BlitMaterial;

        if (_blitMaterialAsset != null)
        {
            _blitMaterialInstance           = new Material(_blitMaterialAsset);
            _blitMaterialInstance.name      = _blitMaterialAsset.name + " (Runtime)";
            // HideAndDontSave keeps the copy out of the hierarchy and out of scene saving or
            // unloading, so it lives until Dispose destroys it.
            _blitMaterialInstance.hideFlags = HideFlags.HideAndDontSave;
        }
    }

    public void Dispose()
    {
        if (_blitMaterialInstance != null)
        {
            CoreUtils.Destroy(_blitMaterialInstance);
            // Clearing the reference makes a second Dispose call do nothing.
            _blitMaterialInstance = null;
        }
    }

    public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
    {
        // Read every frame, so a replaced canvas texture is picked up without re-creating the
        // pass.
        RenderTexture sourceTexture = RenderTextureManager.OpaqueCanvasTexture;

        if (sourceTexture == null)
            return;

        // Width over height, e.g. 1920x1080 gives about 1.778.
        float sourceAspect = (float)sourceTexture.width / sourceTexture.height;

        var resourceData = frameData.Get<UniversalResourceData>();
        TextureHandle cameraColorTarget = resourceData.activeColorTexture;

        if (!cameraColorTarget.IsValid())
            return;

        // An unsafe pass allows the native command buffer and Blit; disposing the builder at scope
        // end completes registration.
        using var builder = renderGraph.AddUnsafePass<PassData>(
            PassName,
            out var passData);

        passData.SourceTexture     = sourceTexture;
        passData.BlitMaterial      = _blitMaterialInstance;
        passData.SourceAspect      = sourceAspect;
        passData.CameraColorTarget = cameraColorTarget;

        // Declare write to the active camera color target
        builder.UseTexture(cameraColorTarget, AccessFlags.Write);
        // Stops the render graph from dropping the pass when no later pass declares a read of its
        // output.
        builder.AllowPassCulling(false);

        builder.SetRenderFunc((PassData data, UnsafeGraphContext context) =>
        {
            ExecutePass(data, context);
        });
    }

    private static void ExecutePass(PassData data, UnsafeGraphContext context)
    {
        // Blit with a material is called on the native CommandBuffer, so the unsafe wrapper is
        // unwrapped first.
        var cmd = CommandBufferHelpers.GetNativeCommandBuffer(context.cmd);

        var destRT = (RTHandle)data.CameraColorTarget;

        // Earlier color contents are not loaded and the result is stored; depth is neither loaded
        // nor stored.
        cmd.SetRenderTarget(
            destRT,
            RenderBufferLoadAction.DontCare,
            RenderBufferStoreAction.Store,
            RenderBufferLoadAction.DontCare,
            RenderBufferStoreAction.DontCare);

        if (data.BlitMaterial != null)
        {
            // For a 2048x1024 canvas the material receives aspect 2, width 2048 and height 1024.
            data.BlitMaterial.SetFloat(SourceAspectId, data.SourceAspect);
            data.BlitMaterial.SetFloat(CanvasWidthId,  data.SourceTexture.width);
            data.BlitMaterial.SetFloat(CanvasHeightId, data.SourceTexture.height);
            cmd.Blit(data.SourceTexture, destRT, data.BlitMaterial);
        }
        else
        {
            // With no material the source is copied straight to the target.
            cmd.Blit(data.SourceTexture, destRT);
        }
    }
}
