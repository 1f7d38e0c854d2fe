/*
 * Runs a modal panel where the user types a fixed recording length as minutes and seconds, and
 * stores it as one total in seconds. Open fills both fields from the stored setting, turns player
 * input off and locks the inspector. Apply, Enter in either field or the Apply button parses the
 * fields, sums them, clamps the total and stores it, then closes. Cancel or Escape closes without
 * storing. Typed characters are limited to digits, and Tab, Shift+Tab and the arrow keys move
 * between the two fields and the two buttons.
 */
using UnityEngine;
using System;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections;

public class TTGuiPanelInputRecordingLength : TTGuiControl
{
    [Header("References")]
    [SerializeField] RectTransform _itsPanelInput;
    public TTGuiButton _itsButtonApply, _itsButtonCancel;

    TTInput itsInput;
    IGuiRoot _itsTTGui { get => Locator.Resolve<IGuiRoot>(); }
    TTGuiMenuManager _itsMenuManager;

    [SerializeField] TTGuiInputField _itsInputFieldMinutes;
    [SerializeField] TTGuiInputField _itsInputFieldSeconds;
    TTVideoRecorderAVPro _itsVideoRecorderAVPro;

    /// <summary>
    /// _seconds and _minutesInSeconds carry the parsed field values from the two Check*Submit calls
    /// into HandleButtonApply; _secondsToApply is their sum, which CheckRecordingLength may then
    /// clamp.
    /// </summary>
    float _secondsToApply, _minutesInSeconds, _seconds;

    Regex itsInputValidationRegex;

    void Start()
    {
        _itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
        _itsVideoRecorderAVPro = KGFAccessor.GetObject<TTVideoRecorderAVPro>();
        // Centers the panel on half the canvas reference height. With a reference height of 1080
        // and a panel 300 high, the top inset is 540 - 150 = 390, so the panel spans 390 to 690
        // from the top.
        float panelInputHeight = _itsPanelInput.rect.height;
        float canvasHeight = itsCanvasScaler.referenceResolution.y / 2;
        _itsPanelInput.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, (canvasHeight - panelInputHeight / 2), panelInputHeight);

        // Both fields drop any typed character that is not a single digit, so signs, decimal
        // points and spaces cannot be entered.
        _itsInputFieldMinutes.onValidateInput += delegate (string input, int charIndex, char addedChar) { return MyValidate(input, addedChar); };
        _itsInputFieldSeconds.onValidateInput += delegate (string input, int charIndex, char addedChar) { return MyValidate(input, addedChar); };

        _itsInputFieldMinutes.onSubmit.AddListener(CheckMinutesSubmit);
        _itsInputFieldSeconds.onSubmit.AddListener(CheckSecondsSubmit);

        Action<TTGuiInputField> configureSpecificField = field =>
        {
            // Applies only when Return or keypad Enter is held at the moment of the submit.
            field.onSubmit.AddListener(x =>
            {
                if (Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter))
                {
                    HandleButtonApply(null, null);
                }
            });

