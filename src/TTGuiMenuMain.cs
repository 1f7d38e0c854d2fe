/*
 * Main menu hub. Most buttons open a sub-menu through the menu manager, but canvas format is
 * refused for network clients and capture settings is refused during a video recording. Recorder
 * start and end events turn the graphics settings button off and back on. The header button works
 * as the Pro/Basic switch once Pro is purchased and opens the buy menu otherwise. A
 * settings-change override swaps the version image when IsPro changes. StartInternal builds the
 * version string, and OnEnable writes it to the label.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Michsky.UI.ModernUIPack;
using TMPro;
using RenderHeads.Media.AVProMovieCapture;

public class TTGuiMenuMain : TTGuiControl
{
    private TTIAPManager itsIAPManager;
    private TTFileIO itsFileIO;
    private TTGuiMenuManager itsMenuManager;
    private TTData itsData;
    private TTVideoRecorderAVPro itsVideoRecorder;
    private TTGuiSpriteManager itsSpriteManager;

    public TTGuiButton itsButtonHeader;
    public TTGuiButton itsButtonCanvasFormat;
    public TTGuiButton itsButtonGraphicsSettings;
    public TTGuiButton itsButtonUserInterface;
    public TTGuiButton itsButtonDesktopSettings;
    public TTGuiButton itsButtonOutput;
    public TTGuiButton itsButtonAbout;
    public TTGuiButton itsButtonQuit;
    public TTGuiButton itsButtonVersion;

    public Sprite itsSpritePro;
    public Sprite itsSpriteBasic;
    public Image itsImageVersion;
    public Text itsLabelVersion;

    [Tooltip("When enabled, clicking the FPS counter opens the debug console. Set by VelrenoBuddy based on build mode.")]
    public bool itsEnableDebugMenu = false;

    /// <summary>
    /// Shown on the label until StartInternal has built the real version string.
    /// </summary>
    private string itsVersion = "0";

    public override void StartInternal()
    {
        base.StartInternal();

        itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
        itsIAPManager = KGFAccessor.GetObject<TTIAPManager>();
        itsFileIO = KGFAccessor.GetObject<TTFileIO>();
        itsVideoRecorder = KGFAccessor.GetObject<TTVideoRecorderAVPro>();
        itsSpriteManager = KGFAccessor.GetObject<TTGuiSpriteManager>();
        itsData = KGFAccessor.GetObject<TTData>();

        // Get version
        string version = "";
        // For example, version "2.1" and build "57" give "2.1 b57".
        version += itsFileIO.GetVersion();
        version += " b";
        version += itsFileIO.GetBuildNumber();

        itsVersion = version;

        itsButtonHeader.EventReleased += HandleButtonHeaderReleased;
        itsButtonCanvasFormat.EventReleased += HandleButtonCanvasFormatReleased;
        itsButtonGraphicsSettings.EventReleased += HandleButtonGraphicsSettingsReleased;
        itsButtonUserInterface.EventReleased += HandleButtonUserInterfaceReleased;
        itsButtonDesktopSettings.EventReleased += HandleButtonCaptureSettingsReleased;
        itsButtonOutput.EventReleased += HandleButtonOutputReleased;
        itsButtonAbout.EventReleased += HandleEventButtonAboutReleased;
        itsVideoRecorder.OnRecordingStart += HandleEventRecordingStart;
        itsVideoRecorder.OnRecordingEnd += HandleEventRecordingEnd;

        itsButtonQuit.gameObject.SetActive(true);
        itsButtonQuit.EventReleased += HandleButtonQuitReleased;
    }

    void HandleEventRecordingEnd()
    {
        // Turns both the interactable state and the component back on, undoing
        // HandleEventRecordingStart.
        itsButtonGraphicsSettings.SetInteractable(true);
        itsButtonGraphicsSettings.enabled = true;
    }

    void HandleEventRecordingStart()
    {
        // Both flags are turned off so graphics settings cannot be opened while a recording runs.
        itsButtonGraphicsSettings.SetInteractable(false);
        itsButtonGraphicsSettings.enabled = false;
    }

    private void HandleButtonQuitReleased(TTGuiButton theButton, PointerEventData theData)
    {
        // The confirmation dialog calls HandleQuitYes or HandleQuitNo as callbacks.
        itsMenuManager.OpenMenuYesNo(true, "M_AreYouSureQuit", HandleQuitYes, HandleQuitNo, true);
    }

    private void HandleQuitYes()
    {
        Application.Quit();
    }

    private void HandleQuitNo()
    {
        // Declining reopens the main menu through the delayed variant.
        itsMenuManager.OpenMenuMainDelayed();
    }

    private void HandleButtonCanvasFormatReleased(TTGuiButton theButton, PointerEventData theData)
    {
        // Only the client network type is refused; every other type opens the canvas menu.
        if (KGFAccessor.GetObject<TTNetwork>().GetNetworkType() != TTNetwork.eNetworkType.eClient)
        {
            itsMenuManager.OpenMenuGraphicsSettingsCanvasFormat(true);
        }
        else
        {
            TTGuiMessageSystem.AddMessageStatic("MSG_CannotChangeCanvasSizeClient", false, "", -1f);
        }
    }

    private void HandleButtonCaptureSettingsReleased(TTGuiButton arg1, PointerEventData arg2)
    {
        // Recording state is checked when the button is pressed, so the menu opens as soon as
        // recording has stopped.
        if (itsVideoRecorder.GetIsRecording())
        {
            TTGuiMessageSystem.AddMessageStatic("MSG_SettingsNotAvailableVideoRecording", false, "", 2f);
        }
        else
        {
            itsMenuManager.OpenMenuCaptureSettings(true);
        }
    }

    private void HandleButtonOutputReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsMenuManager.OpenMenuOutput(true);
    }

    private void HandleButtonGraphicsSettingsReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsMenuManager.OpenMenuGraphicsSettings(true);
    }

    private void HandleButtonUserInterfaceReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsMenuManager.OpenMenuUserInterface(true);
    }

    private void HandleEventButtonAboutReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsMenuManager.OpenMenuHelp(true);
    }

    private void HandleEventButtonCreditsReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsMenuManager.OpenMenuCredits(true);
    }

    private void HandleButtonHeaderReleased(TTGuiButton theButton, PointerEventData theData)
    {
        // Header button acts as Pro toggle (when already purchased)
        // If not purchased, open the buy menu
        if (itsIAPManager.IsPurchasedPro)
        {
            // The toggle state after the press becomes the IsPro setting, letting a purchased user
            // switch between Pro and Basic.
            bool isPro = itsButtonHeader.GetToggled();
            TTGlobals.SetSetting(TTSetting.IsPro, isPro);
        }
        else
        {
            itsMenuManager.OpenMenuBuy(true);
        }
    }

    protected override void HandleEventSettingsChanged(object theSender, TTSetting theSetting)
    {
        base.HandleEventSettingsChanged(theSender, theSetting);

        // Update Pro/Basic icon
        if (theSetting == TTSetting.IsPro)
        {
            // Reads GetIsPro, not the stored IsPro setting that OnEnable uses for the header
            // toggle.
            if (!TTGlobals.GetIsPro())
            {
                itsImageVersion.sprite = itsSpriteBasic;
            }
            else
            {
                itsImageVersion.sprite = itsSpritePro;
            }
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        itsLabelVersion.text = itsVersion;
        // The header toggle is restored from the stored IsPro value, off by default, each time the
        // menu is shown.
        itsButtonHeader.SetToggled(TTGlobals.GetSetting(TTSetting.IsPro, false));
    }
}
