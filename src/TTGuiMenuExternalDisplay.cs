using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Components;


public class TTGuiMenuExternalDisplay : TTGuiControl
{
    #region Member Variables

    private TTGuiMenuManager itsMenuManager;
    private TTDisplayManager itsDisplayManager;

    [Header("Navigation")]
    public TTGuiButton itsButtonHeader;

    [Header("Display Selection")]
    [Tooltip("ExternalDisplayMode = -1 (Off). Labelled 'Off' in the redesigned menu.")]
    public TTGuiButton itsButtonDisplayNone;
    public TTGuiButton itsButtonDisplay1;
    [Tooltip("Hidden on single-external-display platforms (iOS / Android).")]
    public TTGuiButton itsButtonDisplay2;
    [Tooltip("Hidden on single-external-display platforms (iOS / Android).")]
    public TTGuiButton itsButtonDisplay3;

    #endregion

    #region Public Methods

    public override void StartInternal()
    {
        base.StartInternal();

        itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
        itsDisplayManager = KGFAccessor.GetObject<TTDisplayManager>();

        // Subscribe to navigation button events
        itsButtonHeader.EventReleased += HandleButtonHeaderReleased;

        // Subscribe to display selection button events
        itsButtonDisplayNone.EventReleased += HandleButtonDisplayNoneReleased;
        itsButtonDisplay1.EventReleased += HandleButtonDisplay1Released;
        itsButtonDisplay2.EventReleased += HandleButtonDisplay2Released;
        itsButtonDisplay3.EventReleased += HandleButtonDisplay3Released;

        // Subscribe to display manager events
        itsDisplayManager.EventNumberOfDisplaysChanged += UpdateDisplayButtons;

        // Configure all display buttons as toggle buttons (radio button behavior)
        ConfigureAsRadioButton(itsButtonDisplayNone);
        ConfigureAsRadioButton(itsButtonDisplay1);
        ConfigureAsRadioButton(itsButtonDisplay2);
        ConfigureAsRadioButton(itsButtonDisplay3);

        // Subscribe to OnInitialized event for late-arriving display settings
        itsDisplayManager.OnInitialized += OnDisplayManagerInitialized;

        // OnInitialized runs at once when the manager is already initialized, which highlights the
        // current display; the display buttons are refreshed here.
        UpdateDisplayButtons();
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Called when TTDisplayManager initialization is complete.
    /// This handles the case where the menu starts before the display settings
    /// have been loaded.
    /// </summary>
    private void OnDisplayManagerInitialized()
    {
        SetCurrentDisplayButtonSelected();
    }

    /// <summary>
    /// Cleans up event subscriptions when the component is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        // Null when StartInternal never ran, in which case nothing was subscribed.
        if (itsDisplayManager != null)
        {
            itsDisplayManager.EventNumberOfDisplaysChanged -= UpdateDisplayButtons;
            itsDisplayManager.OnInitialized -= OnDisplayManagerInitialized;
        }
    }

    private void ConfigureAsRadioButton(TTGuiButton button)
    {
        // Toggle with no untoggle: pressing the active button keeps it on, so one option always
        // stays selected.
        button.itsIsToggle = true;
        button.itsCanBeUntoggled = false;
        button.itsControlType = TTGuiSkin.eControlType.eToggleMenu;
    }

    private void HandleButtonDisplayNoneReleased(TTGuiButton theButton, PointerEventData theData)
    {
        // Looked up again instead of using the cached field, so this works even if StartInternal
        // has not stored it.
        TTDisplayManager displayManager = KGFAccessor.GetObject<TTDisplayManager>();
        if (displayManager != null)
        {
            displayManager.SetExternalDisplayPin(-1);  // -1 = External Display OFF
        }
        else
        {
            // Without a display manager only the stored setting changes; no display is switched.
            TTGlobals.SetSettingExternalDisplayMode(-1);
        }
        // Refreshes the highlight right away instead of waiting for the settings-changed event.
        SetCurrentDisplayButtonSelected();
    }

    private void HandleButtonDisplay1Released(TTGuiButton theButton, PointerEventData theData)
    {
        SelectSpecificDisplay(1);
    }

    private void HandleButtonDisplay2Released(TTGuiButton theButton, PointerEventData theData)
    {
        SelectSpecificDisplay(2);
    }

    private void HandleButtonDisplay3Released(TTGuiButton theButton, PointerEventData theData)
    {
        SelectSpecificDisplay(3);
    }

    private void SelectSpecificDisplay(int displayIndex)
    {
        TTDisplayManager displayManager = KGFAccessor.GetObject<TTDisplayManager>();
        if (displayManager != null)
        {
            displayManager.SetExternalDisplayPin(displayIndex);
        }
        else
        {
            TTGlobals.SetSettingExternalDisplayMode(displayIndex);
        }
        SetCurrentDisplayButtonSelected();
    }

    private void UnselectAllDisplayButtons()
    {
        itsButtonDisplayNone.SetToggled(false);
        itsButtonDisplay1.SetToggled(false);
        itsButtonDisplay2.SetToggled(false);
        itsButtonDisplay3.SetToggled(false);
    }

    private void SetCurrentDisplayButtonSelected()
    {
        // Clears every button first so exactly one ends toggled, since radio behaviour is enforced
        // here rather than by the buttons themselves.
        UnselectAllDisplayButtons();

        // Highlight the button matching the persisted ExternalDisplayMode
        // (-1 = Off, 1..3 = display number).
        switch (TTGlobals.GetSettingExternalDisplayMode())
        {
            case -1:
                itsButtonDisplayNone.SetToggled(true);
                break;
            case 1:
                itsButtonDisplay1.SetToggled(true);
                break;
            case 2:
                itsButtonDisplay2.SetToggled(true);
                break;
            case 3:
                itsButtonDisplay3.SetToggled(true);
                break;
            // Any value other than -1 or 1..3, including 0, highlights Off without changing the
            // stored setting.
            default:
                // Unknown value — fall back to "Off" highlight.
                itsButtonDisplayNone.SetToggled(true);
                break;
        }
    }

