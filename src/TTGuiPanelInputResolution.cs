/*
 * Runs a modal panel for typing a custom canvas width and height. Open fills both fields from the
 * stored custom resolution, blocks player input and locks the inspector. Apply, Enter or the Apply
 * button checks both sides against the command-line minimum and maximum. If both pass, Close
 * stores the values, requests a menu refresh and reports them through EventFinishedInput. Cancel
 * or Escape hides the panel without storing anything. Typing is limited to digits, and Tab,
 * Shift+Tab and the arrow keys move between the two fields and the two buttons.
 */
using UnityEngine;
using System;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections;

public class TTGuiPanelInputResolution : TTGuiControl
{
    #region Vars
    /// <summary>
    /// Raised by Close with the width and height text joined by a semicolon, for example
    /// "1920;1080".
    /// </summary>
    public Action<string> EventFinishedInput;

    public TTGuiInputField itsInputFieldWidth, itsInputFieldHeight;
    public RectTransform itsPanel;
    public TTGuiButton itsButtonApply, itsButtonCancel;

    TTInput itsInput;
    IGuiRoot itsTTGui { get => Locator.Resolve<IGuiRoot>(); }
    TTGuiMenuManager itsMenuManager;

    Regex itsInputValidationRegex;
    #endregion Vars

    #region Unity Events
    void Start()
    {
        this.itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();

        // Each typed character goes through MyValidate, so only digits reach the fields that Close
        // later passes to int.Parse.
        itsInputFieldWidth.onValidateInput += delegate (string input, int charIndex, char addedChar) { return MyValidate(input, addedChar); };
        itsInputFieldHeight.onValidateInput += delegate (string input, int charIndex, char addedChar) { return MyValidate(input, addedChar); };

        Action<TTGuiInputField> configureSpecificField = field =>
        {
            // Applies only if Return or keypad Enter is held, while EventSubmit below applies
            // without that check.
            field.onSubmit.AddListener(x =>
            {
                if (Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter))
                {
                    HandleButtonApply(null, null);
                }
            });
            field.EventSubmit += () =>
            {
                HandleButtonApply(null, null);
            };
        };

        configureSpecificField(itsInputFieldWidth);
        configureSpecificField(itsInputFieldHeight);

        ConfigureTabNavigation();

