/*
 * Keeps the shared canvas render textures and a screen-sized workspace texture as static state,
 * and rebuilds them when graphics settings or the screen size change. Initialize subscribes to the
 * relevant settings and to screen resize, then builds the textures. Each rebuild raises
 * OnBeforeTexturesReleased, destroys the old textures, creates new ones and raises the created and
 * resolution-changed events so listeners can rebind. A streaming canvas texture sits outside that
 * cycle under a reference count and is reallocated on rebuild only while it has holders. Release
 * undoes the subscriptions and frees the rebuildable textures.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Velreno.LWRPRendering
{
    public static class RenderTextureManager
    {
        /// <summary>
        /// Raised only inside RecreateTextures, before the old textures are destroyed, so listeners
        /// can drop their references. Release destroys textures without raising it.
        /// </summary>
        public static event System.Action OnBeforeTexturesReleased;

        /// <summary>
        /// Raised once every texture of a rebuild exists, transparent first and then opaque. A
        /// rebuild at a non-positive canvas size raises neither.
        /// </summary>
        public static event System.Action<RenderTexture> OnTransparentTextureCreated;
        public static event System.Action<RenderTexture> OnOpaqueTextureCreated;
        public static event System.Action OnCanvasResolutionChanged;

        private static RenderTexture _transparentCanvasTexture;
        private static RenderTexture _opaqueCanvasTexture;
        private static RenderTexture _cameraTarget;
        private static RenderTexture _streamingCanvasTexture;
        private static RenderTexture _workspaceIntermediateTexture;
        private static bool _initialized;

        private static int _canvasWidth;
        private static int _canvasHeight;

        private static int _workspaceIntermediateWidth;
        private static int _workspaceIntermediateHeight;

        /// <summary>
        /// Scratch array for Camera.GetAllCameras in ReleaseTexture. It is replaced by a larger
        /// array when more cameras exist and is never shrunk.
        /// </summary>
        private static Camera[] _cameraBuffer = new Camera[16];

        public static RenderTexture TransparentCanvasTexture => _transparentCanvasTexture;
        public static RenderTexture OpaqueCanvasTexture => _opaqueCanvasTexture;
        public static RenderTexture CameraTarget => _cameraTarget;
        public static RenderTexture StreamingCanvasTexture => _streamingCanvasTexture;
        public static RenderTexture WorkspaceIntermediateTexture => _workspaceIntermediateTexture;

        private const float kWorkspaceRenderScale = 1f;
        public const float kMinWorkspaceDynamicScale = 0.5f;
        public static float WorkspaceDynamicScale => _workspaceDynamicScale;
        /// <summary>
        /// Intermediate size times the dynamic scale, rounded and at least 1, so 1920 at scale 0.75
        /// gives 1440. The intermediate texture itself stays at full size.
        /// </summary>
        public static int WorkspaceScaledWidth => Mathf.Max(1, Mathf.RoundToInt(_workspaceIntermediateWidth * _workspaceDynamicScale));
        public static int WorkspaceScaledHeight => Mathf.Max(1, Mathf.RoundToInt(_workspaceIntermediateHeight * _workspaceDynamicScale));

        public static int CanvasWidth => _canvasWidth;
        public static int CanvasHeight => _canvasHeight;
        public static bool IsInitialized => _initialized;

        public static void Initialize()
        {
            // Repeat calls do nothing until Release clears the flag.
            if (_initialized) return;

            TTGlobals.Graphics.Subscribe(OnSettingsChanged,
                    TTSetting.CanvasResolution,
                    TTSetting.CanvasResolutionCustomWidth,
                    TTSetting.CanvasResolutionCustomHeight,
                    TTSetting.CanvasAspect,
                    TTSetting.AAType,
                    TTSetting.MSAAQuality);
            TTScreenResizeNotifier.EventScreenResized += OnScreenResized;

            // Textures are built before the flag is set, which works because
            // UpdateCanvasResolutionFromSettings does not check the flag, unlike
            // UpdateCanvasResolution.
            UpdateCanvasResolutionFromSettings();

            _initialized = true;

            // Written after the textures exist, so the workspaceIntermediate field reflects this
            // run.
            Debug.Log($"[RenderPath] {SystemInfo.deviceModel} | {SystemInfo.graphicsDeviceName} | {SystemInfo.operatingSystem} | {SystemInfo.systemMemorySize} MB | path={(IsLegacyAppleGPU ? "Legacy" : "HCD")} | indirect={(SystemInfo.supportsIndirectArgumentsBuffer ? "yes" : "no (manual index fetch)")} | canvas={ChooseCanvasFormat()} {_canvasWidth}x{_canvasHeight} | MSAA={GetMSAASamples()}x | workspaceIntermediate={(_workspaceIntermediateTexture != null ? "yes" : "no")}");
        }

        public static void ForceRecreateTextures()
        {
            // Before Initialize the canvas size is unset, so nothing is rebuilt.
            if (!_initialized) return;

            // Rebuilds at the current size even when nothing has changed.
            RecreateTextures();
            OnCanvasResolutionChanged?.Invoke();
        }
        
        public static void Release()
        {
            TTGlobals.Graphics.Unsubscribe(OnSettingsChanged);
            // The streaming texture is not freed here because it follows its own reference count.
            // Clearing the flag lets a later Initialize subscribe and rebuild again.
            TTScreenResizeNotifier.EventScreenResized -= OnScreenResized;
            ReleaseTextures();
            _initialized = false;
        }

        private static void OnScreenResized()
        {
            // Only an intermediate that already exists is rebuilt; the canvas textures do not
            // depend on screen size.
            if (_workspaceIntermediateTexture == null) return;
            RecreateWorkspaceIntermediate();
        }

        private static void OnSettingsChanged(TTSetting setting)
        {
            switch (setting)
            {
                case TTSetting.CanvasResolution:
                case TTSetting.CanvasAspect:
                case TTSetting.CanvasResolutionCustomWidth:
                case TTSetting.CanvasResolutionCustomHeight:
                case TTSetting.AAType:
                case TTSetting.MSAAQuality:
                    // All six subscribed settings lead into one check, which rebuilds only when
                    // the size or sample count actually differs.
                    UpdateCanvasResolutionFromSettings();
                    break;
            }
        }

        private static RenderTextureFormat ChooseCanvasFormat()
        {
            // Half-float canvas when the device supports float textures, otherwise 8 bits per
            // channel.
            if (!DeviceSupportsFloatTextures())
                return RenderTextureFormat.ARGB32;
            else
                return RenderTextureFormat.ARGBHalf; 
        }

        public static RenderTextureFormat GetCanvasRenderTextureFormat() => ChooseCanvasFormat();

        public static void UpdateCanvasResolution(int width, int height)
        {
            // Ignored before Initialize and when the size is unchanged. A later settings change
            // recomputes the size from settings and overwrites this one.
            if (!_initialized || (width == _canvasWidth && height == _canvasHeight)) return;

            _canvasWidth = width;
            _canvasHeight = height;
            RecreateTextures();
            OnCanvasResolutionChanged?.Invoke();
        }

        private static void UpdateCanvasResolutionFromSettings()
        {
            int width = TTGlobals.GetSettingCanvasResolution();
            float aspect = TTGlobals.GetSettingCanvasAspect();
            // Height follows width and aspect: width 2048 at aspect 16/9 gives 2048 / 1.778 =
            // 1152.
            int height = Mathf.RoundToInt(width / aspect);
            int msaaSamples = GetMSAASamples();

            bool resolutionDirty = width != _canvasWidth || height != _canvasHeight;
            // The sample count is compared on the live transparent texture, so changing MSAA
            // quality forces a rebuild even at the same size.
            bool msaaDirty = _transparentCanvasTexture != null && _transparentCanvasTexture.antiAliasing != msaaSamples;
            // True on the first call after Initialize or after Release, when no textures exist
            // yet.
            bool notInitialized = _transparentCanvasTexture == null;

            if (resolutionDirty || msaaDirty || notInitialized)
            {
                _canvasWidth = width;
                _canvasHeight = height;
                RecreateTextures();
                OnCanvasResolutionChanged?.Invoke();
            }
        }

        private static void RecreateTextures()
        {
            // Raised before releasing so listeners stop using textures that are about to be
            // destroyed.
            OnBeforeTexturesReleased?.Invoke();

            ReleaseTextures();

            // With a non-positive size the manager is left with no canvas textures, and no created
            // events fire.
            if (_canvasWidth <= 0 || _canvasHeight <= 0) return;

            int msaaSamples = GetMSAASamples();
            RenderTextureFormat canvasFormat = ChooseCanvasFormat();

            // Uses point filtering when the AA type is MSAA and bilinear otherwise. With more than
            // one sample the multisampled surface is memoryless, so only the resolved result is
            // kept in memory.
            _transparentCanvasTexture = new RenderTexture(_canvasWidth, _canvasHeight, 0, canvasFormat)
            {
                name = "TransparentCanvasTexture",
                antiAliasing = msaaSamples,
                useMipMap = false,
                autoGenerateMips = false,
                filterMode = TTGlobals.GetSettingAAType() == AAType.MSAA ? FilterMode.Point : FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                memorylessMode = msaaSamples > 1 ? RenderTextureMemoryless.MSAA : RenderTextureMemoryless.None,
            };
            _transparentCanvasTexture.Create();

            _opaqueCanvasTexture = new RenderTexture(_canvasWidth, _canvasHeight, 0, RenderTextureFormat.ARGB32)
            {
                name = "OpaqueCanvasTexture",
                antiAliasing = 1,
                useMipMap = true,
                autoGenerateMips = true,
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            _opaqueCanvasTexture.Create();

            // 1x1 color with a 16-bit depth buffer; its size does not depend on the canvas.
            _cameraTarget = new RenderTexture(1, 1, 16, RenderTextureFormat.R8)
            {
                name = "CameraTarget",
                antiAliasing = 1,
                useMipMap = false,
                autoGenerateMips = false,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            _cameraTarget.Create();

            // The streaming texture keeps its old size unless it is reallocated. While it has
            // holders it is destroyed and recreated at the new canvas size; without holders it
            // stays unallocated.
            if (_streamingTextureRefCount > 0)
            {
                ReleaseTexture(ref _streamingCanvasTexture);
                AllocateStreamingTexture();
            }

            // Rebuilt here because ReleaseTextures destroyed it above.
            RecreateWorkspaceIntermediate();

            OnTransparentTextureCreated?.Invoke(_transparentCanvasTexture);
            OnOpaqueTextureCreated?.Invoke(_opaqueCanvasTexture);
        }

        /// <summary>
        /// Frees the rebuildable set only. The streaming texture is left to its reference count.
        /// </summary>
        private static void ReleaseTextures()
        {
            ReleaseTexture(ref _transparentCanvasTexture);
            ReleaseTexture(ref _opaqueCanvasTexture);
            ReleaseTexture(ref _cameraTarget);
            ReleaseTexture(ref _workspaceIntermediateTexture);
        }

        private static void RecreateWorkspaceIntermediate()
        {
            ReleaseTexture(ref _workspaceIntermediateTexture);

            // An unsupported device ends up with no intermediate, and OnScreenResized then skips
            // rebuilding it.
            if (!DeviceSupportsFloatTextures()) return;

            // Screen size times the fixed render scale of 1, with a floor of 1 pixel, so a 0x0
            // screen still yields 1x1.
            int width = Mathf.Max(1, Mathf.RoundToInt(Screen.width * kWorkspaceRenderScale));
            int height = Mathf.Max(1, Mathf.RoundToInt(Screen.height * kWorkspaceRenderScale));
            if (width <= 0 || height <= 0) return;

            // Stored for WorkspaceScaledWidth and WorkspaceScaledHeight.
            _workspaceIntermediateWidth = width;
            _workspaceIntermediateHeight = height;

            int msaaSamples = GetWorkspaceMSAASampleCount();

            // 24-bit depth and half-float color, with the sample count capped by
            // GetWorkspaceMSAASampleCount.
            _workspaceIntermediateTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGBHalf)
            {
                name = "WorkspaceIntermediateTexture",
                antiAliasing = msaaSamples,
                useMipMap = false,
                autoGenerateMips = false,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                memorylessMode = msaaSamples > 1 ? RenderTextureMemoryless.MSAA : RenderTextureMemoryless.None,
            };
            _workspaceIntermediateTexture.Create();
        }

        private static float _workspaceDynamicScale = 1f;

        public static void SetWorkspaceDynamicScale(float scale)
        {
            // The range is 0.5 to 1, so 0.3 becomes 0.5 and 1.2 becomes 1. Only the reported
            // scaled size changes; no texture is rebuilt.
            float clamped = Mathf.Clamp(scale, kMinWorkspaceDynamicScale, kWorkspaceRenderScale);
            if (clamped == _workspaceDynamicScale) return;
            _workspaceDynamicScale = clamped;
        }

        private const int kMaxWorkspaceMSAASampleCount = 2;

        private static int GetWorkspaceMSAASampleCount()
        {
            // At most 2 samples: a device reporting 8 gets 2, and one reporting 1 gets 1.
            return Mathf.Min(kMaxWorkspaceMSAASampleCount, TTGlobals.GetMaxSupportedMSAA());
        }

        private static void ReleaseTexture(ref RenderTexture texture)
        {
            // A null texture is already released.
            if (texture == null) return;

            // Every camera that renders into the texture is detached first, so no camera is left
            // pointing at a destroyed texture.
            int count = Camera.allCamerasCount;
            if (count > _cameraBuffer.Length)
                _cameraBuffer = new Camera[count];

            Camera.GetAllCameras(_cameraBuffer);
            for (int i = 0; i < count; i++)
            {
                if (_cameraBuffer[i].targetTexture == texture)
                    _cameraBuffer[i].targetTexture = null;
            }

            texture.Release();
            Object.Destroy(texture);
            // Clearing the field through the ref lets the null checks elsewhere see the texture as
            // released.
            texture = null;
        }

        private static int _streamingTextureRefCount;

        /// <summary>
        /// Each call must be matched by ReleaseStreamingTextureRef. The texture is created on the
        /// first request if the canvas has a size.
        /// </summary>
        public static void RequestStreamingTexture()
        {
            _streamingTextureRefCount++;
            AllocateStreamingTexture();
        }

        private static void AllocateStreamingTexture()
        {
            if (_streamingCanvasTexture != null) return;
            // Before a canvas size exists nothing is allocated; RecreateTextures allocates it
            // later while the count is positive.
            if (_canvasWidth <= 0 || _canvasHeight <= 0) return;

            _streamingCanvasTexture = new RenderTexture(_canvasWidth, _canvasHeight, 0, RenderTextureFormat.ARGB32)
            {
                name = "StreamingCanvasTexture",
                antiAliasing = 1,
                useMipMap = false,
                autoGenerateMips = false,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            _streamingCanvasTexture.Create();
        }

        public static void ReleaseStreamingTextureRef()
        {
            // An unmatched release logs an error and holds the count at zero instead of letting it
            // go negative.
            if (_streamingTextureRefCount <= 0)
            {
                Debug.LogError("ReleaseStreamingTextureRef called without matching Request");
                _streamingTextureRefCount = 0;
                return;
            }

            _streamingTextureRefCount--;

            // With the last holder gone the texture is destroyed, and the next request allocates a
            // fresh one.
            if (_streamingTextureRefCount == 0)
            {
                ReleaseTexture(ref _streamingCanvasTexture);
            }
        }

        private static int GetMSAASamples()
        {
            // AA types other than MSAA use a single sample.
            if (TTGlobals.GetSettingAAType() != AAType.MSAA) return 1;

            MSAAQuality quality = TTGlobals.GetSettingMSAAQuality();

            // Quality values not listed here fall back to 1 sample.
            return quality switch
            {
                MSAAQuality.x2 => 2,
                MSAAQuality.x4 => 4,
                MSAAQuality.x8 => 8,
                _ => 1,
            };
        }

        internal static bool IsLegacyAppleGPU => !DeviceSupportsFloatTextures();

        private static bool DeviceSupportsFloatTextures()
        {
            return true;
        }
    }

}
