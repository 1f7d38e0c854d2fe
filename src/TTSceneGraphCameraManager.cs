/*
 * Renders the main viewport's camera into a shared render texture and shows that texture on a quad
 * used as external display output. Initialize resolves collaborators and subscribes to settings,
 * network canvas and background-color events. Start initializes RenderTextureManager and hooks its
 * events, so the camera target is detached before textures are released and reattached after a
 * resolution change. Local and network canvas changes pass through ChangedCanvasSettings to every
 * scene-graph camera, and for the viewport camera into a refresh that resizes textures, retargets
 * the camera and rebuilds the quad. A consumer count, together with fullscreen, streaming, display
 * and recording state, decides whether the viewport camera may be turned off.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Velreno.LWRPRendering;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering;
using UnityEngine.Animations;

public class TTSceneGraphCameraManager : KGFObject, IInitializable, ISceneGraphCameraManager, ITickable
{
	#region Members

	/// <summary>
	/// AssignCameraTarget passes this to SetRenderer, so it selects an entry in the active URP
	/// asset's renderer list.
	/// </summary>
	private const int OutputRendererIndex = 4;

	public RawImage itsRawImage;
    public Material itsExternalDisplayMaterial;
    /// <summary>
    /// Lazily created copy of itsExternalDisplayMaterial shared by the quad and by background color
    /// updates, so the material asset itself is never changed at runtime; OnDestroy destroys it.
    /// </summary>
    private Material itsExternalDisplayMaterialInstance;
    public GameObject itsViewportCameraPrefab;
	public RectTransform itsRectTransformSimulatedDisplay1;
	public RectTransform itsRectTransformSimulatedDisplay2;
	private Camera itsSimulatedDisplay1Camera;
	private Camera itsSimulatedDisplay2Camera;

	TTSceneGraph itsSceneGraph;
    ISceneGraphColorManager itsSceneGraphColorManager;
    TTUniverse itsUniverse;
	ICameraManager itsCameraManager;
    TTData itsData;
	IDisplayManager itsDisplayManager;
	TTNetworkClient itsNetworkClient;
	IViewportManager itsViewportManager;
	TTAASetting itsAASetting;
    TTCameraStream itsCameraStream;
    TTVideoRecorderAVPro itsVideoRecorder;
    /// <summary>
    /// Written by SetViewportCameraActive and ActivateViewportCameraForStream and reported by
    /// ViewportCameraActive.
    /// </summary>
    bool itsViewportCameraActive=false;
	/// <summary>
	/// The "extdisplay" quad built by CreateViewportRenderMesh under the viewport camera; when
	/// null, SetViewportCameraActive(true) rebuilds the output.
	/// </summary>
	GameObject _renderMesh;

	int _temporaryWidth; //IF GREATER THAN ZERO THEN USE THIS INSTEAD OF CANVASRESOLUTION WHILE IN SESSION
	/// <summary>
	/// Written only together with _temporaryWidth in RefreshCanvasOutputFromNetwork; outside a
	/// session RefreshCanvasOutput ignores both because InSession is false.
	/// </summary>
	int _temporaryHeight;
    #endregion

    /// <summary>
    /// Resolves every collaborator and wires the handlers that OnDestroy removes; Start's
    /// RefreshCanvasOutput relies on the references resolved here.
    /// </summary>
    public void Initialize()
    {
        Locator.Register<ISceneGraphCameraManager>(this);
        itsData = KGFAccessor.GetObject<TTData>();
        itsData.EventClientRectChanged += HandleEventClientRectChanged;
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsSceneGraphColorManager = Locator.Resolve<ISceneGraphColorManager>();
        itsUniverse = KGFAccessor.GetObject<TTUniverse>();
        itsCameraManager = Locator.Resolve<ICameraManager>();
        itsDisplayManager = Locator.Resolve<IDisplayManager>();

        itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
        itsViewportManager = Locator.Resolve<IViewportManager>();
        itsNetworkClient.EventReceivedCanvasChanged += HandleCanvasChangedOverNetwork;
        // HandleSettingChanged re-checks these same three settings before recomputing the canvas.
        TTGlobals.Graphics.Subscribe(HandleSettingChanged, TTSetting.CanvasAspect,  TTSetting.CanvasResolution, TTSetting.CanvasResolutionAuto);
        itsCameraStream = KGFAccessor.GetObject<TTCameraStream>();
        itsVideoRecorder=KGFAccessor.GetObject<TTVideoRecorderAVPro>();
        itsNetworkClient.EventReceivedMessageBackgroundColor += HandleEventBackgroundColorChanged;
    }

    void Start()
    {
        // CreateCamera reads this AA setting, so cameras have to be created after Start has run.
        itsAASetting = FindFirstObjectByType<TTAASetting>();
        RenderTextureManager.Initialize();
        // Detaching the target before release keeps the camera from holding a released texture;
        // the resolution event then points it at the new CameraTarget.
        RenderTextureManager.OnBeforeTexturesReleased += ClearCameraTarget;
        RenderTextureManager.OnCanvasResolutionChanged += AssignCameraTarget;

        // Returns early while no main viewport camera exists; CreateViewport calls
        // RefreshCanvasOutput again once a viewport is added.
        RefreshCanvasOutput();
    }

    void HandleEventBackgroundColorChanged(TTNetworkMessageColor theMessage)
    {
        // Without a material asset there is no instance, and the received color is dropped.
        EnsureExternalDisplayMaterialInstance();
        if (itsExternalDisplayMaterialInstance == null)
        {
            return;
        }
        // The network color is HSL and is converted to RGB before it is written to the shader's
        // "_BackgroundColor".
        itsExternalDisplayMaterialInstance.SetColor("_BackgroundColor", KGFUtility.HSL_to_RGB(theMessage.GetColor()));
    }

    /// <summary>
    /// Creates the copy once and returns without creating one when no asset is assigned;
    /// HideAndDontSave keeps it out of the hierarchy and out of scene saving, so only OnDestroy
    /// frees it.
    /// </summary>
    private void EnsureExternalDisplayMaterialInstance()
    {
        if (itsExternalDisplayMaterialInstance != null)
        {
            return;
        }

        if (itsExternalDisplayMaterial == null)
        {
            return;
        }

        itsExternalDisplayMaterialInstance = new Material(itsExternalDisplayMaterial);
        itsExternalDisplayMaterialInstance.name = itsExternalDisplayMaterial.name + " (Runtime)";
        itsExternalDisplayMaterialInstance.hideFlags = HideFlags.HideAndDontSave;
    }

    void HandleSettingChanged(TTSetting theSetting)
    {
        if (theSetting == TTSetting.CanvasAspect || theSetting == TTSetting.CanvasResolution || theSetting == TTSetting.CanvasResolutionAuto)
		{
			CanvasResolutionSettingsChanged();
		}
    }

    /// <summary>
    /// Picks the canvas size: the stored network size while in session, otherwise the width setting
    /// with height = width / aspect, and in auto mode the display manager's size instead, unless
    /// the network size applies.
    /// </summary>
    public void RefreshCanvasOutput()
    {
        if (!RenderTextureManager.IsInitialized)
        {
            // This happens if we get a scene query packet before the scene was fully loaded.
            // The packet will handle refreshing the canvas output for us.
            // That means we can just return.
            return;
        }

        if (itsSceneGraph == null)
        {
            return;
        }

        if (GetViewportCamera() == null)
        {
            return;
        }

        // The network size wins only while in session and only after a positive width has been
        // received.
        bool useTemporaryResolution = itsNetworkClient.InSession && _temporaryWidth > 0;
        int canvasWidth = useTemporaryResolution ? _temporaryWidth : TTGlobals.GetSettingCanvasResolution();
        // Example: width 1920 with aspect 1.7778 gives 1920 / 1.7778 = 1079.99, which rounds to
        // 1080.
        int canvasHeight = useTemporaryResolution ? _temporaryHeight : Mathf.RoundToInt(canvasWidth / TTGlobals.GetSettingCanvasAspect());

        if (TTGlobals.GetSetting(TTSetting.CanvasResolutionAuto, 0) && !useTemporaryResolution)
        {
            Vector2 autoModeResolution = itsDisplayManager.GetCanvasResolutionForAutoMode();
            canvasWidth = Mathf.RoundToInt(autoModeResolution.x);
            canvasHeight = Mathf.RoundToInt(autoModeResolution.y);
        }

        RenderTextureManager.UpdateCanvasResolution(canvasWidth, canvasHeight);

		// Called directly as well as through OnCanvasResolutionChanged, so the target and aspect
		// are set even if the resolution event does not fire.
		AssignCameraTarget();
		CreateViewportRenderMesh();
    }

    /// <summary>
    /// Skips the settings and auto-mode lookup and stores the size, so later in-session
    /// RefreshCanvasOutput calls keep using the host's size instead of local settings.
    /// </summary>
    public void RefreshCanvasOutputFromNetwork(int width, int height)
	{        
		_temporaryWidth = width;
		_temporaryHeight = height;

        RenderTextureManager.UpdateCanvasResolution(width, height);

        AssignCameraTarget();
		CreateViewportRenderMesh();
    }

    /// <summary>
    /// Runs from OnBeforeTexturesReleased; it does nothing when there is no main viewport camera.
    /// </summary>
    private void ClearCameraTarget()
    {
        TTSceneGraphCamera theViewport = GetViewportCamera();
        Camera theCamera = theViewport?.GetCamera();
        if (theCamera != null)
        {
            theCamera.targetTexture = null;
        }
    }



    /// <summary>
    /// Points the viewport camera at CameraTarget, matches its aspect to the canvas (1920 x 1080
    /// gives 1.7778), switches it to renderer OutputRendererIndex and activates its GameObject; a
    /// zero canvas height skips the aspect to avoid dividing by zero.
    /// </summary>
    private void AssignCameraTarget()
    {

        TTSceneGraphCamera theViewport = GetViewportCamera();
        Camera theCamera = theViewport?.GetCamera();
        if (theCamera == null)
        {
            return;
        }
        theCamera.targetTexture = RenderTextureManager.CameraTarget;
        
        // Update camera aspect ratio to match the new canvas resolution
        if (RenderTextureManager.CanvasHeight > 0)
        {
            theCamera.aspect = (float)RenderTextureManager.CanvasWidth / (float)RenderTextureManager.CanvasHeight;
        }
        
        UniversalAdditionalCameraData cameraData = theCamera.GetComponent<UniversalAdditionalCameraData>();
        if (cameraData != null)
        {
            cameraData.SetRenderer(OutputRendererIndex);

        }

        theCamera.gameObject.SetActive(true);

    }

    public void ActivateViewportCamera()
    {
        SetViewportCameraActive(true, false);
    }

    /// <summary>
    /// With checkIfNecessary, any active external output makes the call a no-op, and a request to
    /// deactivate is always ignored while external output is active. Activating rebuilds the output
    /// when the quad is missing. Deactivating clears the flag and destroys the quad but leaves the
    /// camera GameObject active.
    /// </summary>
    public void SetViewportCameraActive(bool active, bool checkIfNecessary = false)
    {
        if (checkIfNecessary && IsExternalOutputActive())
        {
            return;
        }
        if (active)
        {
            itsViewportCameraActive = true;
            if (_renderMesh == null)
            {
                RefreshCanvasOutput();
            }
            GetViewportCamera().GetCamera().gameObject.SetActive(true);
        }
        else
        {
            if (IsExternalOutputActive())
            {
                return;
            }
            itsViewportCameraActive = false;
            if (_renderMesh)
            {
                Destroy(_renderMesh);
            }
        }

    }

    // Refcount-based consumer scope: external screenshot consumers (e.g. screen recording)
    // bracket their capture with Begin/End. While the count is positive, external output
    // counts as active, so the viewport camera and the render mesh are not torn down.
    private int itsScreenshotConsumerScope = 0;

    /// <summary>
    /// Each Begin must be paired with one EndScreenshotConsumerScope.
    /// </summary>
    public void BeginScreenshotConsumerScope()
    {
        itsScreenshotConsumerScope++;
    }

    public void EndScreenshotConsumerScope()
    {
        // An unmatched End logs an error and clamps the count at zero, so it can never go negative
        // and hide a later Begin.
        if (itsScreenshotConsumerScope <= 0)
        {
            Debug.LogError("EndScreenshotConsumerScope called without matching Begin");
            itsScreenshotConsumerScope = 0;
            return;
        }
        itsScreenshotConsumerScope--;
    }

	public bool IsExternalOutputActive()
	{
		// Any one of these conditions is enough for output to count as active.
		return itsData.GetFullScreen() || itsCameraStream.GetStreamActive() || itsDisplayManager.HasDisplayConnected || itsVideoRecorder.GetIsRecording() || itsScreenshotConsumerScope > 0;
	}
	
	/// <summary>
	/// Unlike SetViewportCameraActive(true), this does not rebuild the quad when it is missing.
	/// </summary>
	public void ActivateViewportCameraForStream()
	{
		itsViewportCameraActive = true;

		GetViewportCamera().GetCamera().gameObject.SetActive(true);
	}

    public bool ViewportCameraActive()
    {
        return itsViewportCameraActive;
    }


    /// <summary>
    /// Rebuilds the display quad: removes the previous quad and any MeshRenderer under the camera,
    /// then places a fresh quad one unit in front of the camera and scales it to fill the
    /// orthographic view, textured with the opaque canvas texture.
    /// </summary>
    void CreateViewportRenderMesh()
    {

        if (_renderMesh)
        {
            Destroy(_renderMesh);
        }

        
        Camera renderCam = GetViewportCamera().GetCamera();

        MeshRenderer cameraMesh = renderCam.gameObject.GetComponentInChildren<MeshRenderer>();
        if (cameraMesh != null)
        {
            Destroy(cameraMesh.gameObject);
        }

        //  Create render quad
        GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = "extdisplay";
        // The "extdisplay" layer has to be defined in the project's layer settings for NameToLayer
        // to find it.
        quad.layer = LayerMask.NameToLayer("extdisplay");
        quad.transform.SetParent(renderCam.transform);
        quad.transform.localPosition = new Vector3(0f, 0f, 1f); //so that it picks up texture properly
        quad.transform.localRotation = Quaternion.identity;
        // The quad is only a display surface, so the collider that CreatePrimitive adds is
        // removed.
        Destroy(quad.GetComponent<MeshCollider>());
        // Example: orthographicSize 2 and aspect 1.7778 give a quad 4 units high and 7.11 wide.
        float quadHeight = renderCam.orthographicSize * 2f;
        float quadWidth = quadHeight * renderCam.aspect;
        quad.transform.localScale = new Vector3(quadWidth, quadHeight, 1f);
        EnsureExternalDisplayMaterialInstance();
        itsExternalDisplayMaterialInstance.mainTexture = RenderTextureManager.OpaqueCanvasTexture;
        // The stored background color is HSLA and is converted to RGB before it reaches the
        // shader.
        itsExternalDisplayMaterialInstance.SetColor("_BackgroundColor", KGFUtility.HSL_to_RGB(itsData.GetBackgroundColorHSLA(true)));
        quad.GetComponent<MeshRenderer>().material = itsExternalDisplayMaterialInstance;
        _renderMesh = quad;
    }

    /// <summary>
    /// Computes width and aspect from settings; in auto mode they come from the display size, e.g.
    /// 2560 x 1440 gives 2560 and 1.7778. A host broadcasts them, and then every camera is updated
    /// in the scene graph's order.
    /// </summary>
    private void CanvasResolutionSettingsChanged()
	{

        int canvasResolution = TTGlobals.GetSettingCanvasResolution();
        float canvasAspect = TTGlobals.GetSettingCanvasAspect();

        if (TTGlobals.GetSetting(TTSetting.CanvasResolutionAuto, 0))
        {
            Vector2 autoModeResolution = itsDisplayManager.GetCanvasResolutionForAutoMode();
            canvasResolution = Mathf.RoundToInt(autoModeResolution.x);
            canvasAspect = canvasResolution / autoModeResolution.y;
        }

        // Only the host broadcasts; a client or standalone instance applies the change locally.
        if(Locator.Resolve<INetwork>().GetNetworkType() == TTNetwork.eNetworkType.eHost)
        {
            itsNetworkClient.SendCanvasChanged(canvasResolution, canvasAspect);
        }

		foreach (TTSceneGraphCamera current in itsSceneGraph.GetOrderedSceneGraphCameras())
		{
			ChangedCanvasSettings(current, canvasResolution, canvasAspect);
		}
	}

	/// <summary>
	/// Applies the host's width and aspect to every camera through the network path first, then
	/// stores them into the local settings.
	/// </summary>
	void HandleCanvasChangedOverNetwork(TTNetworkMessageCanvasChanged theNetworkMessage)
	{
		int tgtWidth = theNetworkMessage.itsCanvasWidth;
		float tgtAspect = theNetworkMessage.itsCanvasAspect;

		float adjustedAspect = tgtAspect;

        Debug.Log("HandleCanvasChangedOverNetwork: " + tgtWidth + "/" + theNetworkMessage.itsCanvasAspect);

        foreach (TTSceneGraphCamera theCamera in itsSceneGraph.GetOrderedSceneGraphCameras())
		{
			ChangedCanvasSettings(theCamera, tgtWidth, tgtAspect, true);
		}

        TTGlobals.SetSettingCanvasFromNetwork(tgtWidth, adjustedAspect);
    }

    /// <summary>
    /// Height comes from width / aspect, e.g. 1280 / 1.7778 rounds to 720. Only the viewport camera
    /// refreshes its output: the local path rereads settings, while the network path uses the
    /// passed size.
    /// </summary>
    private void ChangedCanvasSettings(TTSceneGraphCamera theCamera, int theWidth, float theAspect, bool fromNetwork = false)
    {
        int tgtHeight = Mathf.RoundToInt(theWidth / theAspect);
        theCamera.ChangeCanvasSettings(theWidth, theAspect);
        if (theCamera == GetViewportCamera())
        {
            if (!fromNetwork)
            {
                RefreshCanvasOutput();
            }
            else
            {
                RefreshCanvasOutputFromNetwork(theWidth, tgtHeight);
            }
        }
    }

    /// <summary>
    /// None disables MSAA on the camera and MSAA allows it; both switch URP post-process
    /// antialiasing off, and any other type leaves the camera unchanged.
    /// </summary>
    public void UpdateViewportCameraAASettings(AAType aaType)
    {
        TTSceneGraphCamera viewportCamera = GetViewportCamera();
        if(viewportCamera==null)
        {
            return;
        }
        Camera gameplayCam = viewportCamera.GetCamera();
        
        UniversalAdditionalCameraData camData = gameplayCam.GetUniversalAdditionalCameraData();

        switch (aaType)
        {
            case AAType.None:
                camData.antialiasing = AntialiasingMode.None;
                gameplayCam.allowMSAA = false;
                break;
            case AAType.MSAA:
                camData.antialiasing = AntialiasingMode.None;
                gameplayCam.allowMSAA = true;
                break;
            default:
                break;
        }
    }

    public void SetBackgroundColor(Color theColor)
    {
        if (itsSceneGraph.GetSceneGraphCameras() != null)
        {
            foreach (TTSceneGraphCamera cam in itsSceneGraph.GetSceneGraphCameras().Values)
            {
                cam.SetBackgroundColor(theColor);
            }
        }
    }
        
    /// <summary>
    /// Scale applied in CalculateOrthographicSize to shrink the view relative to the world.
    /// </summary>
    public static float GetWorldSizeMultiplier()
    {
        return 0.4f;
    }


    /// <summary>
    /// Fits the world width when aspect &gt;= 1 and the world height when aspect &lt; 1, then
    /// applies the multiplier. Example: world width 20 and aspect 1.6 give 20 / 2 / 1.6 = 6.25,
    /// times 0.4 = 2.5.
    /// </summary>
    public static float CalculateOrthographicSize(float theAspect)
    {
        TTUniverse theUniverse = KGFAccessor.GetObject<TTUniverse>();
        float orthographicSize = theUniverse.WorldSize.x / 2.0f / theAspect;
        if (theAspect < 1)
        {
            orthographicSize = theUniverse.WorldSize.y / 2.0f;
        }
        orthographicSize *= GetWorldSizeMultiplier();
        return orthographicSize;
    }

    /// <summary>
    /// Instantiates the camera prefab under this object and sets its view size and background,
    /// copies clip planes from the graphics camera, and then registers the wrapping
    /// TTSceneGraphCamera with the scene graph.
    /// </summary>
    public void CreateCamera(Guid theID, int theCanvasWidth, float theCanvasAspect, float theDepth)
    {
        Camera cam = Instantiate(itsViewportCameraPrefab, this.transform).GetComponent<Camera>();

        if (cam != null)
        {
            cam.orthographicSize = CalculateOrthographicSize(theCanvasAspect);
            cam.backgroundColor = itsSceneGraphColorManager.GetBackgroundColor();

            if (itsCameraManager.GetCameraGraphics() != null)
            {
                Camera renderCam = itsCameraManager.GetCameraGraphics().GetCamera();
                if (renderCam != null)
                {
                    cam.nearClipPlane = renderCam.nearClipPlane;
                    cam.farClipPlane = renderCam.farClipPlane;
                }
            }

            UniversalAdditionalCameraData cameraData = cam.GetComponent<UniversalAdditionalCameraData>();
            AAType aaType = itsAASetting.GetAAType();
            switch (aaType)
            {
                case AAType.None:
                case AAType.MSAA:
                    cameraData.antialiasing = AntialiasingMode.None;
                    break;
            }

        }


        TTSceneGraphCamera theSceneGraphCamera = new TTSceneGraphCamera(theID, theCanvasWidth, theCanvasAspect, string.Format($"camera", theID), cam, this.itsSceneGraph, this.itsUniverse);

        itsSceneGraph.AddSceneGraphCamera(theSceneGraphCamera);

        theSceneGraphCamera.OnDestroy += HandleCameraDestroy;
    }

    void HandleCameraDestroy(TTSceneGraphCamera camera)
    {
        camera.OnDestroy -= HandleCameraDestroy;
    }

    /// <summary>
    /// Handlers are removed before Release, so ClearCameraTarget does not run during the final
    /// release; the material instance is then freed explicitly because HideAndDontSave keeps Unity
    /// from unloading it.
    /// </summary>
    void OnDestroy()
    {
        TTGlobals.Graphics.Unsubscribe(HandleSettingChanged);
        itsData.EventClientRectChanged -= HandleEventClientRectChanged;
        itsNetworkClient.EventReceivedCanvasChanged -= HandleCanvasChangedOverNetwork;
        itsNetworkClient.EventReceivedMessageBackgroundColor -= HandleEventBackgroundColorChanged;
        // Mesh is parented to the gameplay camera and gets destroyed by Unity; drop the cached material instance.
        RenderTextureManager.OnBeforeTexturesReleased -= ClearCameraTarget;
        RenderTextureManager.OnCanvasResolutionChanged -= AssignCameraTarget;
        RenderTextureManager.Release();
        if (itsExternalDisplayMaterialInstance != null)
        {
            CoreUtils.Destroy(itsExternalDisplayMaterialInstance);
            itsExternalDisplayMaterialInstance = null;
        }
    }

    void HandleEventClientRectChanged()
    {
    }

    /// <summary>
    /// Returns the scene-graph camera of the main viewport, or null when there is no viewport;
    /// GetMainViewport may mark the first viewport as main along the way.
    /// </summary>
    public TTSceneGraphCamera GetViewportCamera()
    {
        TTSceneGraphViewport theViewport = itsViewportManager.GetMainViewport();
        if (theViewport == null)
        {
            return null;
        }
        return itsSceneGraph.GetSceneGraphCamera(theViewport.GetCameraID());
    }

    /// <summary>
    /// Every tick, each scene-graph camera is enabled and its viewport is updated.
    /// </summary>
    public void UpdateMethod()
    {
        //Resize the picture
        foreach (TTSceneGraphCamera theCamera in itsSceneGraph.GetSceneGraphCameras().Values)
        {
            theCamera.GetCamera().enabled = true;
            theCamera.UpdateViewport();
        }

    }
}
