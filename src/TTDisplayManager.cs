using System;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.ResourceManagement.AsyncOperations;
using static TTData;
using static TTNetworkMessageServerToClient;
using Velreno.LWRPRendering;

/// <summary>
/// Manages external display connections and forwards configurations to DisplayHandler
/// </summary>
public class TTDisplayManager : KGFObject, IInitializable, IDisplayManager, ITickable
{
    /// <summary>
    /// Raised for each binding created by HandleDisplayConnected, but not on reconnection of an
    /// index that already has a binding.
    /// </summary>
    public Action<DisplayBinding> EventDisplayAdded;
    /// <summary>
    /// Raised once per binding removed, either by a disconnect or by ReleaseAllDisplayBindings.
    /// </summary>
    public Action<DisplayBinding> EventDisplayRemoved;
    /// <summary>
    /// Can fire more than once for a single change: hotplug connect raises it before and after the
    /// binding is added, and disconnect raises it on entry and again after removal.
    /// </summary>
    public event Action EventNumberOfDisplaysChanged;

    /// <summary>
    /// True while at least one binding exists, even if demo mode currently blocks output.
    /// </summary>
    public bool HasDisplayConnected => itsDisplayBindings.Count > 0;

    [Header("Display Components")]
    public Camera itsExternalDisplayCamera;
    
    [Header("Dependencies")]
    public TTFileIO itsFileIO;

    // Service Components
    private DisplayDetectionService _detectionService;
    private ExternalDisplayCameraManager _cameraManager;
    private DisplayHandlingService _displayHandler;
    
    // Dependencies
    private ISceneGraphCameraManager itsSceneGraphCameraManager;
    private IViewportManager itsViewportManager;
    private TTSceneGraph itsSceneGraph;
    private TTNetworkClient itsNetworkClient;
    private TTDataStore itsDataStore;
    private TTData itsData;
    private INetwork itsNetwork;
    
    // State
    private DisplayBinding pendingStartupBinding = null;
    /// <summary>
    /// Holds at most one display that connected before saved data finished loading; later early
    /// connects are dropped while this is set.
    /// </summary>
    private bool itsReactToDisplayChanges = false;
    /// <summary>
    /// Cached copy of the DemoMode setting, so HandleDemoModeChanged can ignore notifications that
    /// did not change the value.
    /// </summary>
    private bool itsCurrentDemoMode = false;
    private bool itsInitialized = false;
    /// <summary>
    /// True only while HandleStartUpDisplays is retrying, so hotplug connects during that window
    /// stay silent.
    /// </summary>
    private bool itsStartupActivationInProgress = false;

    public StickyAction OnInitialized = new StickyAction();
    
    private List<DisplayBinding> itsDisplayBindings = new List<DisplayBinding>();
    
    /// <summary>
    /// Services are created and events hooked here, before Start polls for displays, so a connect
    /// found during the first poll already reaches the handlers.
    /// </summary>
    protected override void KGFAwake()
    {
        base.KGFAwake();
        
        // Initialize services
        _detectionService = new DisplayDetectionService();
        _cameraManager = new ExternalDisplayCameraManager();
        _displayHandler = DisplayHandlerFactory.CreateHandler();

        // Subscribe to display detection events before polling.
        _detectionService.OnDisplayConnected += HandleHotplugConnected;
        _detectionService.OnDisplayDisconnected += HandleDisplayDisconnected;

        // Subscribe to native display change notifications.
        _displayHandler.InstallDisplayChangeHook(OnNativeDisplayChange);

        // Subscribe to data ready event
        itsFileIO.EventFinishedReadingAllData += HandleFinishReadingAllData;
        
        // Disable camera by default (will be enabled when display connects)
        itsExternalDisplayCamera.enabled = false;
        // The camera starts disabled; ReleaseAllDisplayBindings also disables it and sends it back
        // to display 0 when displays are released to the OS.
        _cameraManager.ApplyUrpFeatureStripping(itsExternalDisplayCamera);
    }

    /// <summary>
    /// Dependencies are resolved here rather than in KGFAwake; the handlers that use them return
    /// early until itsInitialized is set once data has been read.
    /// </summary>
    public void Initialize()
    {
        Locator.Register<IDisplayManager>(this);
        
        // Get dependencies
        itsSceneGraphCameraManager = Locator.Resolve<ISceneGraphCameraManager>();
        itsViewportManager = Locator.Resolve<IViewportManager>();
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
        itsDataStore = KGFAccessor.GetObject<TTDataStore>();
        itsData = KGFAccessor.GetObject<TTData>();
        itsNetwork = Locator.Resolve<INetwork>();
        
        TTGlobals.Display.Subscribe(HandleSettingChanged);
        TTGlobals.Graphics.Subscribe(HandleSettingChanged,
            TTSetting.CanvasResolution,
            TTSetting.CanvasResolutionAuto);

        itsNetworkClient.EventJoinedSession += HandleEventJoinedSession;
        itsViewportManager.OnViewportDestroy += HandleViewportDestroyed;
        itsViewportManager.OnViewportCreated += HandleViewportCreated;
    }

