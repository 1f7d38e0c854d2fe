/*
 * Language menu. Sixteen buttons each store a SystemLanguage in TTGlobals, and the settings-change
 * override turns the stored language into one lit button and one Unity Localization locale. Only
 * English, German, Portuguese, Spanish and Traditional Chinese have a locale of their own.
 * SetLocale applies the locale and reports the locale actually selected back to TTGlobals.
 * OnEnable replays the language change so the panel and the locale match the stored setting
 * whenever the menu is shown.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization;

public class TTGuiMenuLanguage : TTGuiControl
{
    /// <summary>
    /// Holds the menu manager, used only to go back to the user-interface menu.
    /// </summary>
    private TTGuiMenuManager itsPanelTop;

    public TTGuiButton itsButtonBack;

    public TTGuiButton itsButtonEN;
    public TTGuiButton itsButtonFR;
    public TTGuiButton itsButtonDE;
    public TTGuiButton itsButtonIT;
    public TTGuiButton itsButtonES;
    public TTGuiButton itsButtonPT;
    public TTGuiButton itsButtonZH;
    public TTGuiButton itsButtonAR;
    public TTGuiButton itsButtonDA;
    public TTGuiButton itsButtonNL;
    public TTGuiButton itsButtonFI;
    public TTGuiButton itsButtonJA;
    public TTGuiButton itsButtonKO;
    public TTGuiButton itsButtonRU;
    public TTGuiButton itsButtonTR;
    public TTGuiButton itsButtonUK;

    public GameObject[] itsIconsPro;

    public override void StartInternal()
    {
        base.StartInternal();

        itsPanelTop = KGFAccessor.GetObject<TTGuiMenuManager>();

        itsButtonBack.EventReleased += HandleButtonBackReleased;
        itsButtonEN.EventReleased += HandleButtonENReleased;
        itsButtonFR.EventReleased += HandleButtonFrReleased;
        itsButtonDE.EventReleased += HandleButtonDEReleased;
        itsButtonIT.EventReleased += HandleButtonItReleased;
        itsButtonES.EventReleased += HandleButtonEsReleased;
        itsButtonPT.EventReleased += HandleButtonPtReleased;
        itsButtonZH.EventReleased += HandleButtonZHReleased;
        itsButtonAR.EventReleased += HandleButtonArReleased;
        itsButtonDA.EventReleased += HandleButtonDaReleased;
        itsButtonNL.EventReleased += HandleButtonNlReleased;
        itsButtonFI.EventReleased += HandleButtonFiReleased;
        itsButtonJA.EventReleased += HandleButtonJaReleased;
        itsButtonKO.EventReleased += HandleButtonKoReleased;
        itsButtonRU.EventReleased += HandleButtonRuReleased;
        itsButtonTR.EventReleased += HandleButtonTrReleased;
        itsButtonUK.EventReleased += HandleButtonUkReleased;
    }

    private void HandleButtonBackReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsPanelTop.OpenMenuUserInterface(true);
    }

    private void HandleButtonENReleased(TTGuiButton theButton, PointerEventData theData)
    {
        // Only stores the language. HandleEventSettingsChange sets the lit button and the locale
        // by reading the stored value back.
        TTGlobals.SetLanguage(SystemLanguage.English);
    }

    private void HandleButtonFrReleased(TTGuiButton theButton, PointerEventData theData)
    {
        TTGlobals.SetLanguage(SystemLanguage.French);
    }

    private void HandleButtonDEReleased(TTGuiButton theButton, PointerEventData theData)
    {
        TTGlobals.SetLanguage(SystemLanguage.German);
    }

    private void HandleButtonItReleased(TTGuiButton theButton, PointerEventData theData)
    {
        TTGlobals.SetLanguage(SystemLanguage.Italian);
    }

    private void HandleButtonEsReleased(TTGuiButton theButton, PointerEventData theData)
    {
        TTGlobals.SetLanguage(SystemLanguage.Spanish);
    }

    private void HandleButtonPtReleased(TTGuiButton theButton, PointerEventData theData)
    {
        TTGlobals.SetLanguage(SystemLanguage.Portuguese);
    }

    private void HandleButtonZHReleased(TTGuiButton theButton, PointerEventData theData)
    {
        TTGlobals.SetLanguage(SystemLanguage.ChineseTraditional);
    }

    private void HandleButtonArReleased(TTGuiButton theButton, PointerEventData theData)
    {
        TTGlobals.SetLanguage(SystemLanguage.Arabic);
    }

    private void HandleButtonDaReleased(TTGuiButton theButton, PointerEventData theData)
    {
        TTGlobals.SetLanguage(SystemLanguage.Danish);
    }

    private void HandleButtonNlReleased(TTGuiButton theButton, PointerEventData theData)
    {
        TTGlobals.SetLanguage(SystemLanguage.Dutch);
    }

    private void HandleButtonFiReleased(TTGuiButton theButton, PointerEventData theData)
    {
        TTGlobals.SetLanguage(SystemLanguage.Finnish);
    }

    private void HandleButtonJaReleased(TTGuiButton theButton, PointerEventData theData)
    {
        TTGlobals.SetLanguage(SystemLanguage.Japanese);
    }

    private void HandleButtonKoReleased(TTGuiButton theButton, PointerEventData theData)
    {
        TTGlobals.SetLanguage(SystemLanguage.Korean);
    }

    private void HandleButtonRuReleased(TTGuiButton theButton, PointerEventData theData)
    {
        TTGlobals.SetLanguage(SystemLanguage.Russian);
    }

    private void HandleButtonTrReleased(TTGuiButton theButton, PointerEventData theData)
    {
        TTGlobals.SetLanguage(SystemLanguage.Turkish);
    }

    private void HandleButtonUkReleased(TTGuiButton theButton, PointerEventData theData)
    {
        TTGlobals.SetLanguage(SystemLanguage.Ukrainian);
    }

    protected override void HandleEventSettingsChange(object theSender, TTSetting theSetting)
    {
        base.HandleEventSettingsChange(theSender, theSetting);

        if (theSetting == TTSetting.Language)
        {
            // All sixteen are cleared so only the matched button is lit afterwards.
            itsButtonEN.SetToggled(false);
            itsButtonFR.SetToggled(false);
            itsButtonDE.SetToggled(false);
            itsButtonIT.SetToggled(false);
            itsButtonES.SetToggled(false);
            itsButtonPT.SetToggled(false);
            itsButtonZH.SetToggled(false);
            itsButtonAR.SetToggled(false);
            itsButtonDA.SetToggled(false);
            itsButtonNL.SetToggled(false);
            itsButtonFI.SetToggled(false);
            itsButtonJA.SetToggled(false);
            itsButtonKO.SetToggled(false);
            itsButtonRU.SetToggled(false);
            itsButtonTR.SetToggled(false);
            itsButtonUK.SetToggled(false);

            // Read back from storage rather than taken from the pressed button, so OnEnable and
            // button presses share this path.
            SystemLanguage language = TTGlobals.GetSettingLanguage();

            // Choosing French, for example, stores French but reaches the final branch: the EN
            // button is lit, not FR, and "en" is selected.
            if (language == SystemLanguage.English)
            {
                itsButtonEN.SetToggled(true);
                SetLocale("en");
            }
            else if (language == SystemLanguage.German)
            {
                itsButtonDE.SetToggled(true);
                SetLocale("de");
            }
            else if (language == SystemLanguage.Portuguese)
            {
                itsButtonPT.SetToggled(true);
                SetLocale("pt");
            }
            else if (language == SystemLanguage.Spanish)
            {
                itsButtonES.SetToggled(true);
                SetLocale("es");
            }
            else if (language == SystemLanguage.ChineseTraditional)
            {
                itsButtonZH.SetToggled(true);
                // Traditional Chinese uses the region code "zh-TW".
                SetLocale("zh-TW");
            }
            else
            {
                //default to english for any other language
                itsButtonEN.SetToggled(true);
                SetLocale("en");
            }
        }
    }

    private void SetLocale(string localeCode)
    {
        // Looks the code up among the project's available locales; the result is null if no locale
        // matches.
        Locale locale = LocalizationSettings.AvailableLocales.GetLocale(new LocaleIdentifier(localeCode));
        if (locale == null)
        {
            //default to english if the locale is not available
            locale = LocalizationSettings.AvailableLocales.GetLocale(new LocaleIdentifier("en"));
        }
        // Sets the global selection that Unity Localization resolves strings against.
        LocalizationSettings.SelectedLocale = locale;
        // Passes the locale actually chosen, which after the fallback may be English rather than
        // the requested code.
        TTGlobals.OnLocaleChanged(LocalizationSettings.SelectedLocale);
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // Runs the Language branch with no sender, rebuilding toggles and locale from the stored
        // setting each time the menu opens.
        HandleEventSettingsChange(null, TTSetting.Language);
    }
}