            // EventSubmit applies the panel without the key check above.
            field.EventSubmit += () =>
            {
                HandleButtonApply(null, null);
            };

        };

        configureSpecificField(_itsInputFieldMinutes);
        configureSpecificField(_itsInputFieldSeconds);

        ConfigureTabNavigation();

        _itsButtonApply.EventReleased += HandleButtonApply;
        _itsButtonCancel.EventReleased += HandleButtonCancel;

        itsInputValidationRegex = new Regex("^\\d$");
    }

    void Update()
    {
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        // Escape returns before the Tab check, so pressing both keys in one frame only closes the
        // panel.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            HandleButtonCancel(null, null);
            return;
        }

        if (Input.GetKeyDown(KeyCode.Tab))
        {
            HandleTabKey();
        }
    }

    /// <summary>
    /// Cycles focus through minutes, seconds, Apply and Cancel, going backwards with Shift and
    /// wrapping at both ends. If the selected object is none of the four, Tab picks the first entry
    /// and Shift+Tab the last. Null entries are skipped in the same direction. For example, Tab on
    /// seconds with no Apply button lands on Cancel.
    /// </summary>
    void HandleTabKey()
    {
        if (EventSystem.current == null)
        {
            return;
        }

        var selectableList = new Selectable[]
        {
            _itsInputFieldMinutes,
            _itsInputFieldSeconds,
            _itsButtonApply != null ? _itsButtonApply.GetComponent<Selectable>() : null,
            _itsButtonCancel != null ? _itsButtonCancel.GetComponent<Selectable>() : null
        };

        var selectedObject = EventSystem.current.currentSelectedGameObject;
        int currentIndex = -1;
        for (int i = 0; i < selectableList.Length; i++)
        {
            if (selectableList[i] != null && selectableList[i].gameObject == selectedObject)
            {
                currentIndex = i;
                break;
            }
        }

        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        int nextIndex;
        if (currentIndex < 0)
        {
            nextIndex = shift ? selectableList.Length - 1 : 0;
        }
        else if (shift)
        {
            nextIndex = currentIndex == 0 ? selectableList.Length - 1 : currentIndex - 1;
        }
        else
        {
            nextIndex = currentIndex == selectableList.Length - 1 ? 0 : currentIndex + 1;
        }

        // The loop is bounded by the list length, so a list with only null entries stops after one
        // lap, and the check below then leaves the selection as it was.
        for (int attempts = 0; attempts < selectableList.Length; attempts++)
        {
            if (selectableList[nextIndex] != null)
            {
                break;
            }

            nextIndex = shift
                ? (nextIndex == 0 ? selectableList.Length - 1 : nextIndex - 1)
                : (nextIndex + 1) % selectableList.Length;
        }

        if (selectableList[nextIndex] != null)
        {
            EventSystem.current.SetSelectedGameObject(selectableList[nextIndex].gameObject);
        }
    }

    /// <summary>
    /// Sets explicit arrow-key and gamepad navigation. Directions left unset have no target, so
    /// pressing them keeps the selection. Down from either field goes to Apply, up from Apply goes
    /// to minutes, and up from Cancel goes to seconds.
    /// </summary>
    void ConfigureTabNavigation()
    {
        var minutesSelectable = _itsInputFieldMinutes as Selectable;
        var secondsSelectable = _itsInputFieldSeconds as Selectable;
        var applySelectable = _itsButtonApply != null ? _itsButtonApply.GetComponent<Selectable>() : null;
        var cancelSelectable = _itsButtonCancel != null ? _itsButtonCancel.GetComponent<Selectable>() : null;

        if (minutesSelectable != null)
        {
            var nav = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnRight = secondsSelectable,
                selectOnDown = applySelectable
            };

            minutesSelectable.navigation = nav;
        }

        if (secondsSelectable != null)
        {
            var nav = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = minutesSelectable,
                selectOnDown = applySelectable
            };

            secondsSelectable.navigation = nav;
        }

        if (applySelectable != null)
        {
            var nav = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = minutesSelectable,
                selectOnRight = cancelSelectable,
                selectOnUp = minutesSelectable
            };

            applySelectable.navigation = nav;
        }

        if (cancelSelectable != null)
        {
            var nav = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = applySelectable,
                selectOnUp = secondsSelectable
            };

            cancelSelectable.navigation = nav;
        }
    }

    /// <summary>
    /// Waits one frame after Open, then activates the field and selects its whole text. It does
    /// this by moving the caret to the start and extending the selection to the end, so the next
    /// keystroke replaces the old value.
    /// </summary>
    IEnumerator SelectAllNextFrame(TTGuiInputField field)
    {
        yield return null;
        if (field != null && field.isActiveAndEnabled)
        {
            field.ActivateInputField();
            field.MoveTextStart(false);
            field.MoveTextEnd(true);
        }
    }
    #region API
    /// <summary>
    ///     This code will only run after the GUI is started and ensures
    ///     that all code works fine
    /// </summary>
    /// 
    public override void OnGuiStarted()
    {
        base.OnGuiStarted();
        // Open and Close both call itsInput, so they depend on this having run first.
        this.itsInput = KGFAccessor.GetObject<TTInput>();
    }
    #endregion API

    #region Methods
    /// <summary>
    /// Reads the field's text instead of the submitted string. Text that does not parse leaves 0.
    /// </summary>
    void CheckSecondsSubmit(string text)
    {
        int finalSeconds;
        int.TryParse(this._itsInputFieldSeconds.text, out finalSeconds);
        this._seconds = finalSeconds;
    }

    /// <summary>
    /// Sets the minutes part, then moves any seconds above 60 into it, leaving _seconds at 60 and
    /// the total unchanged: 2 minutes and 75 seconds give 135 and 60. This needs _seconds to be
    /// current, so HandleButtonApply calls CheckSecondsSubmit first.
    /// </summary>
    void CheckMinutesSubmit(string text)
    {
        int finalMinutes;
        int.TryParse(this._itsInputFieldMinutes.text, out finalMinutes);

        this._minutesInSeconds = finalMinutes * 60;

        float overflow = this._seconds - 60;
        if (overflow > 0)
        {
            this._seconds -= overflow;
            this._minutesInSeconds += overflow;
        }
    }

    void HandleButtonCancel(TTGuiButton button, PointerEventData data)
    {
        Close();
    }

    /// <summary>
    /// Fields showing 2 and 30 give 120 + 30 = 150 seconds. After clamping and storing, the fields
    /// are refilled from the stored setting, so a clamped value is shown as it was saved.
    /// </summary>
    void HandleButtonApply(TTGuiButton arg1, PointerEventData arg2)
    {
        CheckSecondsSubmit(_itsInputFieldSeconds.text);
        CheckMinutesSubmit(_itsInputFieldMinutes.text);

        _secondsToApply = _seconds + _minutesInSeconds;

        CheckRecordingLength();

        TTGlobals.SetSettingFixedRecordingLength(_secondsToApply);

        UpdateMinutesAndSecondsText();

        Close();
    }

    /// <summary>
    /// Keeps the total between 1 second and the recorder's maximum. A total above the maximum is
    /// cut to the maximum, with a message chosen by Pro entitlement. A total of zero or less
    /// becomes 1, with its own message.
    /// </summary>
    void CheckRecordingLength()
    {
        float maxRecordingLength = _itsVideoRecorderAVPro.GetMaxRecordingTime();
        if (_secondsToApply > maxRecordingLength)
        {
            _secondsToApply = maxRecordingLength;
            ShowLimitMessage(TTProductIdentity.HasProEntitlement ? "MSG_RecordingLengthTooHighPro" : "MSG_RecordingLengthTooHighBasic");
        }
        else if (_secondsToApply <= 0)
        {
            _secondsToApply = 1;
            ShowLimitMessage("MSG_MinRecordingLength");
        }
    }

    void Close()
    {
        itsInput.SetPlayerInputActive(true);
        _itsTTGui.ActivatePanelLockInspectorAndDropdowns(false);
        this.gameObject.SetActive(false);
    }

    /// <summary>
    /// Activates the object first, because a coroutine cannot start on an inactive GameObject. Then
    /// it blocks player input and loads the stored length into the fields.
    /// </summary>
    public void Open()
    {
        this.gameObject.SetActive(true);
        itsInput.SetPlayerInputActive(false);
        _itsTTGui.ActivatePanelLockInspectorAndDropdowns(true);
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(_itsInputFieldMinutes.gameObject);
        UpdateMinutesAndSecondsText();
        StartCoroutine(SelectAllNextFrame(_itsInputFieldMinutes));
    }

    /// <summary>
    /// Splits the stored total into whole minutes and a remainder: 150 gives 2 and 30, and 59 gives
    /// 0 and 59.
    /// </summary>
    void UpdateMinutesAndSecondsText()
    {
        float currentValue = TTGlobals.GetSettingFixedRecordingLength();
        float currentMinutes = Mathf.FloorToInt(currentValue / 60);
        float remainingSeconds = currentValue - (currentMinutes * 60);

        string minutesText = currentMinutes.ToString();
        string secondsText = remainingSeconds.ToString();

        this._itsInputFieldMinutes.text = minutesText;
        this._itsInputFieldSeconds.text = secondsText;
    }

    /// <summary>
    /// Returns a zero character for anything that is not one digit; the input field's validation
    /// hook treats that as dropping the keystroke. theInput is not used.
    /// </summary>
    char MyValidate(string theInput, char theCharToValidate)
    {
        if (!itsInputValidationRegex.IsMatch(theCharToValidate.ToString()))
        {
            return (char)0;
        }
        return theCharToValidate;
    }

    void ShowLimitMessage(string messageText)
    {
        TTGuiMessage message = new TTGuiMessage
        {
            itsMessage = messageText,
            itsDurationStay = 4f
        };

        TTGuiMessageSystem.AddMessageStatic(message);
    }
    #endregion Methods
}