    private void Start()
    {
        // Demo mode is read here so the startup coroutine can skip activation entirely.
        itsCurrentDemoMode = TTGlobals.GetSetting(TTSetting.DemoMode, 0);
        StartCoroutine(HandleStartUpDisplays());
    }

    /// <summary>
    /// Mode -1 means off, 0 means first external display, and a positive value is a specific Unity
    /// display index. Mode 0 only counts on platforms with a single external display; elsewhere it
    /// is treated as off.
    /// </summary>
    private int GetEffectiveExternalDisplayMode()
    {
        int externalMode = TTGlobals.GetSettingExternalDisplayMode();
        if (externalMode == 0 && !DisplayPlatformCapabilities.IsSingleExternalDisplayPlatform)
        {
            return -1;
        }
        return externalMode;
    }

    /// <summary>
    /// Whether changing the external display mode should release the
    /// currently bound displays back to the OS.
    /// </summary>
    private static bool UserOffShouldReleaseDisplayToOS()
    {
        // Always true, so every mode change hands the displays back to the OS before rebinding.
        return true;
    }

    /// <summary>
    /// Startup activation: waits 3 s, resolves the pinned display, then polls every 0.25 s for up
    /// to 5 s, which is 20 tries, until a binding exists.
    /// </summary>
    private IEnumerator HandleStartUpDisplays()
    {
        yield return new WaitForSeconds(3f);

        if (itsCurrentDemoMode)
        {
            yield break;
        }

        int persistedMode = GetEffectiveExternalDisplayMode();
        if (persistedMode == -1)
        {
            yield break;
        }

        // Startup pin uses identity-first resolution: if the user has prior
        // identity stored, resolve persisted → current layout index.
        int resolvedIndex = ResolvePinnedDisplayIndex(persistedMode);
        // A stored identity that matches no connected display leaves output off, instead of
        // sending it to whatever screen now holds the old index.
        if (resolvedIndex < 0)
        {
            Debug.Log("[TTDisplayManager] Startup: persisted display identity " +
                      "not currently connected; starting in Off");
            yield break;
        }

        // If identity matched, sync ExternalDisplayMode to the current
        // Unity index so the saved setting agrees with what's running.
        if (resolvedIndex > 0 && resolvedIndex != persistedMode)
        {
            Debug.Log($"[TTDisplayManager] Startup: identity resolved to display {resolvedIndex}; syncing persisted ExternalDisplayMode from {persistedMode}");
            TTGlobals.SetSettingExternalDisplayMode(resolvedIndex);
            persistedMode = resolvedIndex;
        }

        itsStartupActivationInProgress = true;

        // Retry activation until success or timeout, polling the displays
        // on every iteration.
        const float retryInterval = 0.25f;
        const float retryTimeout = 5.0f;
        for (float elapsed = 0f; elapsed < retryTimeout; elapsed += retryInterval)
        {
            _detectionService.PollDisplays();

            // A binding may already exist because a hotplug event bound the display during
            // PollDisplays; in that case stop without activating it a second time.
            if (resolvedIndex > 0
                    ? HasDisplayBindingForIndex(resolvedIndex)
                    : itsDisplayBindings.Count > 0)
            {
                Debug.Log($"[TTDisplayManager] Startup: display {resolvedIndex} bound via hotplug chain after {elapsed:F2}s retry");
                itsStartupActivationInProgress = false;
                yield break;
            }

            int targetIndex = -1;
            if (resolvedIndex > 0 && _detectionService.IsDisplayActive(resolvedIndex))
            {
                targetIndex = resolvedIndex;
            }
            else if (resolvedIndex == 0)
            {
                for (int i = 1; i < Display.displays.Length; i++)
                {
                    if (_detectionService.IsDisplayActive(i))
                    {
                        targetIndex = i;
                        break;
                    }
                }
            }

            // Upper bound check, because Display.displays can be shorter than the cached detection
            // state while the OS is still enumerating.
            if (targetIndex > 0 && targetIndex < Display.displays.Length)
            {
                Debug.Log($"[TTDisplayManager] Startup: activating display {targetIndex} from detection-service cache after {elapsed:F2}s retry");
                HandleDisplayConnected(Display.displays[targetIndex]);
                // HandleDisplayConnected can return without binding, for example when the mode
                // does not match or data is still loading; the loop then keeps retrying.
                if (HasDisplayBindingForIndex(targetIndex))
                {
                    itsStartupActivationInProgress = false;
                    yield break;
                }
            }

            yield return new WaitForSeconds(retryInterval);
        }

        itsStartupActivationInProgress = false;
        Debug.LogWarning($"[TTDisplayManager] Startup: pinned display {resolvedIndex} did not become available within {retryTimeout:F0}s — Unity's Display.displays did not populate this slot during the retry window. Picker will show the persisted setting; user must re-pick to activate.");
    }

