using UnityEngine;
using UnityEngine.UI;

// TTCameraManager exists per-client instance.
// Stores and resizes camera windows and view positions.
//
// It holds the main camera and fullscreen camera, plus a selection camera for color detection.
//
// itsScreenArea stores the screen space coordinates (x, y, width, height).

public class TTCameraManager : KGFObject, IInitializable, ICameraManager
{
    /// <summary>
    /// Unity renders lower depth first, so this order draws clear, scene, layer cards, fullscreen,
    /// GUI, then compose on top.
    /// </summary>
    public static float itsCameraDepthClear       = -20f;      // Bottom: black clear (no rich render fill)
    public static float itsCameraDepthGraphics     = 0f;   // Base: main scene content rendering
    public static float itsCameraDepthLayercards   = 5f;    // Above scene content
    public static float itsCameraDepthFullscreen   = 10f;   // Above card overlays
    /// <summary>
    /// Above fullscreen so the sidebar stays clickable while fullscreen is shown.
    /// </summary>
    public static float itsCameraDepthGUI          = 15f;   // Above fullscreen so sidebar remains clickable
    public static float itsCameraDepthCompose      = 20f;   // Above GUI
    public static float itsCameraDepthScreenshot;
    public static float itsCameraDepthExternalDisplay;

    private ISceneGraphColorManager itsColorManager;

    TTData itsData;

    IDisplayManager itsDisplayManager;
    
    // The Client screen area on the device
    private Rect itsScreenArea;
    
    // The camera for SelectionBoxCamera
    private Camera itsCameraSelection;
    private Transform itsCameraSelectionTransform;
    private RenderTexture itsCameraSelectionRenderTexture;
    private RenderTexture itsCameraSelectionDummyTarget;
    /// <summary>
    /// Side length in pixels of the square colour-sampling texture; 32 gives 32x32 = 1024 samples
    /// per read.
    /// </summary>
    public int itsSelectionCameraResolution = 32;
    private Texture2D itsCameraSelectionTexture;
    
    // Game Camera
    public Transform itsCameraGraphicsTransform;
    public TTCameraGraphics itsCameraGraphics;
    
    // Camera that is enabled while fullscreen is active
    [SerializeField]
    private Camera itsCameraFullscreen;
    
    // Camera for detecting pen location
    public GameObject itsSelectionBoxCameraPrefab;
    
    // Raw image that shows the selection camera output
    public RawImage itsRawImage;
    
    protected override void KGFAwake()
    {
        base.KGFAwake();
    }

    public TTCameraGraphics GetCameraGraphics()
    {
        return itsCameraGraphics;
    }

    public void Initialize()
    {
        // Registered before resolving others so services resolved later can find this manager.
        Locator.Register<ICameraManager>(this);

        itsColorManager = Locator.Resolve<ISceneGraphColorManager>();
        itsDisplayManager = Locator.Resolve<IDisplayManager>();
        // Initialize must run after TTData exists, since the subscriptions below dereference it.
        itsData = KGFAccessor.GetObject<TTData>();
        
        // Listens for whenever the client screen rect is changed
        itsData.EventClientRectChanged  += HandleEventClientRectChanged;
        
        // Listens for events in which the screen rect needs to be recalculated        
        itsData.EventFullScreenStart    += HandleEventFullScreenStart;
        itsData.EventFullScreenEnd      += HandleEventFullScreenEnd;

        // Listens for when the eraser is activated/deactivated
        itsData.EventEraserStart        += HandleEventEraserStart;
        itsData.EventEraserEnd          += HandleEventEraserEnd;
    }