    /// <summary>
    /// Shows or hides the display buttons according to which displays are connected.
    /// </summary>
    private void UpdateDisplayButtons()
    {
        if (itsDisplayManager == null)
            return;

        List<DisplayInfo> availableDisplays = itsDisplayManager.GetAvailableDisplayInfo();
        HashSet<int> connectedIndices = new HashSet<int>();

        // Track which display indices are connected
        foreach (DisplayInfo display in availableDisplays)
        {
            // A set makes the per-button membership test a lookup; duplicate indices in the list
            // collapse to one entry.
            connectedIndices.Add(display.DisplayIndex);
        }

        // Update each display button based on whether its corresponding external display is connected
        UpdateSingleDisplayButton(itsButtonDisplay1, 1, availableDisplays, connectedIndices);

        // Hide Display 2 and Display 3 on single-external-display platforms
        if (DisplayPlatformCapabilities.IsSingleExternalDisplayPlatform)
        {
            // These platforms never show Display 2 or 3, even if the manager reports displays at
            // those indices.
            itsButtonDisplay2.gameObject.SetActive(false);
            itsButtonDisplay3.gameObject.SetActive(false);
        }
        else
        {
            UpdateSingleDisplayButton(itsButtonDisplay2, 2, availableDisplays, connectedIndices);
            UpdateSingleDisplayButton(itsButtonDisplay3, 3, availableDisplays, connectedIndices);
        }
    }

    /// <summary>
    /// Updates a single display button's visibility and label.
    /// The label shows the OS display number when known, otherwise the
    /// 1-based position in the list of available displays.
    /// LocalizeStringEvent components are disabled so they don't override the label.
    /// </summary>
    private void UpdateSingleDisplayButton(TTGuiButton button, int displayIndex, List<DisplayInfo> displays, HashSet<int> connectedIndices)
    {
        // Check if a display exists at this index
        if (!connectedIndices.Contains(displayIndex))
        {
            // Hide the button if no display at this index
            button.gameObject.SetActive(false);
            return;
        }

        // Show the button
        button.gameObject.SetActive(true);

        // Get display info for this index
        DisplayInfo displayInfo = null;
        // Only read when the OS number is missing and more than one display is listed.
        int paletteOrder = 0;
        for (int i = 0; i < displays.Count; i++)
        {
            if (displays[i].DisplayIndex == displayIndex)
            {
                displayInfo = displays[i];
                // Position in the available list is 1-based, so the first entry gives 1 and a
                // display never found leaves 0.
                paletteOrder = i + 1;
                break;
            }
        }

        // Defensive: connectedIndices was built from the same list, so a match is expected here.
        if (displayInfo == null)
            return;

        // Disable LocalizeStringEvent components so the localized key value doesn't
        // drive the button text; the text is always set below.
        LocalizeStringEvent[] localizeStrings = button.GetComponentsInChildren<LocalizeStringEvent>(includeInactive: true);
        foreach (LocalizeStringEvent lse in localizeStrings)
            lse.enabled = false;

        // Without an OS display number, a single display is labelled with its
        // resolution only; otherwise its position in the list is used.
        string actualText;
        // The OS number is preferred because list position shifts when displays connect or
        // disconnect; position is only a fallback, e.g. the second entry in a two-item list is
        // labelled 2 even if its DisplayIndex is 3.
        if (displayInfo.OsDisplayNumber > 0)
        {
            actualText = string.Format(
                LocalizationManager.GetLocalizedString("M_DisplayWithRes"),
                displayInfo.OsDisplayNumber, displayInfo.Width, displayInfo.Height);
        }
        else if (displays.Count == 1)
        {
            // Single display — no number to disambiguate, just describe the panel.
            actualText = string.Format(
                LocalizationManager.GetLocalizedString("M_DisplayWithResNoNumber"),
                displayInfo.Width, displayInfo.Height);
        }
        else
        {
            actualText = string.Format(
                LocalizationManager.GetLocalizedString("M_DisplayWithRes"),
                paletteOrder, displayInfo.Width, displayInfo.Height);
        }
        button.SetText(actualText);

        // Also directly update any TMP_Text components on the button
        // so the displayed text is independent of the localization-key system.
        TMP_Text[] textComponents = button.GetComponentsInChildren<TMP_Text>(includeInactive: true);
        foreach (TMP_Text tmp in textComponents)
        {
            tmp.text = actualText;
        }

    }

    private void HandleButtonHeaderReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsMenuManager.ReturnToGeneratedMenu();
    }

    #endregion

    #region Event Handlers

    protected override void HandleEventSettingsChanged(object theSender, TTSetting theSetting)
    {
        base.HandleEventSettingsChanged(theSender, theSetting);

        if (theSetting == TTSetting.ExternalDisplayMode)
        {
            SetCurrentDisplayButtonSelected();
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // Null until StartInternal has run; an OnEnable before that skips refreshing and leaves
        // the buttons as they were.
        if (itsDisplayManager == null)
            return;

        // Highlight is set before visibility is updated, so a saved choice for a now-hidden
        // display still toggles that hidden button.
        SetCurrentDisplayButtonSelected();
        UpdateDisplayButtons();
    }

    #endregion
}
