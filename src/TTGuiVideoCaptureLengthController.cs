/*
 * Settings panel for a fixed video capture length. A toggle button writes UseFixedRecordingLength
 * and enables the button that opens the length input panel, and a label shows the stored length as
 * minutes and seconds. Start wires the buttons. OnEnable subscribes to FixedRecordingLength
 * changes so the label follows edits, and OnDisable unsubscribes. Start and OnEnable both call
 * InitializePanel, so the panel shows the stored settings each time it appears.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class TTGuiVideoCaptureLengthController : TTGuiControl
{
    [Header("Buttons")]
    [SerializeField]
    private TTGuiButton _itsButtonUseFixedLength;
    [SerializeField]
    private TTGuiButton _itsButtonEnterFixedLength;
    [SerializeField]
    private TTGuiButton _itsButtonHeader;

    [Header("Panels")]
    [SerializeField]
    private TTGuiPanelInputRecordingLength _itsPanelRecordingLength;

    [Header("Texts")]
    [SerializeField]
    private TMP_Text _itsLengthText;

    private TTGuiMenuManager itsMenuManager;

    private float _minutes;
    private float _seconds;

    // Start is called before the first frame update
    void Start()
    {
        itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
        _itsButtonUseFixedLength.EventReleased += HandleEventButtonFixedTimeTap;
        _itsButtonEnterFixedLength.EventTap += HandleEventButtonEnterFixedTimeTap;
        _itsButtonHeader.EventReleased += HandleEventButtonHeaderReleased;

        InitializePanel();
    }

    /// <summary>
    /// Releasing the header leaves this panel for the generated menu.
    /// </summary>
    private void HandleEventButtonHeaderReleased(TTGuiButton obj, PointerEventData data)
    {
        itsMenuManager.ReturnToGeneratedMenu();
    }

    private void HandleRecordingSettingChanged(TTSetting theSetting)
    {
        
        if (theSetting == TTSetting.FixedRecordingLength)
        {
            UpdateMinutesAndSeconds();
        }
    }
    
    private void  HandleEventButtonEnterFixedTimeTap(object theButton, PointerEventData data)
    {
        _itsPanelRecordingLength.Open();
    }

    /// <summary>
    /// Copies the toggle state of the use-fixed button into the enter button's interactability and
    /// into the stored setting.
    /// </summary>
    private void HandleEventButtonFixedTimeTap(object theObjectOwner, PointerEventData theData)
    {
        bool aValue = _itsButtonUseFixedLength.GetToggled();
        _itsButtonEnterFixedLength.SetInteractable(aValue);
        TTGlobals.SetSetting(TTSetting.UseFixedRecordingLength, aValue);
    }

    private void InitializePanel()
    {
        bool aValue = TTGlobals.GetSetting(TTSetting.UseFixedRecordingLength);
        _itsButtonUseFixedLength.SetToggled(aValue);
        _itsButtonEnterFixedLength.SetInteractable(aValue);
        UpdateMinutesAndSeconds();
    }

    /// <summary>
    /// Example: 135 s gives floor(2.25) = 2 minutes and 135 - 120 = 15 seconds, so the label reads
    /// "2m 15s". A fractional length keeps its fraction in the seconds, e.g. 90.5 gives 1m 30.5s.
    /// </summary>
    private void UpdateMinutesAndSeconds()
    {
        float aLength = TTGlobals.GetSettingFixedRecordingLength();
        _minutes = (int)Math.Floor(aLength/60);
        _seconds = aLength - _minutes * 60;

        string aMinutesText = _minutes.ToString();
        string aSecondsText = _seconds.ToString();
        
        // The "M_Length" label is looked up again on every update, so a language change appears on
        // the next refresh.
        string aLengthLabel = LocalizationManager.GetLocalizedString("M_Length");
        _itsLengthText.text = aLengthLabel +":   " +aMinutesText + "m "+ aSecondsText + "s";
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        TTGlobals.Recording.Subscribe(HandleRecordingSettingChanged,TTSetting.FixedRecordingLength);
        InitializePanel();
    }

    protected override void OnDisable()
    {
        TTGlobals.Recording.Unsubscribe(HandleRecordingSettingChanged);
        base.OnDisable();
    }
    
    
}