    void Start()
    {
        if(itsCameraGraphics != null)
        {
            itsCameraGraphics.Init();
            itsCameraGraphics.SetDepth(itsCameraDepthGraphics);
        }

        // Force the graphics camera into a no-skybox background draw pass.
        if (itsCameraGraphics != null)
        {
            Camera gameCam = itsCameraGraphics.GetCamera();
            if (gameCam != null)
            {
                gameCam.clearFlags = CameraClearFlags.SolidColor;
            }
            itsCameraGraphicsTransform = itsCameraGraphics.transform;
        }

        // Needs itsCameraGraphicsTransform, which is set just above, so this call must stay after
        // that block.
        CameraSelectionCreate();

        // Full-screen quad / overlay: never allowMSAA=true.
        StripUrpIntermediateTriggers(itsCameraFullscreen, false);

        if (itsCameraGraphics != null)
        {
            StripUrpIntermediateTriggers(
                itsCameraGraphics.GetCamera(), !Velreno.LWRPRendering.RenderTextureManager.IsLegacyAppleGPU);
        }
    }

    /// <summary>
    /// Turns off the URP per-camera features that force an intermediate colour or depth texture; a
    /// missing URP data component is added first.
    /// </summary>
    private static void StripUrpIntermediateTriggers(Camera theCamera, bool allowMSAA)
    {
        if (theCamera == null)
        {
            return;
        }

        UnityEngine.Rendering.Universal.UniversalAdditionalCameraData uac =
            theCamera.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
        if (uac == null)
        {
            uac = theCamera.gameObject.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
        }

        uac.renderPostProcessing = false;
        uac.antialiasing         = UnityEngine.Rendering.Universal.AntialiasingMode.None;
        uac.renderShadows        = false;
        uac.requiresColorOption  = UnityEngine.Rendering.Universal.CameraOverrideOption.Off;
        uac.requiresDepthOption  = UnityEngine.Rendering.Universal.CameraOverrideOption.Off;
        theCamera.allowMSAA = allowMSAA;
        theCamera.allowHDR       = false;
    }

    // Called when the camera manager is destroyed
    void OnDestroy()
    {
        // Release and destroy the selection camera render texture
        if (itsCameraSelectionRenderTexture != null)
        {
            itsCameraSelectionRenderTexture.Release();
            Object.Destroy(itsCameraSelectionRenderTexture);
            itsCameraSelectionRenderTexture = null;
        }

        if (itsCameraSelectionDummyTarget != null)
        {
            itsCameraSelectionDummyTarget.Release();
            Object.Destroy(itsCameraSelectionDummyTarget);
            itsCameraSelectionDummyTarget = null;
        }

        // Destroy the selection camera texture
        if (itsCameraSelectionTexture != null)
        {
            Object.Destroy(itsCameraSelectionTexture);
            itsCameraSelectionTexture = null;
        }
        
        // Unsubscribe from events
        if (itsData != null)
        {
            itsData.EventClientRectChanged -= HandleEventClientRectChanged;
            itsData.EventFullScreenStart -= HandleEventFullScreenStart;
            itsData.EventFullScreenEnd -= HandleEventFullScreenEnd;
            itsData.EventEraserStart -= HandleEventEraserStart;
            itsData.EventEraserEnd -= HandleEventEraserEnd;
        }
    }
    
    private RenderTexture CreateMainDisplayRenderTexture(string name, int antiAliasing)
    {
        // Sized to the screen at creation time; a later resolution change does not resize it.
        RenderTexture theRenderTexture = new RenderTexture ( Screen.width, Screen.height, 24 );
        
        theRenderTexture.format = RenderTextureFormat.ARGB32;
        
        theRenderTexture.name = name;
        theRenderTexture.antiAliasing = antiAliasing;
        theRenderTexture.anisoLevel = 1;
        theRenderTexture.filterMode = FilterMode.Point;
        theRenderTexture.autoGenerateMips = false;
        theRenderTexture.useMipMap = false;
        
        // Exposes the texture to all shaders under the name prefixed with an underscore, e.g.
        // "Main" becomes "_Main".
        Shader.SetGlobalTexture("_" + name, theRenderTexture);
        return theRenderTexture;
    }
    
