/*
 * Shows a set of mutually exclusive codec buttons for video capture, saves the chosen codec name
 * through TTGlobals and, for H264 and HEVC only, also passes that name to the AVPro recorder.
 * StartInternal subscribes the release handlers and shows the buttons. Start then schedules
 * LoadSettings after 0.1 seconds, which maps older saved names to current ones and toggles the
 * matching button. OnEnable schedules the same reload again, but only after the first load has
 * finished. The Hap and Animation buttons are optional and are null-checked wherever they are
 * used.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TTGuiVideoCodecController : TTGuiControl
{
    /// <summary>
    /// Receives codec priority strings only for H264 and HEVC, both when a button is clicked and
    /// when settings are loaded.
    /// </summary>
    [SerializeField] private TTVideoRecorderAVPro itsAvProManager;
    private TTGuiMenuManager itsMenuManager;
    private TTData itsData;

    [Header("Button References")]
    public TTGuiButton itsButtonHeader;

    [Header("iOS | macOS | Windows")]
    public TTGuiButton itsButton_H264;
    public TTGuiButton itsButton_HEVC;
    [Header("macOS | Windows (bundled ffmpeg)")]
    public TTGuiButton itsButton_Hap;
    public TTGuiButton itsButton_Animation;

    [Header("macOS (AVPro HW) | Windows (bundled ffmpeg)")]
    [UnityEngine.Serialization.FormerlySerializedAs("itsButtonMacOS_ProRes422")]
    public TTGuiButton itsButton_ProRes422;
    [UnityEngine.Serialization.FormerlySerializedAs("itsButtonMacOS_ProRes4444")]
    public TTGuiButton itsButton_ProRes4444;

    /// <summary>
    /// Set at the end of the first LoadSettings run, and read by OnEnable so it does not schedule a
    /// reload before Start's own load has happened.
    /// </summary>
    private bool _initialized;

    public override void StartInternal()
    {
        base.StartInternal();
        TTGlobals.EventLanguageChanged += HandleLanguageChanged;
        itsData = KGFAccessor.GetObject<TTData>();
        itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
        itsButtonHeader.EventReleased += HandleButtonHeaderReleased;
        itsButton_H264.EventReleased += HandleH264Released;
        itsButton_HEVC.EventReleased += HandleHEVCReleased;
        // Unlike the Hap and Animation buttons, the ProRes buttons are not null-checked, so both
        // must be assigned in the scene.
        itsButton_ProRes422.gameObject.SetActive(true);
        itsButton_ProRes422.EventReleased += HandleProRes422Released;
        itsButton_ProRes4444.gameObject.SetActive(true);
        itsButton_ProRes4444.EventReleased += HandleProRes4444Released;
        if (itsButton_Hap != null)
        {
            itsButton_Hap.gameObject.SetActive(true);
            itsButton_Hap.SetInteractable(true);
            itsButton_Hap.EventReleased += HandleHapReleased;
        }

        if (itsButton_Animation != null)
        {
            itsButton_Animation.gameObject.SetActive(true);
            itsButton_Animation.SetInteractable(true);
            itsButton_Animation.EventReleased += HandleAnimationReleased;
        }
    }

    private void HandleLanguageChanged(SystemLanguage obj)
    {

    }

    private void Start()
    {
        //ensure the gui has been constructed before we attempt to load the settings!
        Invoke("LoadSettings", 0.1f);
    }


    private void HandleButtonHeaderReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsMenuManager.OpenMenuCaptureSettings(true);
    }

    /// <summary>
    /// Clears every other codec button so that the other codec buttons all show untoggled. It then
    /// tells the recorder which codec to use and saves the name.
    /// </summary>
    private void HandleH264Released(TTGuiButton theButton, PointerEventData theData)
    {
        itsButton_HEVC.SetToggled(false);
        itsButton_ProRes422.SetToggled(false);
        itsButton_ProRes4444.SetToggled(false);
        if (itsButton_Hap != null)
        {
            itsButton_Hap.SetToggled(false);
        }

        if (itsButton_Animation != null)
        {
            itsButton_Animation.SetToggled(false);
        }

        itsAvProManager.SetVideoCodecPriority("H264");
        TTGlobals.SetSettingVideoCodec("H264");
    }
    private void HandleHEVCReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsButton_H264.SetToggled(false);
        itsButton_ProRes422.SetToggled(false);
        itsButton_ProRes4444.SetToggled(false);
        if (itsButton_Hap != null)
        {
            itsButton_Hap.SetToggled(false);
        }

        if (itsButton_Animation != null)
        {
            itsButton_Animation.SetToggled(false);
        }

        itsAvProManager.SetVideoCodecPriority("HEVC");
        TTGlobals.SetSettingVideoCodec("HEVC");
    }

    /// <summary>
    /// The ProRes, Hap and Animation handlers only save the setting and make no call to the
    /// recorder.
    /// </summary>
    private void HandleProRes422Released(TTGuiButton theButton, PointerEventData theData)
    {
        itsButton_H264.SetToggled(false);
        itsButton_HEVC.SetToggled(false);
        itsButton_ProRes4444.SetToggled(false);
        if (itsButton_Hap != null)
        {
            itsButton_Hap.SetToggled(false);
        }

        if (itsButton_Animation != null)
        {
            itsButton_Animation.SetToggled(false);
        }

        TTGlobals.SetSettingVideoCodec("ProRes422");
    }

    private void HandleProRes4444Released(TTGuiButton theButton, PointerEventData theData)
    {
        itsButton_H264.SetToggled(false);
        itsButton_HEVC.SetToggled(false);
        itsButton_ProRes422.SetToggled(false);
        if (itsButton_Hap != null)
        {
            itsButton_Hap.SetToggled(false);
        }
        if (itsButton_Animation != null)
        {
            itsButton_Animation.SetToggled(false);
        }

        TTGlobals.SetSettingVideoCodec("ProRes4444");
    }

    private void HandleHapReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsButton_H264.SetToggled(false);
        itsButton_HEVC.SetToggled(false);
        itsButton_ProRes422.SetToggled(false);
        itsButton_ProRes4444.SetToggled(false);
        if (itsButton_Animation != null)
        {
            itsButton_Animation.SetToggled(false);
        }

        TTGlobals.SetSettingVideoCodec("Hap");
    }

    private void HandleAnimationReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsButton_H264.SetToggled(false);
        itsButton_HEVC.SetToggled(false);
        itsButton_ProRes422.SetToggled(false);
        itsButton_ProRes4444.SetToggled(false);
        if (itsButton_Hap != null)
        {
            itsButton_Hap.SetToggled(false);
        }

        TTGlobals.SetSettingVideoCodec("Animation");
    }

    private void HandleUncompressedReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsButton_H264.SetToggled(false);
        itsButton_HEVC.SetToggled(false);
        itsButton_ProRes422.SetToggled(false);
        itsButton_ProRes4444.SetToggled(false);
        if (itsButton_Hap != null)
        {
            itsButton_Hap.SetToggled(false);
        }

        itsAvProManager.SetVideoCodecPriority("AVI");
    }

    private void LoadSettings()
    {

        var theCodecName = TTGlobals.GetSettingVideoCodec();
        // Maps older saved names to current ones. For example, a saved "Lagarith" becomes
        // "ProRes4444" and toggles that button, while "MJPEG Compressor" becomes "H264".
        if (theCodecName == "Lagarith" || theCodecName == "Lagarith Lossless Codec") theCodecName = "ProRes4444";
        else if (theCodecName == "MJPEG Compressor") theCodecName = "H264";

        // A name that matches no branch toggles nothing, yet _initialized is still set below.
        if (theCodecName == "H264")
        {
            HandleLoadedButton(itsButton_H264);
            itsAvProManager.SetVideoCodecPriority("H264");
        }
        else if (theCodecName == "HEVC")
        {
            HandleLoadedButton(itsButton_HEVC);
            itsAvProManager.SetVideoCodecPriority("HEVC");
        }
        else if (theCodecName == "ProRes422")
        {
            HandleLoadedButton(itsButton_ProRes422);
        }
        else if (theCodecName == "ProRes4444")
        {
            HandleLoadedButton(itsButton_ProRes4444);
        }
        else if (theCodecName == "Hap")
        {
            // If "Hap" was saved but no Hap button is assigned, no button is toggled at all.
            if (itsButton_Hap != null) HandleLoadedButton(itsButton_Hap);
        }
        else if (theCodecName == "Animation")
        {
            if (itsButton_Animation != null) HandleLoadedButton(itsButton_Animation);
        }
        _initialized = true;
    }


    /// <summary>
    /// Only switches the given button on. The other buttons are not cleared here, so they keep
    /// whatever toggle state they already have.
    /// </summary>
    private void HandleLoadedButton(TTGuiButton button)
    {
        button.SetToggled(true);
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // After the first load, this re-applies the saved codec every time the control is enabled
        // again, using the same 0.1 second delay as Start.
        if (_initialized)
        {
            Invoke("LoadSettings", 0.1f);
        }
    }
}
