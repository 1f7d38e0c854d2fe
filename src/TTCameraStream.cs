/*
 * Shares the canvas output over NDI or Spout by adding a sender component to this GameObject and
 * pointing it at one of the RenderTextureManager canvas textures. Initialize must run before any
 * handler fires, because it resolves the data, network and camera services and hooks StartStream
 * and StopStream to the data object's video-sharing events. The handlers here never call
 * StartStream directly; they ask the data object to stop or start sharing, and that reaches this
 * class through those events. Canvas setting changes, session canvas changes and regained focus
 * each run the restart coroutine, while a client session join pauses sharing and resumes it
 * afterwards.
 */
using System;
using System.Collections;
using Velreno.LWRPRendering;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class TTCameraStream : KGFObject, IInitializable
{
#pragma warning disable CS0414
    [Tooltip("Set from Packages/jp.keijiro.klak.ndi/Runtime/Resource/NdiResources.asset")]
    [SerializeField] private Klak.Ndi.NdiResources _ndiResources;
#pragma warning restore CS0414
#pragma warning disable CS0414
    [Tooltip("Set from Packages/jp.keijiro.klak.spout/Editor/SpoutResources.asset")]
    [SerializeField] private Klak.Spout.SpoutResources _spoutResources;
#pragma warning restore CS0414
    private TTData itsData;
    private TTNetworkClient itsNetworkClient;
    private TTNetworkServer itsNetworkServer;
    private RenderTexture itsRenderTexture;
    /// <summary>
    /// Set when a session join stopped running shared video; HandleEventJoinSessionComplete
    /// consumes it to resume sharing.
    /// </summary>
    private bool itsRestartAfterNetworkSessionJoin;
    private IDisplayManager itsDisplayManager;
    private ISceneGraphCameraManager itsSceneGraphCameraManager;
    private bool itsStreamActive;
    private bool itsRestarting;

    /// <summary>
    /// True while this component holds a reference on the MSAA streaming texture.
    /// GetTransparentStreamingTexture requests that reference at most once, and StopStream releases
    /// it exactly once.
    /// </summary>
    private bool _didRequestStreamingTexture;

    protected override void KGFAwake()
    {
        base.KGFAwake();
    }

    public void Initialize()
    {
        itsData = KGFAccessor.GetObject<TTData>();
        itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
        itsSceneGraphCameraManager = Locator.Resolve<ISceneGraphCameraManager>();
        itsNetworkClient.EventBeforeJoinSession += HandleEventBeforeJoinNetworkSession;
        itsNetworkClient.EventJoinedSession += HandleEventJoinSessionComplete;
        // Success and failure of a join go to the same handler, so sharing that was stopped before
        // the join resumes either way.
        itsNetworkClient.EventJoinSessionFailed += HandleEventJoinSessionComplete;
        itsNetworkClient.EventReceivedCanvasChanged += HandleEventSessionCanvasChanged;
        itsNetworkServer = KGFAccessor.GetObject<TTNetworkServer>();

        // This list matches the cases in HandleSettingChanged. A setting added here also needs a
        // case there before it triggers a restart.
        TTGlobals.Graphics.Subscribe(HandleSettingChanged, new[]
        {
            TTSetting.CanvasResolution, TTSetting.CanvasResolutionCustomWidth,
            TTSetting.CanvasResolutionCustomHeight,
            TTSetting.CanvasAspect, TTSetting.CanvasResolutionAuto, TTSetting.TransparentBackground,
            TTSetting.AAType, TTSetting.MSAAQuality
        });

        itsDisplayManager = Locator.Resolve<IDisplayManager>();

        itsData.EventVideoSharingStart += StartStream;
        itsData.EventVideoSharingStop += StopStream;
    }

    private void Start()
    {
        // The argument is cast directly to bool, so GetCommandLineArg must return a boxed bool for
        // it. When set, sharing starts after five seconds using the protocol that GetUseNDI
        // reports.
        var startSpoutArg = (bool)TTGlobals.GetCommandLineArg(eCommandLineArgs.eStartSpout);
        if (startSpoutArg)
        {
            StartCoroutine(StartVideoSharingDelayed());
        }
    }

    private void HandleEventSessionCanvasChanged(TTNetworkMessageCanvasChanged canvasMessage)
    {
        if (itsData.GetVideoSharingRunning())
        {
            StartCoroutine(RestartVideoSharing());
        }
    }

    private void HandleSettingChanged(TTSetting theSetting)
    {
        switch (theSetting)
        {
            case TTSetting.CanvasResolution:
            case TTSetting.CanvasResolutionCustomWidth:
            case TTSetting.CanvasResolutionCustomHeight:
            case TTSetting.CanvasAspect:
            case TTSetting.CanvasResolutionAuto:
            case TTSetting.TransparentBackground:
            case TTSetting.AAType:
            case TTSetting.MSAAQuality:
                if (itsData.GetVideoSharingRunning())
                {
                    itsRestarting = true;
                    StartCoroutine(RestartVideoSharing());
                }

                break;
        }
    }

    private void HandleEventBeforeJoinNetworkSession()
    {
        // Sharing is paused only when this instance is not running the server. The flag makes the
        // join-complete handler start it again.
        if (itsData.GetVideoSharingRunning() && !itsNetworkServer.GetIsRunning())
        {
            itsData.SetVideoSharingStop();
            itsRestartAfterNetworkSessionJoin = true;
        }
    }

    private void HandleEventJoinSessionComplete()
    {
        if (itsRestartAfterNetworkSessionJoin)
        {
            itsRestartAfterNetworkSessionJoin = false;
            // The resume waits 0.1 s instead of the five seconds used at startup.
            StartCoroutine(StartVideoSharingDelayed(0.1f));
        }
    }

    private IEnumerator StartVideoSharingDelayed()
    {
        yield return new WaitForSeconds(5f);
        itsData.SetVideoSharingStart(itsData.GetUseNDI());
    }

    private IEnumerator StartVideoSharingDelayed(float delay)
    {
        yield return new WaitForSeconds(delay);
        itsData.SetVideoSharingStart(itsData.GetUseNDI());
    }

    /// <summary>
    /// Two end-of-frame waits pass before sharing stops. The 0.1 s wait that follows lets the
    /// Destroy calls in StopStream take effect, since Unity defers destruction to the end of the
    /// frame. Without it, StartStream would still find the old sender through GetComponent and skip
    /// creating a new one.
    /// </summary>
    private IEnumerator RestartVideoSharing()
    {
        itsRestarting = true;
        SetTargetTextureToNull();
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        itsData.SetVideoSharingStop();
        yield return new WaitForSeconds(0.1f);
        itsData.SetVideoSharingStart(itsData.GetUseNDI());
    }

    /// <summary>
    /// Disables the camera and removes only the sender type that matches the current GetUseNDI
    /// value. The MSAA texture reference is released only if this component requested it.
    /// </summary>
    public void StopStream()
    {
        itsStreamActive = false;
        GetComponent<Camera>().enabled = false;
        if (itsData.GetUseNDI())
        {
            if (GetComponent<Klak.Ndi.NdiSender>() != null)
            {
                Destroy(GetComponent<Klak.Ndi.NdiSender>());
            }
        }
        else
        {
            if (GetComponent<Klak.Spout.SpoutSender>() != null)
            {
                Destroy(GetComponent<Klak.Spout.SpoutSender>());
            }
        }

        // Release StreamingCanvasTexture back to the RenderTextureManager.
        if (_didRequestStreamingTexture)
        {
            RenderTextureManager.ReleaseStreamingTextureRef();
            _didRequestStreamingTexture = false;
        }
    }

    /// <summary>
    /// Returns the opaque canvas texture unless the transparent-background setting is on, in which
    /// case it returns the transparent one.
    /// </summary>
    private RenderTexture GetStreamingTexture()
    {
        return !TTGlobals.GetSettingTransparentBackground()
            ? RenderTextureManager.OpaqueCanvasTexture
            : RenderTextureManager.TransparentCanvasTexture;
    }

    /// <summary>
    /// Under MSAA, the shared streaming texture is requested once, and the flag stays set until
    /// StopStream releases it. Any other AA type uses the transparent canvas texture directly.
    /// </summary>
    private RenderTexture GetTransparentStreamingTexture()
    {
        if (TTGlobals.GetSettingAAType() == AAType.MSAA)
        {
            if (!_didRequestStreamingTexture)
            {
                RenderTextureManager.RequestStreamingTexture();
                _didRequestStreamingTexture = true;
            }

            return RenderTextureManager.StreamingCanvasTexture;
        }
        else
        {
            return RenderTextureManager.TransparentCanvasTexture;
        }
    }
    
    
    /// <summary>
    /// Activates the viewport camera and this camera before any sender is added. A sender is
    /// created only when none of that type is attached, so starting again with one present keeps
    /// the old sender and its source texture.
    /// </summary>
    public void StartStream()
    {
        itsSceneGraphCameraManager.SetViewportCameraActive(true, true);

        itsStreamActive = true;
        GetComponent<Camera>().enabled = true;

        if (itsData.GetUseNDI())
        {
            if (GetComponent<Klak.Ndi.NdiSender>() == null)
            {
                var streamCamera = gameObject.AddComponent<Klak.Ndi.NdiSender>();
                streamCamera.SetResources(_ndiResources);
                // NDI always keeps alpha, whereas Spout below sets keepAlpha from the
                // transparent-background setting.
                streamCamera.keepAlpha = true;
                streamCamera.ndiName = "velreno";
                if (TTGlobals.GetSettingTransparentBackground())
                {
                    streamCamera.sourceTexture = GetTransparentStreamingTexture();
                }
                else
                {
                    streamCamera.sourceTexture = GetStreamingTexture();
                }
                Debug.Log("NDI texture: " + streamCamera.sourceTexture.name);
                streamCamera.captureMethod = Klak.Ndi.CaptureMethod.Texture;
            }
        }
        else
        {
            if (GetComponent<Klak.Spout.SpoutSender>() == null)
            {
                Klak.Spout.SpoutResources resources = _spoutResources;
                // An Inspector reference wins; otherwise the asset is loaded from a Resources
                // folder. If both are missing, the method logs and returns with the camera enabled
                // and itsStreamActive true but no Spout sender attached.
                if (resources == null)
                {
                    resources = Resources.Load<Klak.Spout.SpoutResources>("SpoutResources");
                    if (resources == null)
                    {
                        Debug.LogError("SpoutResources not found! Assign it in the Inspector or ensure SpoutResources.asset exists in a Resources folder.");
                        return;
                    }
                }
                var streamCamera = gameObject.AddComponent<Klak.Spout.SpoutSender>();
                streamCamera.SetResources(resources);
                streamCamera.captureMethod = Klak.Spout.CaptureMethod.Texture;
                streamCamera.keepAlpha = TTGlobals.GetSettingTransparentBackground();
                streamCamera.sourceTexture = TTGlobals.GetSettingTransparentBackground()
                    ? GetTransparentStreamingTexture()
                    : GetStreamingTexture();
                streamCamera.spoutName = "Velreno";
            }
        }
    }

    public bool GetStreamActive()
    {
        return itsStreamActive;
    }

    /// <summary>
    /// Detaches the data-object events and the graphics settings subscription added in Initialize.
    /// </summary>
    private void OnDestroy()
    {
        itsData.EventVideoSharingStart -= StartStream;
        itsData.EventVideoSharingStop -= StopStream;
        TTGlobals.Graphics.Unsubscribe(HandleSettingChanged);
    }
    
    private void SetTargetTextureToNull()
    {
    }

    /// <summary>
    /// Losing focus records whether a stream was active; regaining focus restarts sharing only when
    /// that record is true.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        if (hasFocus && _restartOnFocusGained)
        {
            StartCoroutine(RestartVideoSharing());
        }
        else if (!hasFocus)
        {
            _restartOnFocusGained = itsStreamActive;
        }
    }

    private bool _restartOnFocusGained;
}