        // Centers the panel on half the canvas reference height: the top inset is half that height
        // minus half the panel height.
        float panelInputHeight = this.itsPanel.rect.height;
        float canvasHeight = itsCanvasScaler.referenceResolution.y / 2;
        this.itsPanel.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, (canvasHeight - panelInputHeight / 2), panelInputHeight);

        this.itsButtonApply.EventReleased += HandleButtonApply;
        this.itsButtonCancel.EventReleased += HandleButtonCancel;

        itsInputValidationRegex = new Regex("^\\d$");
    }

    void Update()
    {
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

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
    /// Cycles focus through width, height, Apply and Cancel, going backwards with Shift and
    /// wrapping at both ends. For example, Shift+Tab on width wraps to index 3. If Cancel is
    /// missing, the null is skipped one more step back and focus lands on Apply. When the selection
    /// is outside the list, Tab starts at width and Shift+Tab at Cancel.
    /// </summary>
    void HandleTabKey()
    {
        if (EventSystem.current == null)
        {
            return;
        }

        var selectableList = new Selectable[]
        {
            itsInputFieldWidth,
            itsInputFieldHeight,
            itsButtonApply != null ? itsButtonApply.GetComponent<Selectable>() : null,
            itsButtonCancel != null ? itsButtonCancel.GetComponent<Selectable>() : null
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

        // At most one full lap, so a list with only null entries ends the loop, and the check
        // below then leaves the selection unchanged.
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
    /// Explicit navigation puts the two fields side by side above Apply and Cancel. Up from Apply
    /// goes to width and up from Cancel goes to height. Directions left unset have no target.
    /// </summary>
    void ConfigureTabNavigation()
    {
        var widthSelectable = itsInputFieldWidth as Selectable;
        var heightSelectable = itsInputFieldHeight as Selectable;
        var applySelectable = itsButtonApply != null ? itsButtonApply.GetComponent<Selectable>() : null;
        var cancelSelectable = itsButtonCancel != null ? itsButtonCancel.GetComponent<Selectable>() : null;

        if (widthSelectable != null)
        {
            var nav = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnRight = heightSelectable,
                selectOnDown = applySelectable
            };

            widthSelectable.navigation = nav;
        }

        if (heightSelectable != null)
        {
            var nav = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = widthSelectable,
                selectOnDown = applySelectable
            };

            heightSelectable.navigation = nav;
        }

        if (applySelectable != null)
        {
            var nav = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = widthSelectable,
                selectOnRight = cancelSelectable,
                selectOnUp = widthSelectable
            };

            applySelectable.navigation = nav;
        }

        if (cancelSelectable != null)
        {
            var nav = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = applySelectable,
                selectOnUp = heightSelectable
            };

            cancelSelectable.navigation = nav;
        }
    }

    /// <summary>
    /// After one frame the field is activated and its whole text selected, caret to start and then
    /// selection extended to end, so typing overwrites the prefilled value.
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
    #endregion Unity Events

    #region API
    /// <summary>
    ///     This code will only run after the GUI is started and ensures
    ///     that all code works fine
    /// </summary>
    /// 
    public override void OnGuiStarted()
    {
        base.OnGuiStarted();
        // Open, Close and HandleButtonCancel call itsInput, so they depend on this having run.
        this.itsInput = KGFAccessor.GetObject<TTInput>();
    }
    #endregion API

    /// <summary>
    /// Cancel releases the inspector lock and turns player input back on, but stores nothing, unlike Close.
    /// </summary>
    void HandleButtonCancel(TTGuiButton theButton, PointerEventData theData)
    {
        itsTTGui.ActivatePanelLockInspectorAndDropdowns(false);
        itsInput.SetPlayerInputActive(true);
        this.gameObject.SetActive(false);
    }

    /// <summary>
    /// Empty text is rejected before int.Parse, which throws on it. A side above
    /// TTCommandLine.MaxCanvasSide or below MinCanvasSide shows a message and keeps the panel open.
    /// Only sizes inside both limits reach Close through StopInput. For example, 1920 by 1080 is
    /// stored if the limits allow it.
    /// </summary>
    void HandleButtonApply(TTGuiButton theButton, PointerEventData theData)
    {
        if (this.itsInputFieldWidth.text == "" || this.itsInputFieldHeight.text == "")
        {
            TTGuiMessageSystem.AddMessageStatic(new TTGuiMessage() { itsMessage = "MSG_ResolutionInputEmpty" });
        }
        else
        {
            int calculatedWidth = int.Parse(this.itsInputFieldWidth.text);
            int calculatedHeight = int.Parse(this.itsInputFieldHeight.text);

            int maxSize = TTCommandLine.MaxCanvasSide;

            if (calculatedWidth > maxSize || calculatedHeight > maxSize)
            {
                // The maximum side is passed in as the value for the message text.
                TTGuiMessageSystem.AddDynamicMessageStatic(new TTGuiMessage() { itsMessage = "MSG_MaximumResolution" }, maxSize.ToString());
            }
            else if (calculatedWidth < TTCommandLine.MinCanvasSide || calculatedHeight < TTCommandLine.MinCanvasSide)
            {
                TTGuiMessageSystem.AddDynamicMessageStatic(new TTGuiMessage() { itsMessage = "MSG_MinimumResolution" }, "100");
            }
            else
            {
                StopInput();
            }
        }
    }

    /// <summary>
    /// Returns a zero character for anything other than one digit, which drops the keystroke;
    /// theInput is not used.
    /// </summary>
    char MyValidate(string theInput, char theCharToValidate)
    {
        if (!itsInputValidationRegex.IsMatch(theCharToValidate.ToString()))
        {
            return (char)0;
        }
        return theCharToValidate;
    }

    /// <summary>
    /// Activates the object before StartCoroutine, since a coroutine cannot start on an inactive
    /// GameObject.
    /// </summary>
    public void Open()
    {
        this.gameObject.SetActive(true);
        itsInput.SetPlayerInputActive(false);
        itsTTGui.ActivatePanelLockInspectorAndDropdowns(true);
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(itsInputFieldWidth.gameObject);
        int width = TTGlobals.GetCanvasResolutionCustomWidth();
        int height = TTGlobals.GetCanvasResolutionCustomHeight();
        this.itsInputFieldWidth.text = width.ToString();
        this.itsInputFieldHeight.text = height.ToString();
        StartCoroutine(SelectAllNextFrame(itsInputFieldWidth));
    }

    /// <summary>
    /// Parses both fields with int.Parse, so a caller must leave numeric, non-empty text;
    /// HandleButtonApply checks this before calling. It stores the width with the aspect ratio, for
    /// example 1920 / 1080 ≈ 1.778, then the raw width and height, and sets the default format to
    /// -1. A dynamic menu refresh is requested afterwards.
    /// </summary>
    public void Close()
    {
        int width = int.Parse(this.itsInputFieldWidth.text);
        int height = int.Parse(this.itsInputFieldHeight.text);
        float ratio = (float)width / (float)height;
        TTGlobals.SetSettingCanvas(width, ratio);
        TTGlobals.SetCanvasResolutionCustomWidth(width);
        TTGlobals.SetCanvasResolutionCustomHeight(height);
        TTGlobals.SetCanvasDefaultFormat(-1);

        TTGuiMenuBuilder.RequestDynamicRefresh();

        // Listeners are told before the inspector lock is released and the panel hidden.
        if (EventFinishedInput != null)
        {
            string resString = this.itsInputFieldWidth.text + ";" + this.itsInputFieldHeight.text;
            if (resString == "")
                resString = "invalid;invalid";
            EventFinishedInput(resString);
        }
        itsTTGui.ActivatePanelLockInspectorAndDropdowns(false);
        itsInput.SetPlayerInputActive(true);
        this.gameObject.SetActive(false);
    }

    void StopInput()
    {
        Close();
    }

    void OnValueChanged()
    {
        
    }
}