    public void SetScreenArea(Rect theRect)
    {
        itsScreenArea = theRect;
        
        // Set the camera  
        if (itsCameraGraphics != null)
        {
        	// pixelRect takes pixel coordinates, so theRect must be in screen pixels, not 0–1
        	// viewport units.
        	itsCameraGraphics.GetComponent<Camera>().pixelRect = itsScreenArea;
        }     
    }
    
    public float GetOrthographicSize()
    {
        return itsCameraGraphics.GetOrthographicSize();
    }

    public Vector3 ScreenToWorldPoint(Vector3 theVector3)
    {
        return itsCameraGraphics.ScreenPointToWorld(theVector3);
    }
    
    public void SetBackgroundColor(Color theColor)
    {
        // Reset the camera colors
        if (itsCameraGraphics != null)
        {
            Camera gameCam = itsCameraGraphics.GetCamera();
            if (gameCam != null)
            {
                gameCam.backgroundColor = theColor;
            }
        }
    }

    public void CameraSelectionCreate()
    {
        // Create a separate selection camera to capture very small parts
        // of the image, purely for the purpose of color detection.
        itsCameraSelectionRenderTexture = new RenderTexture(itsSelectionCameraResolution, itsSelectionCameraResolution, 24);
        
        itsCameraSelectionRenderTexture.format = RenderTextureFormat.ARGB32;
        
        // The camera renders here by default; real sampling output goes to the selection render
        // texture through the render feature request.
        itsCameraSelectionDummyTarget = new RenderTexture(4, 4, 24);
        itsCameraSelectionTexture = new Texture2D(itsSelectionCameraResolution, itsSelectionCameraResolution, TextureFormat.ARGB32, false);
        
        // Create the selection camera tool
        GameObject theGameObject = Instantiate(itsSelectionBoxCameraPrefab, new Vector3(0f, 0f, itsCameraGraphicsTransform.position.z), Quaternion.identity, transform);
        itsCameraSelection = theGameObject.GetComponent<Camera>();
        
        if (itsCameraSelection != null)
        {
            // Disabled so it renders only when CameraSelectionRender calls Render explicitly.
            itsCameraSelection.enabled = false;
            // Assign the texture
            itsCameraSelection.targetTexture = itsCameraSelectionDummyTarget;
            
            itsCameraSelection.aspect = 1;
            itsCameraSelection.rect = new Rect(0, 0, 1, 1);

            // Match the clip planes of the graphics camera
            if (itsCameraGraphics != null)
            {
                Camera gameCam = itsCameraGraphics.GetCamera();
                if (gameCam != null)
                {
                    itsCameraSelection.nearClipPlane = gameCam.nearClipPlane;
                    itsCameraSelection.farClipPlane = gameCam.farClipPlane;
                }
            }

            itsCameraSelectionTransform = itsCameraSelection.transform;
        }
    }

    public Vector3 GetCameraSelectionPosition()
    {
        return itsCameraSelectionTransform.position;
    }

    public void SetCameraSelectionPosition(Vector3 thePosition)
    {
        // Keep Z consistent with the graphics camera
        thePosition.z = itsCameraGraphicsTransform.position.z;
        itsCameraSelectionTransform.position = thePosition;
    }

    public void CameraSelectionMove(Vector3 thePosition, float theWidth, float theHeight)
    {
        // Expand the camera's width and height by a multiplier
        // 1.05 = 5% expansion
        float theCameraWidth = theWidth * 1.05f;
        float theCameraHeight = theHeight * 1.05f;

        // CameraWidth / CameraHeight = CameraAspect
        float theCameraAspect = theCameraWidth / theCameraHeight;
        Vector3 targetPosition = thePosition;
        targetPosition.z = itsCameraGraphicsTransform.position.z;
		itsCameraSelectionTransform.position = targetPosition;
        // Orthographic size is half the visible height, e.g. a height of 21 gives 10.5.
        itsCameraSelection.orthographicSize = theCameraHeight / 2;
        itsCameraSelection.aspect = theCameraAspect;
    }

