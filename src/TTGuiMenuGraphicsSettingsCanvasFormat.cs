/*
 * Canvas resolution picker. Each preset button writes a width and aspect ratio to TTGlobals, the
 * Custom button opens an input panel for any size, and Auto switches to automatic mode. The 1920
 * and 3840 presets and Custom depend on the PurchasedPro setting. The handlers never set toggles
 * themselves: HandleEventSettingsChanged works out which single button is lit from the stored
 * width and aspect whenever a canvas setting changes. OnEnable forces that same refresh and also
 * updates the Pro icons and the Auto label.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

public class TTGuiMenuGraphicsSettingsCanvasFormat : TTGuiControl
{
    private TTGuiMenuManager itsMenuManager;
    private TTIAPManager itsIAPManager;
    private TTGuiMessageSystem itsMessageSystem;
    private TTDisplayManager itsDisplayManager;

    public TTGuiPanelInputResolution itsPanelInputResolution;

    public TTGuiButton itsButtonBack;
    public TTGuiButton itsButton1024;
    public TTGuiButton itsButton1280;
    public TTGuiButton itsButton1920;
    public TTGuiButton itsButton3840;
    public TTGuiButton itsButtonCustom;
    public TTGuiButton itsButtonAuto;

    /// <summary>
    /// Text on the Custom button that shows the stored custom size.
    /// </summary>
    [SerializeField] private TMP_Text _customButtonLabel;

    /// <summary>
    /// Pro badges, shown only while Pro is not purchased.
    /// </summary>
    public GameObject[] itsIconsPro;

    public override void StartInternal()
    {
        base.StartInternal();

        itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
        itsIAPManager = KGFAccessor.GetObject<TTIAPManager>();
        itsMessageSystem = KGFAccessor.GetObject<TTGuiMessageSystem>();
        itsDisplayManager = KGFAccessor.GetObject<TTDisplayManager>();

        itsButtonBack.EventReleased += HandleButtonBackReleased;
        itsButton1024.EventReleased += HandleButton1024Released;
        itsButton1280.EventReleased += HandleButtonButton1280Released;
        itsButton1920.EventReleased += HandleButton1920Released;
        itsButton3840.EventReleased += HandleButton3840Released;
        itsButtonCustom.EventReleased += HandleButtonCustomReleased;
        itsButtonAuto.EventReleased += HandleButtonAutoReleased;

        // The input panel reports a finished entry as a single string, which
        // HandleEventFinishedInput parses.
        itsPanelInputResolution.EventFinishedInput += HandleEventFinishedInput;
    }

    private void HandleButtonAutoReleased(TTGuiButton theButton, PointerEventData theData)
    {
        // Auto is a flag of its own, and the toggle logic checks it before any stored width.
        TTGlobals.SetSettingCanvasResolutionAuto(true);
        TTGlobals.SetCanvasDefaultFormat(CanvasFormat.Auto);
    }

    private void HandleEventFinishedInput(string theString)
    {
        // Expects "width;height". For example, "2560;1080" gives width 2560 and height 1080.
        // int.Parse throws on non-numeric parts, and a string with no ';' throws when dims[1] is
        // read.
        string[] dims = theString.Split(';');
        int width = int.Parse(dims[0]);
        int height = int.Parse(dims[1]);
        // The cast comes before the division so the ratio keeps its fraction: 2560/1080 ≈ 2.370
        // instead of the integer 2.
        float aspectRatio = (float)width / height;

        // The custom size is stored on its own so the Custom label can show it, and then the
        // active canvas is set from width and aspect, the same way the presets store it.
        TTGlobals.SetCanvasResolutionCustomWidth(width);
        TTGlobals.SetCanvasResolutionCustomHeight(height);

        TTGlobals.SetSettingCanvas(width, aspectRatio);
    }

    private void HandleButtonBackReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsMenuManager.OpenMenuGraphicsSettings(true);
    }

    private void HandleButton1024Released(TTGuiButton theButton, PointerEventData theData)
    {
        // Presets store a width and an aspect, not a height. Here 1024 at 4:3 turns back into
        // height 768 when the toggles are worked out.
        TTGlobals.SetSettingCanvas(1024, 4f / 3);
        TTGlobals.SetCanvasDefaultFormat(CanvasFormat._1024);
    }

    private void HandleButtonButton1280Released(TTGuiButton theButton, PointerEventData theData)
    {
        TTGlobals.SetSettingCanvas(1280, 16f / 9);
        TTGlobals.SetCanvasDefaultFormat(CanvasFormat._1280);
    }

    private void HandleButton1920Released(TTGuiButton theButton, PointerEventData theData)
    {
        if (TTGlobals.GetSetting(TTSetting.PurchasedPro, false))
        {
            TTGlobals.SetSettingCanvas(1920, 16f / 9);
            TTGlobals.SetCanvasDefaultFormat(CanvasFormat._1920);
        }
        else
        {
            // Without Pro, the press turns auto mode off, closes every menu and shows the Pro
            // message, and the resolution does not change.
            TTGlobals.SetSettingCanvasResolutionAuto(false);
            itsMenuManager.CloseAll();
            itsMessageSystem.ShowVelrenoProMessage("MSG_VelrenoProFeature");
        }
    }

    private void HandleButton3840Released(TTGuiButton theButton, PointerEventData theData)
    {
        if (TTGlobals.GetSetting(TTSetting.PurchasedPro, false))
        {
            TTGlobals.SetSettingCanvas(3840, 16f / 9);
            TTGlobals.SetCanvasDefaultFormat(CanvasFormat._3840);
        }
        else
        {
            TTGlobals.SetSettingCanvasResolutionAuto(false);
            itsMenuManager.CloseAll();
            itsMessageSystem.ShowVelrenoProMessage("MSG_VelrenoProFeature");
        }
    }

    private void HandleButtonCustomReleased(TTGuiButton theButton, PointerEventData theData)
    {
        // Re-syncs the toggles to the stored resolution first, so the lit button matches the
        // setting rather than the press. The stored values only change if the panel later reports
        // an entry.
        HandleEventSettingsChanged(null, TTSetting.CanvasResolution);

        if (TTGlobals.GetSetting(TTSetting.PurchasedPro, false))
        {
            itsPanelInputResolution.Open();
        }
        else
        {
            itsMessageSystem.ShowVelrenoProMessage("MSG_VelrenoProFeature");
        }
    }

    private void DisableAllButtons()
    {
        itsButton1024.SetToggled(false);
        itsButton1280.SetToggled(false);
        itsButton1920.SetToggled(false);
        itsButton3840.SetToggled(false);
        itsButtonCustom.SetToggled(false);
        itsButtonAuto.SetToggled(false);
    }

    protected override void HandleEventSettingsChanged(object theSender, TTSetting theSetting)
    {
        base.HandleEventSettingsChanged(theSender, theSetting);

        if (theSetting == TTSetting.CanvasResolution || theSetting == TTSetting.CanvasResolutionAuto)
        {
            // All six are cleared first so exactly one ends up lit.
            DisableAllButtons();

            if (TTGlobals.GetSettingCanvasResolutionAuto())
            {
                itsButtonAuto.SetToggled(true);
            }
            else
            {
                int width = TTGlobals.GetSettingCanvasResolution();
                float aspect = TTGlobals.GetSettingCanvasAspect();
                // Height is rebuilt as width / aspect and rounded, e.g. 1280 / (16/9) = 720.0 →
                // 720. Rounding keeps float error in the stored aspect from breaking the preset
                // match.
                int height = Mathf.RoundToInt(width / aspect);

                if (width == 1024 && height == 768)
                {
                    itsButton1024.SetToggled(true);
                }
                else if (width == 1280 && height == 720)
                {
                    itsButton1280.SetToggled(true);
                }
                else if (width == 1920 && height == 1080)
                {
                    itsButton1920.SetToggled(true);
                }
                else if (width == 3840 && height == 2160)
                {
                    itsButton3840.SetToggled(true);
                }
                else
                {
                    // Any other size lights Custom. A custom entry that equals a preset, such as
                    // "1920;1080", lights that preset's button instead.
                    itsButtonCustom.SetToggled(true);
                }
            }
        }

        // Runs for either custom dimension and reads both fresh, so one call refreshes the whole
        // label.
        if (theSetting == TTSetting.CanvasResolutionCustomWidth || theSetting == TTSetting.CanvasResolutionCustomHeight)
        {
            int width = TTGlobals.GetCanvasResolutionCustomWidth();
            int height = TTGlobals.GetCanvasResolutionCustomHeight();
            // For example, 2560 and 1080 give " (2560x1080)".
            _customButtonLabel.text = " (" + width.ToString() + "x" + height.ToString() + ")";
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // Update canvas stuff
        HandleEventSettingsChanged(null, TTSetting.CanvasResolution);
        HandleEventSettingsChanged(null, TTSetting.CanvasResolutionCustomWidth);

        UpdateProIcons();
        UpdateAutoButtonText();
    }

    void UpdateProIcons()
    {
        bool isPurchasedPro = TTGlobals.GetSetting(TTSetting.PurchasedPro, false);
        foreach (GameObject icon in itsIconsPro)
        {
            // Each badge is hidden once Pro is purchased.
            icon.SetActive(!isPurchasedPro);
        }
    }

    void UpdateAutoButtonText()
    {
        // Unity's object bool test is false for a null or destroyed object. The manager is fetched
        // here in case StartInternal has not cached it yet.
        if (!itsDisplayManager)
        {
            itsDisplayManager = KGFAccessor.GetObject<TTDisplayManager>();
        }

        Vector2 autoResolution = itsDisplayManager.GetCanvasResolutionForAutoMode();
        // The auto resolution is rounded for display, e.g. 1919.6 → 1920.
        int w = Mathf.RoundToInt(autoResolution.x);
        int h = Mathf.RoundToInt(autoResolution.y);

        string autoLabel = LocalizationManager.GetLocalizedString("M_Automatic");
        // Produces the localized "Automatic" text followed by the size, e.g. "… (1920x1080)".
        itsButtonAuto.SetText(string.Format("{0} ({1}x{2})", autoLabel, w, h));
    }
}
