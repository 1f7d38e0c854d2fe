/*
 * Draws scene-graph content and aim markers into the transparent canvas texture, then can
 * composite that result onto the opaque canvas over the background color and copy it into a
 * streaming texture. Each frame RecordRenderGraph first looks up the scene objects through
 * ValidatePass. It skips the frame when external output is inactive, or when an empty canvas was
 * already cleared with the same background. It then wraps the manager's RenderTextures in cached
 * RTHandles and records up to three passes in this order: main draws, composite, streaming blit.
 * RenderTextureManager events drop the cached handles so they are rebuilt on the next recording,
 * and Dispose unsubscribes and frees handles, the material copy and trail meshes.
 */
namespace Velreno.LWRPRendering
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Rendering;
    using UnityEngine.Rendering.RenderGraphModule;
    using UnityEngine.Rendering.RenderGraphModule.Util;
    using UnityEngine.Rendering.Universal;
    using Color = UnityEngine.Color;

    public class OutputRenderPass : ScriptableRenderPass
    {
        /// <summary>
        /// Shader id of the background color that is set on the composite material copy whenever
        /// the composite pass is recorded.
        /// </summary>
        private static readonly int BackgroundColorId = Shader.PropertyToID("_BackgroundColor");
        /// <summary>
        /// Both services are resolved through the locator on every access rather than cached, so
        /// each use sees whatever is currently registered.
        /// </summary>
        private ISceneGraphColorManager ColorManager => Locator.Resolve<ISceneGraphColorManager>();
        private IViewportManager ViewportManager => Locator.Resolve<IViewportManager>();

        private readonly LayerMask _layerMask;
        private readonly Material _lineBrushMaterial;
        private readonly Material _imageBrushMaterial;
        private readonly Material _eraserMaterial;
        private readonly Material _compositeMaterial;
        /// <summary>
        /// Runtime copy of the composite material, so the per-frame SetColor writes to the copy and
        /// not to the material asset taken from settings.
        /// </summary>
        private Material _compositeMaterialInstance;
        private readonly bool _wrapping;
        private readonly Material _aimMaterial;
        private readonly Material _aimTrailMaterial;
        private readonly bool _aimColorCoded;
        /// <summary>
        /// A single block is shared by every aim draw; its _Color is overwritten before each aim
        /// mesh and its trail are drawn.
        /// </summary>
        private MaterialPropertyBlock _aimMaterialProperties;
        private int _trailMeshPoolIndex;
        /// <summary>
        /// Trail meshes are reused across frames; the pool grows to the largest number of active
        /// aims drawn in one frame and is emptied only in Dispose.
        /// </summary>
        private readonly List<Mesh> _trailMeshPool = new List<Mesh>();
        /// <summary>
        /// These scene objects are looked up lazily in ValidatePass and kept once found.
        /// </summary>
        private TTSceneGraph _sceneGraph;
        private TTSceneGraphLayerManager _layerManager;
        private TTUniverse _universe;
        /// <summary>
        /// Half of the universe WorldSize, taken once when the universe is first found.
        /// </summary>
        private Vector2 _universeSize;
        private TTAim _aim;
        private TTData _data;
        /// <summary>
        /// Together with _lastBgColor, lets an empty frame be skipped when the canvas was already
        /// cleared with the same background.
        /// </summary>
        private bool _wasCleared;
        private Color _lastBgColor;
        /// <summary>
        /// RTHandle wrappers around the manager's textures, reallocated when the wrapped texture
        /// changes and dropped by the manager events.
        /// </summary>
        private RTHandle _transparentRTHandle;
        private RTHandle _opaqueRTHandle;
        private RTHandle _streamingRTHandle;

        public OutputRenderPass(OutputRenderSettings settings)
        {
            // With null settings the constructor returns before copying any setting or subscribing
            // to events, so materials stay null and no property block is created.
            if (settings == null)
            {
                return;
            }

            renderPassEvent = settings.Event;
            _layerMask = settings.LayerMask;
            _lineBrushMaterial = settings.LineBrushMaterial;
            _imageBrushMaterial = settings.ImageBrushMaterial;
            _eraserMaterial = settings.EraserMaterial;
            _compositeMaterial = settings.CompositeMaterial;
            _wrapping = settings.Wrapping;
            _aimMaterial = settings.AimMaterial;
            _aimTrailMaterial = settings.AimTrailMaterial;
            _aimColorCoded = settings.AimColorCoded;
            _aimMaterialProperties = new MaterialPropertyBlock();

            // These subscriptions drop the cached handles when the manager replaces or frees its
            // textures; Dispose removes them.
            RenderTextureManager.OnTransparentTextureCreated += OnTransparentTextureRecreated;
            RenderTextureManager.OnOpaqueTextureCreated += OnOpaqueTextureRecreated;
            RenderTextureManager.OnBeforeTexturesReleased += OnBeforeRTReleased;
        }

        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            // Fails when the scene graph or color manager is missing; also fills the lazily found
            // fields used below.
            if (!ValidatePass())
            {
                return;
            }

            RenderTexture transparentRT = RenderTextureManager.TransparentCanvasTexture;
            RenderTexture opaqueRT = RenderTextureManager.OpaqueCanvasTexture;
            if (transparentRT == null || opaqueRT == null)
            {
                return;
            }

            var cameraManager = Locator.Resolve<ISceneGraphCameraManager>();
            // When a camera manager exists but its external output is inactive nothing is
            // recorded, and _wasCleared is reset so the next active frame redraws even if empty;
            // with no camera manager the pass continues.
            if (cameraManager != null && !cameraManager.IsExternalOutputActive())
            {
                _wasCleared = false;
                return;
            }
            
            List<TTSceneGraphLayer> sceneGraphLayerList = _sceneGraph.GetSceneGraphLayersAsDepthsortedList();
            Color bgColor = ColorManager.GetBackgroundColor();
            
            // GetAims().Count counts the outer collection of aim lists, so one non-empty entry
            // counts as content even if all its aims are inactive.
            bool hasContent = sceneGraphLayerList.Count > 0
                || (_aim != null && _aim.GetAims().Count > 0);
            
            // Example: frame one has no content and a white background, so it records and sets
            // _wasCleared true; frame two, still empty and white, returns here and the textures
            // keep the earlier clear; a change to black records again.
            if (!hasContent && _wasCleared && bgColor == _lastBgColor)
            {
                return;
            }
            
            // Updated only on frames that record, so the comparison above is always against the
            // last recorded background.
            _wasCleared = !hasContent;
            _lastBgColor = bgColor;

            // Must precede the imports below, which read the cached handles.
            EnsureRTHandles(transparentRT, opaqueRT);

            UniversalCameraData cameraData = frameData.Get<UniversalCameraData>();

            // Runs at record time, before the render function that later executes the buffer.
            CachedDrawBuffer.UpdateIfNeeded(_sceneGraph, _universeSize, _wrapping, _layerMask, _lineBrushMaterial, _imageBrushMaterial, _eraserMaterial);

            // The transparent texture is cleared to transparent black on its first use in the
            // graph, so each recorded frame starts from an empty canvas.
            var transparentParams = new ImportResourceParams
            {
                clearOnFirstUse = true,
                clearColor = Color.clear,
                discardOnLastUse = true
            };
            TextureHandle transparentHandle = renderGraph.ImportTexture(_transparentRTHandle, transparentParams);

            // Per-frame transient depth-stencil sized like the transparent texture;
            // RenderTexture.antiAliasing values 1, 2, 4 and 8 match the MSAASamples values, so the
            // cast carries the sample count over.
            var depthDesc = new TextureDesc(transparentRT.width, transparentRT.height, false, false)
            {
                format = UnityEngine.Experimental.Rendering.GraphicsFormat.D24_UNorm_S8_UInt,
                msaaSamples = (MSAASamples)transparentRT.antiAliasing,
                clearBuffer = true,
                discardBuffer = true,
                name = "OutputRenderPass.TransientDepth"
            };
            TextureHandle transientDepthHandle = renderGraph.CreateTexture(depthDesc);

            // Stays null when there is no viewport manager, main viewport or matching camera; the
            // cull volume is then not refreshed.
            Bounds? viewportBounds = null;
            TTSceneGraphViewport mainViewport = ViewportManager?.GetMainViewport();
            if (mainViewport != null)
            {
                TTSceneGraphCamera viewportCamera = _sceneGraph.GetSceneGraphCamera(mainViewport.GetCameraID());
                if (viewportCamera != null)
                {
                    viewportBounds = viewportCamera.CalculateBounds();
                }
            }

            // The pass data is filled now and read later when the graph executes, so it must carry
            // everything the draw needs.
            using (var builder = renderGraph.AddRasterRenderPass<MainDrawsPassData>(
                "OutputRenderPass.MainDraws", out var data))
            {
                data.LayerMask = _layerMask;
                data.Aim = _aim;
                data.Data = _data;
                data.Camera = cameraData.camera;
                data.LineBrushMaterial = _lineBrushMaterial;
                data.ImageBrushMaterial = _imageBrushMaterial;
                data.EraserMaterial = _eraserMaterial;
                data.UniverseSize = _universeSize;
                data.Wrapping = _wrapping;
                data.ViewportBounds = viewportBounds;

                builder.SetRenderAttachment(transparentHandle, 0, AccessFlags.Write);
                builder.SetRenderAttachmentDepth(transientDepthHandle, AccessFlags.Write);
                // Culling is disabled so the draws are kept even when the graph sees no later
                // reader of the texture.
                builder.AllowPassCulling(false);
                builder.AllowGlobalStateModification(true);
                // This lambda is not static because ExecuteMainDrawsRasterPass is an instance
                // method that also reads _aimMaterial and the trail pool.
                builder.SetRenderFunc((MainDrawsPassData data, RasterGraphContext ctx) =>
                {
                    ExecuteMainDrawsRasterPass(data, ctx);
                });
            }

            // Without a composite material the opaque texture is left untouched.
            if (_compositeMaterial != null)
            {
                // The copy is created once, reused every frame and destroyed in Dispose;
                // HideAndDontSave keeps it out of the hierarchy and out of saved scenes.
                if (_compositeMaterialInstance == null)
                {
                    _compositeMaterialInstance = new Material(_compositeMaterial)
                    {
                        name = _compositeMaterial.name + " (Runtime)",
                        hideFlags = HideFlags.HideAndDontSave
                    };
                }

                // The opaque texture is neither cleared nor discarded, so the composite writes
                // into its existing contents.
                var opaqueParams = new ImportResourceParams
                {
                    clearOnFirstUse = false,
                    discardOnLastUse = false
                };
                TextureHandle opaqueHandle = renderGraph.ImportTexture(_opaqueRTHandle, opaqueParams);

                _compositeMaterialInstance.SetColor(BackgroundColorId, bgColor);

                // An unsafe pass is used because a material Blit needs the native command buffer,
                // which raster passes do not expose.
                using (var builder = renderGraph.AddUnsafePass<CompositePassData>(
                    "OutputRenderPass.Composite", out var data))
                {
                    data.Source = transparentHandle;
                    data.Destination = opaqueHandle;
                    data.Material = _compositeMaterialInstance;

                    builder.UseTexture(in transparentHandle, AccessFlags.Read);
                    builder.UseTexture(in opaqueHandle, AccessFlags.Write);
                    builder.AllowPassCulling(false);

                    // The static lambda captures nothing and takes the textures and material only
                    // from the pass data.
                    builder.SetRenderFunc(
                        static (CompositePassData data, UnsafeGraphContext ctx) =>
                        {
                            CommandBufferHelpers.GetNativeCommandBuffer(ctx.cmd).Blit(data.Source, data.Destination, data.Material);
                        });
                }
            }

            // The streaming copy is recorded only when the manager provides a streaming texture;
            // its handle is reallocated when that texture changes, as EnsureRTHandles does for the
            // other two.
            RenderTexture streamingRT = RenderTextureManager.StreamingCanvasTexture;
            if (streamingRT != null)
            {
                if (_streamingRTHandle == null || _streamingRTHandle.rt != streamingRT)
                {
                    _streamingRTHandle?.Release();
                    _streamingRTHandle = RTHandles.Alloc(streamingRT);
                }
                var streamingParams = new ImportResourceParams
                {
                    clearOnFirstUse = false,
                    discardOnLastUse = false
                };
                TextureHandle streamingHandle = renderGraph.ImportTexture(_streamingRTHandle, streamingParams);
                // Copies the whole transparent result with unit scale, zero offset and clamped
                // bilinear filtering.
                RenderGraphUtils.AddBlitPass(renderGraph, transparentHandle, streamingHandle, Vector2.one, Vector2.zero, 0, 0, -1, 0, 0, 1, RenderGraphUtils.BlitFilterMode.ClampBilinear, "OutputRenderPass.StreamingResolve", false);
            }
        }

        /// <summary>
        /// Runs at graph execution with the data captured during recording.
        /// </summary>
        private void ExecuteMainDrawsRasterPass(MainDrawsPassData data, RasterGraphContext context)
        {
            RasterCommandBuffer cmd = context.cmd;

            if (data.ViewportBounds.HasValue)
            {
                // The cull margin is a fifth of the half-width; for a WorldSize.x of 1000,
                // UniverseSize.x is 500 and the margin is 100.
                float gridCullMargin = 0.2f * data.UniverseSize.x;
                CachedDrawBuffer.RefreshCullVolumeForBounds(data.ViewportBounds.Value, data.UniverseSize, gridCullMargin);
            }
            CachedDrawBuffer.Execute(
                cmd, useAnimColor: false,
                data.LineBrushMaterial, data.ImageBrushMaterial, data.EraserMaterial,
                data.UniverseSize, data.Wrapping, false);

            // Aims are drawn after the cached scene content and only when an aim material is
            // configured.
            if (data.Aim != null && _aimMaterial != null)
            {
                DrawAims(cmd, data);
            }
        }

        private void DrawAims(RasterCommandBuffer cmd, MainDrawsPassData passData)
        {
            // Without TTData the mode counts as paint, so color coding is off.
            var guiMode = passData.Data != null ? passData.Data.GetGuiMode() : TTData.eGuiMode.ePaint;

            // Resetting the index makes this frame reuse pooled meshes from the start.
            _trailMeshPoolIndex = 0;

            foreach (var aimList in passData.Aim.GetAims().Values)
            {
                foreach (var aim in aimList.Values)
                {
                    // Inactive aims draw nothing and take no pool mesh.
                    if (!aim.Transform.gameObject.activeInHierarchy) continue;

                    if (_aimColorCoded && guiMode == TTData.eGuiMode.eAnimation)
                    {
                        Color aimColor = aim.Color;
                        // Luminance uses 0.3, 0.59 and 0.11 weights; pure red gives 0.3, so the
                        // factor is 0.333 + 0.667 × 0.3 ≈ 0.533 of the locked-active color, while
                        // white gives the full color and black a third.
                        float luminance = Vector3.Dot(new Vector3(aimColor.r, aimColor.g, aimColor.b), new Vector3(0.3f, 0.59f, 0.11f));
                        var lockedActiveColor = TTSceneGraphColorManager.itsColorByType[TTSceneGraphColorManager.ColorType.LockedActive];
                        Color tintedAimColor = Mathf.Lerp(0.333f, 1.0f, luminance) * lockedActiveColor;
                        // Alpha is forced to one, since scaling the color also scaled its alpha.
                        tintedAimColor.a = 1.0f;
                        _aimMaterialProperties.SetColor("_Color", tintedAimColor);
                    }
                    else
                    {
                        _aimMaterialProperties.SetColor("_Color", aim.Color);
                    }

                    cmd.DrawMesh(aim.Mesh, aim.Transform.localToWorldMatrix, _aimMaterial, 0, 0, _aimMaterialProperties);

                    var trailMesh = GetPooledTrailMesh();
                    aim.TrailRenderer.BakeMesh(trailMesh, passData.Camera);
                    // The baked trail is drawn with the identity matrix and every shader pass,
                    // with the same _Color as its aim, and falls back to the trail's own material
                    // when no trail material is set.
                    cmd.DrawMesh(trailMesh, Matrix4x4.identity, _aimTrailMaterial != null ? _aimTrailMaterial : aim.TrailRenderer.sharedMaterial, 0, -1, _aimMaterialProperties);
                }
            }
        }

        /// <summary>
        /// Example: a frame with three active aims creates three meshes; a later frame with two
        /// clears and reuses the first two, and the third stays pooled and undrawn.
        /// </summary>
        private Mesh GetPooledTrailMesh()
        {
            if (_trailMeshPoolIndex < _trailMeshPool.Count)
            {
                var mesh = _trailMeshPool[_trailMeshPoolIndex];
                mesh.Clear();
                _trailMeshPoolIndex++;
                return mesh;
            }
            var newMesh = new Mesh();
            _trailMeshPool.Add(newMesh);
            _trailMeshPoolIndex++;
            return newMesh;
        }

        /// <summary>
        /// A handle is reallocated only when missing or wrapping a different texture, and the old
        /// one is released first.
        /// </summary>
        private void EnsureRTHandles(RenderTexture transparentRT, RenderTexture opaqueRT)
        {
            if (_transparentRTHandle == null || _transparentRTHandle.rt != transparentRT)
            {
                _transparentRTHandle?.Release();
                _transparentRTHandle = RTHandles.Alloc(transparentRT);
            }
            if (_opaqueRTHandle == null || _opaqueRTHandle.rt != opaqueRT)
            {
                _opaqueRTHandle?.Release();
                _opaqueRTHandle = RTHandles.Alloc(opaqueRT);
            }
        }

        private void OnTransparentTextureRecreated(RenderTexture newRT)
        {
            // Resetting _wasCleared makes the next frame record even if empty, so the new texture
            // gets cleared.
            _wasCleared = false;
            _transparentRTHandle?.Release();
            // Nulled so EnsureRTHandles wraps the new texture on the next recording.
            _transparentRTHandle = null;
        }

        private void OnOpaqueTextureRecreated(RenderTexture newRT)
        {
            _opaqueRTHandle?.Release();
            _opaqueRTHandle = null;
        }

        private void OnBeforeRTReleased()
        {
            // The streaming handle is dropped here as well, since no separate event covers its
            // texture.
            _transparentRTHandle?.Release();
            _transparentRTHandle = null;
            _opaqueRTHandle?.Release();
            _opaqueRTHandle = null;
            _streamingRTHandle?.Release();
            _streamingRTHandle = null;
        }

        /// <summary>
        /// Not called by the pass itself; the owner must call it to unsubscribe and free the
        /// handles, the material copy and the pooled meshes.
        /// </summary>
        public void Dispose()
        {
            RenderTextureManager.OnTransparentTextureCreated -= OnTransparentTextureRecreated;
            RenderTextureManager.OnOpaqueTextureCreated -= OnOpaqueTextureRecreated;
            RenderTextureManager.OnBeforeTexturesReleased -= OnBeforeRTReleased;

            _transparentRTHandle?.Release();
            _transparentRTHandle = null;
            _opaqueRTHandle?.Release();
            _opaqueRTHandle = null;
            _streamingRTHandle?.Release();
            _streamingRTHandle = null;

            if (_compositeMaterialInstance != null)
            {
                CoreUtils.Destroy(_compositeMaterialInstance);
                _compositeMaterialInstance = null;
            }

            foreach (var mesh in _trailMeshPool)
            {
                if (mesh != null)
                    Object.DestroyImmediate(mesh);
            }
            _trailMeshPool.Clear();
        }

        /// <summary>
        /// Serializable so the values can be set in the inspector; wrapping defaults to on and the
        /// event to after opaques.
        /// </summary>
        [System.Serializable]
        public class OutputRenderSettings
        {
            public LayerMask LayerMask;
            public Material LineBrushMaterial;
            public Material ImageBrushMaterial;
            public Material EraserMaterial;
            public Material CompositeMaterial;
            public bool Wrapping = true;
            public Material AimMaterial;
            public Material AimTrailMaterial;
            public bool AimColorCoded;
            public RenderPassEvent Event = RenderPassEvent.AfterRenderingOpaques;
        }

        /// <summary>
        /// Snapshot of the pass state at record time, read by the main draws render function.
        /// </summary>
        private class MainDrawsPassData
        {
            public LayerMask LayerMask;
            public TTAim Aim;
            public TTData Data;
            public Camera Camera;
            public Material LineBrushMaterial;
            public Material ImageBrushMaterial;
            public Material EraserMaterial;
            public Vector2 UniverseSize;
            public bool Wrapping;
            public Bounds? ViewportBounds;
        }

        /// <summary>
        /// Textures and material for the composite Blit.
        /// </summary>
        private class CompositePassData
        {
            public TextureHandle Source;
            public TextureHandle Destination;
            public Material Material;
        }

        /// <summary>
        /// Retries each missing lookup every frame until it succeeds. The universe size is taken
        /// only on the first successful lookup; for a WorldSize of (1000, 600) it becomes (500,
        /// 300). The draw buffer is initialized on every call once both the scene graph and the
        /// layer manager exist. Only the scene graph and the color manager are required, so the
        /// layer manager, universe, aim and data may stay null.
        /// </summary>
        private bool ValidatePass()
        {
            if (_sceneGraph == null)
            {
                _sceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
            }

            if (_layerManager == null)
            {
                _layerManager = KGFAccessor.GetObject<TTSceneGraphLayerManager>();
            }

            if (_universe == null)
            {
                _universe = KGFAccessor.GetObject<TTUniverse>();
                if (_universe != null)
                {
                    _universeSize = _universe.WorldSize / 2.0f;
                }
            }

            if (_aim == null)
            {
                _aim = KGFAccessor.GetObject<TTAim>();
            }

            if (_data == null)
            {
                _data = KGFAccessor.GetObject<TTData>();
            }

            if (_sceneGraph != null && _layerManager != null)
            {
                CachedDrawBuffer.Initialize(_sceneGraph, _layerManager);
            }

            return _sceneGraph != null && ColorManager != null;
        }
    }
}