    private bool HasDisplayBindingForIndex(int displayIndex)
    {
        for (int i = 0; i < itsDisplayBindings.Count; i++)
        {
            if (itsDisplayBindings[i].DisplayIndex == displayIndex)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Resolves the display index to activate at startup.
    /// If the user has previously picked a display (identity stored), finds
    /// the Unity-index whose native identity matches.
    /// If no identity is stored, falls back to the int setting.
    /// Returns -1 if the persisted display isn't currently connected.
    /// </summary>
    private int ResolvePinnedDisplayIndex(int persistedMode)
    {
        // An empty identity means no pin was stored or the pin was cleared.
        string storedDeviceId = TTGlobals.GetSettingExternalDisplayIdentity();
        if (string.IsNullOrEmpty(storedDeviceId))
        {
            return persistedMode; // No identity stored: trust the int setting.
        }

        IReadOnlyList<NativeDisplayIdentity> connected =
            _displayHandler.EnumerateConnectedDisplayIdentities();
        for (int i = 0; i < connected.Count; i++)
        {
            NativeDisplayIdentity id = connected[i];
            if (id == null) continue;
            if (id.DeviceId != storedDeviceId) continue;

            // Identity matched — its position in the connected list is the
            // Unity index slot we should try to bind to.
            int matchedUnityIndex = i + 1; // Unity[0] is primary
            Debug.Log($"[TTDisplayManager] Startup: matched stored identity '{storedDeviceId}' → Unity display index {matchedUnityIndex}");
            return matchedUnityIndex;
        }

        return -1; // Persisted identity not currently connected — start Off.
    }

    /// <summary>
    /// Pin the external output to a specific Unity display index (1-based).
    /// Stores both the int index and the native identity so startup can
    /// resolve back to the physical display.
    /// Pass 0 or less to clear the stored identity.
    /// </summary>
    public void SetExternalDisplayPin(int unityDisplayIndex)
    {
        // The index is stored first, so a failed identity lookup still leaves the mode set, with
        // an empty identity.
        TTGlobals.SetSettingExternalDisplayMode(unityDisplayIndex);

        if (unityDisplayIndex <= 0)
        {
            TTGlobals.SetSettingExternalDisplayIdentity(string.Empty);
            return;
        }

        NativeDisplayIdentity identity = _displayHandler.GetNativeIdentityForUnityIndex(unityDisplayIndex);
        // When no native identity is found, an empty string is stored, so startup falls back to
        // the integer index.
        string deviceId = identity?.DeviceId ?? string.Empty;
        TTGlobals.SetSettingExternalDisplayIdentity(deviceId);
    }

    void OnDestroy()
    {
        _displayHandler?.Shutdown();

        // Unsubscribe from events
        if (_detectionService != null)
        {
            _detectionService.OnDisplayConnected -= HandleHotplugConnected;
            _detectionService.OnDisplayDisconnected -= HandleDisplayDisconnected;
        }
        TTGlobals.Display.Unsubscribe(HandleSettingChanged);
        TTGlobals.Graphics.Unsubscribe(HandleSettingChanged);
        
        if (itsNetworkClient != null)
        {
            itsNetworkClient.EventJoinedSession -= HandleEventJoinedSession;
        }
        
        if (itsViewportManager != null)
        {
            itsViewportManager.OnViewportDestroy -= HandleViewportDestroyed;
            itsViewportManager.OnViewportCreated -= HandleViewportCreated;
        }
    }

    /// <summary>
    /// Does nothing until saved data is loaded, so camera state is never touched before the
    /// viewport camera manager is usable.
    /// </summary>
    public void UpdateMethod()
    {
        if (!itsInitialized)
        {
            return;
        }

        UpdateCameraStates();
    }

    /// <summary>
    /// Native display change notification. Polls the displays and treats
    /// bindings whose window has migrated off the external display as disconnected.
    /// </summary>
    private void OnNativeDisplayChange()
    {
        if (!itsInitialized)
        {
            return;
        }

        _detectionService.PollDisplays();
        for (int i = 0; i < Display.displays.Length; i++)
        {
            Display d = Display.displays[i];
            Debug.Log($"[TTDisplayDiag] OnNativeDisplayChange slot[{i}]: " +
                      $"sys={d.systemWidth}x{d.systemHeight}, " +
                      $"render={d.renderingWidth}x{d.renderingHeight}, " +
                      $"active={d.systemWidth > 0 && d.systemHeight > 0}");
        }

        // Detect bindings whose window has detached from its target
        // display and run the regular disconnect path for them.
        int migratedOffCount = 0;
        // A snapshot is iterated because HandleDisplayDisconnected removes entries from
        // itsDisplayBindings.
        if (itsDisplayBindings.Count > 0)
        {
            List<DisplayBinding> snapshot = new List<DisplayBinding>(itsDisplayBindings);
            foreach (DisplayBinding binding in snapshot)
            {
                if (_displayHandler.HasHwndMigratedOffExternal(binding.DisplayIndex))
                {
                    migratedOffCount++;
                    Debug.LogWarning($"[TTDisplayDiag] OnNativeDisplayChange: " +
                        $"HWND for display {binding.DisplayIndex} migrated off external " +
                        $"(onto primary); treating as disconnect");
                    HandleDisplayDisconnected(binding.Display);
                }
            }
        }

        Debug.Log($"[TTDisplayDiag] OnNativeDisplayChange: " +
                  $"arrayLen={Display.displays.Length}, " +
                  $"bindings={itsDisplayBindings.Count}, " +
                  $"migratedOff={migratedOffCount}");
    }

    private void UpdateCameraStates()
    {
        // Output is live only when a display is bound and demo mode is off.
        bool viewportActive = HasDisplayConnected && !itsCurrentDemoMode;

        if (viewportActive != itsSceneGraphCameraManager.ViewportCameraActive())
        {
            itsSceneGraphCameraManager.SetViewportCameraActive(viewportActive, false);
        }

        // A target of 0, out of range, or a slot reporting zero system size would blit to an
        // invalid or primary display, so blitting is forced off.
        if (viewportActive && !IsExternalTargetDisplayValid())
        {
            Debug.LogWarning(
                $"[TTDisplayDiag] External camera targetDisplay={itsExternalDisplayCamera.targetDisplay} invalid at blit-check; forcing blit off");
            viewportActive = false;
        }

        bool previouslyBlitting = DisplayBlitRenderFeature.IsCameraBlitEnabled(itsExternalDisplayCamera);

        if (previouslyBlitting != viewportActive)
        {
            Debug.Log(
                $"[TTDisplayDiag] External camera blit: {previouslyBlitting} -> {viewportActive} " +
                $"(camera.enabled={itsExternalDisplayCamera.enabled}, " +
                $"targetDisplay={itsExternalDisplayCamera.targetDisplay}, " +
                $"bindings={itsDisplayBindings.Count})");
        }

        DisplayBlitRenderFeature.SetCameraBlitEnabled(itsExternalDisplayCamera, viewportActive);
    }

    private bool IsExternalTargetDisplayValid()
    {
        int targetIndex = itsExternalDisplayCamera.targetDisplay;
        // Index 0 is the main display and never a valid external target.
        if (targetIndex <= 0 || targetIndex >= Display.displays.Length)
        {
            return false;
        }

        return Display.displays[targetIndex].systemWidth > 0 &&
               Display.displays[targetIndex].systemHeight > 0;
    }
    
    #region Event Handlers

    /// <summary>
    /// Called when the detection service reports a connected display.
    /// Shows a notice to the user and forwards to <see cref="HandleDisplayConnected"/>.
    /// </summary>
    private void HandleHotplugConnected(Display display)
    {
        // Gives -1 if the display is no longer in the array, and 0 for the main display; neither
        // shows a toast.
        int index = Array.IndexOf(Display.displays, display);
        Debug.Log($"[TTDisplayDiag] HandleHotplugConnected: index={index}, " +
                  $"renderRes={display.renderingWidth}x{display.renderingHeight}, " +
                  $"sysRes={display.systemWidth}x{display.systemHeight}, " +
                  $"initialized={itsInitialized}, " +
                  $"startupRetry={itsStartupActivationInProgress}, " +
                  $"arrayLen={Display.displays.Length}");

        // Suppress the toast during startup retry — the connect is part of
        // initial bring-up, not a real user-facing event.
        if (itsInitialized && !itsStartupActivationInProgress && index > 0)
        {
            ShowDisplayToast("MSG_ExternalDisplayConnected", index,
                display.renderingWidth, display.renderingHeight);
        }

        EventNumberOfDisplaysChanged?.Invoke();
        HandleDisplayConnected(display);
    }

    private void ShowDisplayToast(string locKey, int displayIndex, int width, int height)
    {
        AsyncOperationHandle<string> op = LocalizationSettings.StringDatabase
            .GetLocalizedStringAsync("General Localization Table", locKey);
        // If the string table is already loaded the handle can complete synchronously, and a
        // Completed callback added afterwards might not run, so the result is posted directly.
        if (op.IsDone)
        {
            PostDisplayToast(op.Result, displayIndex, width, height);
            return;
        }
        op.Completed += (AsyncOperationHandle<string> handle) =>
        {
            PostDisplayToast(handle.Result, displayIndex, width, height);
        };
    }

    private static void PostDisplayToast(string format, int displayIndex, int width, int height)
    {
        // A missing or empty localized string shows no toast at all, rather than an empty message.
        if (string.IsNullOrWhiteSpace(format))
        {
            return;
        }
        TTGuiMessage message = new TTGuiMessage
        {
            itsMessage = string.Format(format, displayIndex, width, height),
            itsSkipLocalization = true
        };
        TTGuiMessageSystem.AddMessageStatic(message, false, "");
    }
    
    /// <summary>
    /// Common receiver for every path that should bind a display for
    /// external output: hotplug (via <see cref="HandleHotplugConnected"/>),
    /// mode change, or leaving demo mode. Registers the binding; the camera
    /// setup is finished one frame later by CompleteDisplaySetup.
    /// </summary>
    private void HandleDisplayConnected(Display display)
    {
        // Rejection order matters: demo mode comes first so the window is released even for a
        // display that would not be bound.
        int index = Array.IndexOf(Display.displays, display);

        // If demo mode is enabled, just hide the window and don't process the display
        if (itsCurrentDemoMode)
        {
            if (index > 0)
            {
                // In demo mode the display goes back to the OS instead of being driven by the app.
                _displayHandler.ReleaseDisplay(index);
            }
            Debug.Log($"[TTDisplayManager] Display connected in demo mode - hiding Unity window for iOS mirroring");
            return;
        }

        if (index == -1)
        {
            Debug.LogError("[TTDisplayManager] Connected display not found in Display.displays array");
            return;
        }
        if (index == 0)
        {
            Debug.LogError("[TTDisplayManager] Refusing to bind external output to display 0 (main display)");
            return;
        }

        int externalMode = GetEffectiveExternalDisplayMode();
        if (externalMode == -1)
        {
            // External output is off
            Debug.Log($"[TTDisplayManager] Display {index} connected but external display output is off");
            return;
        }
        
        // Only the display chosen in the menu is bound; other connects are ignored without being
        // queued.
        if (externalMode > 0 && index != externalMode)
        {
            // User has selected a specific display via the menu, and this is NOT that display
            Debug.Log($"[TTDisplayManager] Display {index} connected but display {externalMode} is selected");
            return;
        }

        // This display should be used for external output
        if (!itsReactToDisplayChanges)
        {
            Debug.LogWarning("[TTDisplayManager] Display connected but manager not ready to react yet - storing as pending");
            // Queued only when the display passed the mode checks; HandleFinishReadingAllData
            // replays it once data is ready.
            if (index > 0 && pendingStartupBinding == null)
            {
                pendingStartupBinding = new DisplayBinding
                {
                    DisplayIndex = index,
                    Display = Display.displays[index],
                    DisplayID = null,
                    Viewport = null
                };
            }
            return;
        }

        // Rebinds to the live array entry, because the passed reference may be an older Display
        // object for the same slot.
        display = Display.displays[index];

        Debug.Log($"[TTDisplayManager] Display connected: {display.renderingWidth}x{display.renderingHeight}");

        // Activate and configure backbuffer via native display handler
        _displayHandler.ConfigureDisplay(index, display.renderingWidth, display.renderingHeight);

        // Check if we already have a binding for this display (reconnection scenario)
        DisplayBinding existingBinding = null;
        // Reconnection keeps the existing DisplayID and viewport and fires no EventDisplayAdded.
        foreach (var binding in itsDisplayBindings)
        {
            if (binding.DisplayIndex == index)
            {
                existingBinding = binding;
                break;
            }
        }

        if (existingBinding != null)
        {
            // Reconnection: update existing binding
            Debug.Log($"[TTDisplayManager] Display {index} reconnected - updating existing binding");

            existingBinding.Display = display;
            existingBinding.Width = display.renderingWidth;
            existingBinding.Height = display.renderingHeight;

            // Reactivate display and native plugin state
            display.Activate();
            _displayHandler.NotifyDisplayActivated(index);
            _displayHandler.EnsureMainWindowHasChrome();

            // Update camera target display
            itsExternalDisplayCamera.targetDisplay = index;

            // Update Canvas resolution
            UpdateCanvasResolution();

            // Finish camera setup on the next frame
            StartCoroutine(CompleteDisplaySetup(existingBinding));

            return;
        }

        // New display binding
        display.Activate();
        _displayHandler.NotifyDisplayActivated(index);
        _displayHandler.EnsureMainWindowHasChrome();

        DisplayBinding binding_new = new DisplayBinding
        {
            Display = display,
            DisplayIndex = index,
            DisplayID = System.Guid.NewGuid().ToString(),
            Viewport = itsViewportManager.GetMainViewport(),
            Width = display.renderingWidth,
            Height = display.renderingHeight
        };

        itsDisplayBindings.Add(binding_new);

        // Update camera target display
        itsExternalDisplayCamera.targetDisplay = index;

        // Update Canvas resolution
        UpdateCanvasResolution();

        // Notify listeners
        EventDisplayAdded?.Invoke(binding_new);
        EventNumberOfDisplaysChanged?.Invoke();

        // Finish camera setup on the next frame
        StartCoroutine(CompleteDisplaySetup(binding_new));

        Debug.Log($"[TTDisplayManager] Display binding created. Total displays: {itsDisplayBindings.Count}");
    }

    /// <summary>
    /// Handles a disconnected display: tears down its binding, camera state
    /// and native handler state, and notifies listeners.
    /// </summary>
    private void HandleDisplayDisconnected(Display display)
    {
        // Can return -1 when the OS has already removed the slot; the binding is then found by
        // reference instead of by index.
        int disconnectingIndex = Array.IndexOf(Display.displays, display);
        Debug.Log($"[TTDisplayDiag] HandleDisplayDisconnected: " +
                  $"display.ref.indexInArray={disconnectingIndex}, " +
                  $"camera.targetDisplay={itsExternalDisplayCamera.targetDisplay}, " +
                  $"bindingCount={itsDisplayBindings.Count}, " +
                  $"arrayLen={Display.displays.Length}");

        EventNumberOfDisplaysChanged?.Invoke();

        DisplayBinding binding = GetDisplayBindingByDisplay(display);
        if (binding == null)
        {
            Debug.LogWarning($"[TTDisplayDiag] Disconnected display has no binding " +
                             $"(display ref not found in itsDisplayBindings)");
            return;
        }
        
        // Notify native plugin of display disconnection
        _displayHandler.ReleaseDisplay(binding.DisplayIndex);

        // Remove binding
        _cameraManager.Release();
        itsDisplayBindings.Remove(binding);
        
        // If this is the specific display we were using, reset the mode to Off
        int externalMode = TTGlobals.GetSettingExternalDisplayMode();
        // Resets the mode to off only when the pinned display leaves; mode 0 (first external)
        // survives the disconnect.
        if (externalMode > 0 && externalMode == binding.DisplayIndex)
        {
            TTGlobals.SetSettingExternalDisplayMode(-1);
        }
        
        // Update Canvas resolution
        UpdateCanvasResolution();

        if (itsInitialized)
        {
            ShowDisplayToast("MSG_ExternalDisplayDisconnected", binding.DisplayIndex,
                binding.Width, binding.Height);
        }

        // Notify listeners
        EventDisplayRemoved?.Invoke(binding);
        EventNumberOfDisplaysChanged?.Invoke();

        Debug.Log($"[TTDisplayManager] Display binding removed. Total displays: {itsDisplayBindings.Count}");
    }

    private void SetupExternalCameraForDisplay(DisplayBinding binding)
    {
        if (itsExternalDisplayCamera == null)
        {
            Debug.LogError("[TTDisplayManager] External display camera not assigned in inspector");
            return;
        }

        _cameraManager.SetupExternalCamera(itsExternalDisplayCamera, binding.DisplayIndex);
        Debug.Log($"[TTDisplayManager] External camera configured for display {binding.DisplayIndex}");
    }

    /// <summary>
    /// Waits one frame, then sets up the external camera for the binding
    /// and adapts the screen settings.
    /// </summary>
    private IEnumerator CompleteDisplaySetup(DisplayBinding binding)
    {
        // Setup is deferred one frame after Activate; a binding removed during that frame is
        // skipped.
        yield return null;

        // Binding was removed mid-flow — nothing to do.
        if (!itsDisplayBindings.Contains(binding))
        {
            yield break;
        }

        SetupExternalCameraForDisplay(binding);

        TTController controller = KGFAccessor.GetObject<TTController>();
        controller?.AdaptScreenSettings();

        _displayHandler.EnsureMainWindowHasChrome();
    }

    /// <summary>
    /// Computes suitable canvas resolution when canvas auto mode is enabled
    /// </summary>
    public Vector2 GetCanvasResolutionForAutoMode()
    {
        return TTGlobals.CalculateAutoCanvasResolution();
    }

    private bool _isUpdatingCanvasResolution = false;

    /// <summary>
    /// Updates the Canvas resolution (single global resolution, independent of displays)
    /// </summary>
    private void UpdateCanvasResolution()
    {
        // Guards against re-entry, since setting canvas values can raise the CanvasResolution
        // notification, which calls this method again.
        if (_isUpdatingCanvasResolution)
        {
            return;
        }
        _isUpdatingCanvasResolution = true;
        try
        {
            Vector2 renderResolution;
            int calculatedResolutionHeight;
            if (TTGlobals.GetSetting(TTSetting.CanvasResolutionAuto, 0))
            {
                // Auto mode: use the computed auto resolution
                renderResolution = GetCanvasResolutionForAutoMode();
                // The stored canvas resolution is the auto width, even though the variable is
                // named as a height. Example: 1920x1080 stores 1920 with aspect about 1.778.
                calculatedResolutionHeight = Mathf.RoundToInt(renderResolution.x);
                float autoAspect = renderResolution.x / renderResolution.y;
                TTGlobals.SetSettingCanvasResolution(calculatedResolutionHeight);
                TTGlobals.SetSettingCanvasAspect(autoAspect);
            }
            else
            {
                // Manual mode: use user-adjusted resolution and aspect ratio
                int resolutionHeight = TTGlobals.GetSettingCanvasResolution();
                float resolutionAspect = TTGlobals.GetSettingCanvasAspect();
                TTGlobals.SetSettingCanvas(resolutionHeight, resolutionAspect);
            }
        }
        finally
        {
            _isUpdatingCanvasResolution = false;
        }
    }

    private void HandleSettingChanged(TTSetting setting)
    {
        switch (setting)
        {
            case TTSetting.DemoMode:
                HandleDemoModeChanged();
                break;
            case TTSetting.ExternalDisplayMode:
                HandleExternalDisplayModeChanged();
                break;
            case TTSetting.CanvasResolution:
            case TTSetting.CanvasResolutionAuto:
                UpdateCanvasResolution();
                break;
        }
    }

    private void HandleDemoModeChanged()
    {
        bool demoMode = TTGlobals.GetSetting(TTSetting.DemoMode, 0);

        if (itsCurrentDemoMode == demoMode)
        {
            return;
        }

        itsCurrentDemoMode = demoMode;

        if (itsCurrentDemoMode)
        {
            // Demo mode enabled - release all displays
            ReleaseAllDisplayBindings();
        }
        else
        {
            // Demo mode disabled - reactivate any physically-connected external displays
            ActivatePhysicallyConnectedDisplays();
        }

        UpdateCameraStates();
    }

    /// <summary>
    /// Iterates over a copy because entries are removed inside the loop. The camera is only
    /// retargeted to display 0 when displays go back to the OS.
    /// </summary>
    private void ReleaseAllDisplayBindings(bool releaseDisplayToOS = true)
    {
        foreach (var binding in new List<DisplayBinding>(itsDisplayBindings))
        {
            if (releaseDisplayToOS)
            {
                _displayHandler.ReleaseDisplay(binding.DisplayIndex);
            }
            _cameraManager.Release();
            itsDisplayBindings.Remove(binding);

            EventDisplayRemoved?.Invoke(binding);
            EventNumberOfDisplaysChanged?.Invoke();
            Debug.Log($"[TTDisplayManager] Display binding released (releaseToOS={releaseDisplayToOS}). Total displays: {itsDisplayBindings.Count}");
        }

        if (releaseDisplayToOS && itsExternalDisplayCamera != null)
        {
            itsExternalDisplayCamera.enabled = false;
            itsExternalDisplayCamera.targetDisplay = 0;
        }

        // Reset Canvas resolution
        UpdateCanvasResolution();
    }

    private void ActivatePhysicallyConnectedDisplays()
    {
        // Check all displays for ones that are actually physically connected
        for (int i = 1; i < Display.displays.Length; i++)
        {
            if (_detectionService.IsDisplayActive(i))
            {
                Display display = Display.displays[i];

                Debug.Log($"[TTDisplayManager] Activating display {i} after leaving demo mode");
                HandleDisplayConnected(display);
            }
        }
    }

    private void HandleExternalDisplayModeChanged()
    {
        int externalMode = GetEffectiveExternalDisplayMode();
        Debug.Log($"[TTDisplayManager] External display mode changed to: {externalMode}");

        // Tear down all current bindings before applying the new mode.
        ReleaseAllDisplayBindings(UserOffShouldReleaseDisplayToOS());

        if (externalMode == -1)
        {
            // User explicitly asked to stop using an external display.
            UpdateCameraStates();
            return;
        }
        
        // Find and activate the specified display
        if (externalMode > 0)
        {
            // A pinned display that is not active right now stays unbound until hotplug or startup
            // binds it.
            if (_detectionService.IsDisplayActive(externalMode))
            {
                Display display = Display.displays[externalMode];
                HandleDisplayConnected(display);
            }
        }
        else // externalMode == 0 (First External)
        {
            ActivatePhysicallyConnectedDisplays();
        }

        UpdateCameraStates();
    }
    
    private void HandleEventJoinedSession()
    {
        Debug.Log($"[TTDisplayManager] Joined network session (HasDisplayConnected={HasDisplayConnected})");
    }
    
    private void HandleViewportDestroyed(TTSceneGraphViewport destroyed)
    {
        // A binding whose viewport is destroyed keeps the display but gets a null viewport until a
        // new viewport is created.
        foreach (var binding in itsDisplayBindings)
        {
            if (binding.Viewport == destroyed)
            {
                binding.Viewport = null;
            }
        }
    }
    
    private void HandleViewportCreated(TTSceneGraphViewport created)
    {
        // Assign the new viewport to bindings without one
        foreach (var binding in itsDisplayBindings)
        {
            // Every binding without a viewport gets the same newly created viewport.
            if (binding.Viewport == null)
            {
                binding.Viewport = created;
            }
        }
    }

    private void HandleFinishReadingAllData()
    {
        // The flags are set before replay, otherwise the pending display would be queued again
        // instead of bound.
        itsReactToDisplayChanges = true;
        itsInitialized = true;
        OnInitialized.Initialize();

        // Process pending display AFTER OnInitialized is called
        bool hadPendingDisplay = pendingStartupBinding != null;
        if (hadPendingDisplay)
        {
            Debug.Log($"[TTDisplayManager] Processing pending startup display at index {pendingStartupBinding.DisplayIndex}");
            // Looked up again by index, because the array may have changed since the display was
            // queued.
            Display display = Display.displays[pendingStartupBinding.DisplayIndex];
            pendingStartupBinding = null;
            HandleDisplayConnected(display);
        }

        // Skip when HandleDisplayConnected ran above: it already handles
        // the canvas resolution update.
        if (!hadPendingDisplay)
        {
            UpdateCanvasResolution();
        }

        Debug.Log($"[TTDisplayManager] Display manager initialized and ready to react to display changes");
    }
    
    #endregion

    #region Helper Methods
    
    private DisplayBinding GetDisplayBindingByDisplay(Display display)
    {
        foreach (var binding in itsDisplayBindings)
        {
            if (binding != null && binding.Display == display)
            {
                return binding;
            }
        }
        return null;
    }

    #endregion

    #region Public API

    /// <summary>
    /// Returns the current display bindings
    /// </summary>
    public List<DisplayBinding> GetDisplayBindings()
    {
        // Returns the live list, not a copy; a caller changing it changes the manager's bindings.
        return itsDisplayBindings;
    }

    /// <summary>
    /// Returns the number of connected displays
    /// </summary>
    public int GetNumberOfConnectedDisplays()
    {
        return itsDisplayBindings.Count;
    }

    /// <summary>
    /// Checks if external display camera is configured
    /// </summary>
    public bool GetExternalDisplayCameraExists()
    {
        return itsExternalDisplayCamera != null;
    }

    /// <summary>
    /// Gets the display rotation and CSM configuration capabilities
    /// </summary>
    public DisplayCapabilities GetDisplayCapabilities(int displayIndex)
    {
        return _displayHandler.GetDisplayCapabilities(displayIndex);
    }

    /// <summary>
    /// Returns all active external displays (excluding the main display 0),
    /// regardless of whether they are currently bound by TTDisplayManager.
    /// </summary>
    public List<DisplayInfo> GetAvailableDisplayInfo()
    {
        List<DisplayInfo> displayInfoList = new List<DisplayInfo>();

        // Starts at 1 so the main display is never offered. Reports system size, not rendering
        // size, and -1 when the OS number is unknown.
        for (int i = 1; i < Display.displays.Length; i++)
        {
            if (!_detectionService.IsDisplayActive(i))
            {
                continue;
            }

            Display display = Display.displays[i];
            NativeDisplayIdentity identity = _displayHandler.GetNativeIdentityForUnityIndex(i);
            displayInfoList.Add(new DisplayInfo
            {
                DisplayIndex = i,
                Width = display.systemWidth,
                Height = display.systemHeight,
                OsDisplayNumber = identity != null ? identity.OsDisplayNumber : -1,
            });
        }

        return displayInfoList;
    }

    #endregion
}