    public void CameraSelectionRender(TTSceneGraphLayer theLayer)
    {
        if (theLayer == null || itsCameraSelection == null || itsCameraSelectionRenderTexture == null)
        {
            return;
        }

        // Update clip planes on every render to match
        // the main graphics camera.
        if (itsCameraGraphics != null)
        {
            Camera gameCam = itsCameraGraphics.GetCamera();
            if (gameCam != null)
            {
                itsCameraSelection.nearClipPlane = gameCam.nearClipPlane;
                itsCameraSelection.farClipPlane = gameCam.farClipPlane;
            }
        }

        // The request is cleared in finally so a failed render never leaves a stale request for
        // the next camera render.
        Velreno.LWRPRendering.SelectionEraserRenderFeature.SetRequest(itsCameraSelection, theLayer, itsCameraSelectionRenderTexture);
        try
        {
            itsCameraSelection.Render();
        }
        finally
        {
            Velreno.LWRPRendering.SelectionEraserRenderFeature.ClearRequest();
        }
        // Shows the sampled output in the UI image; itsRawImage must be assigned.
        itsRawImage.texture = itsCameraSelectionRenderTexture;
    }

    /// <summary>
    /// Adds everything that changes the selection camera's view to the cache key, so a change in
    /// any of them gives a new key.
    /// </summary>
    public void AddCameraSelectionToKey(ref SelectionHitTestCache.KeyBuilder theKey)
    {
        theKey.Add(itsCameraSelectionTransform.position);
        theKey.Add(itsCameraSelectionTransform.rotation);
        theKey.Add(itsCameraSelection.orthographicSize);
        theKey.Add(itsCameraSelection.aspect);
        Camera gameCam = itsCameraGraphics != null ? itsCameraGraphics.GetCamera() : null;
        // Uses the graphics camera's clip planes when present, since the selection camera copies
        // them on each render.
        theKey.Add(gameCam != null ? gameCam.nearClipPlane : itsCameraSelection.nearClipPlane);
        theKey.Add(gameCam != null ? gameCam.farClipPlane : itsCameraSelection.farClipPlane);
    }

    public Texture2D GetCameraSelectionTexture()
    {
        // ReadPixels copies from the active render texture, so it is set first and cleared
        // afterwards.
        RenderTexture.active = itsCameraSelectionRenderTexture;
        
        Rect rect = new Rect(0, 0, itsCameraSelectionTexture.width, itsCameraSelectionTexture.height);
        // Reads the whole 32x32 area into the CPU texture; Apply is not called, so the GPU copy is
        // not updated.
        itsCameraSelectionTexture.ReadPixels(rect, 0, 0);
        RenderTexture.active = null;
                    
        return itsCameraSelectionTexture;
    }

    // Called whenever the client windows size is changed
    void HandleEventClientRectChanged()
    {
        RecalculateCameraRectangles();
    }
    
    // Calculates a camera clip rectangle into a screen location
    void RecalculateCameraRectangles()
    {
        SetScreenArea(itsData.GetClientRect());
    }

    // Called when fullscreen begins
    public void HandleEventFullScreenStart(bool theShowFullscreenButton)
    {
        itsCameraFullscreen.enabled = true;
    }

    // Called when fullscreen ends
    public void HandleEventFullScreenEnd()
    {
        itsCameraFullscreen.enabled = false;
    }
    
    void HandleEventEraserStart()
    {
        // Adds a 0.1 channel offset to the active background color
        // instead of overriding it.
        Color activeBackground = itsColorManager.GetBackgroundColor();
        Color boost = new Color(0.1f, 0.1f, 0.1f, 1f);
        // Adding the boost can push channels past 1; alpha also becomes the original plus 1.
        Color eraserBg = activeBackground + boost;
        itsCameraGraphics.GetCamera().backgroundColor = eraserBg;
    }

    void HandleEventEraserEnd()
    {
        // Restore the normal background color (without the boost)
        itsCameraGraphics.GetCamera().backgroundColor = itsColorManager.GetBackgroundColor();
    }
}
