/*
 * Provides a modal text prompt that other code reaches through the IInputPanel registered in
 * Initialize. A caller subscribes to EventFinishedInput or EventCanceledInput, then calls Open.
 * Open blocks player input, picks the forbidden character set, fills in the localized title and
 * placeholder, and shows and focuses the field. The confirm and cancel buttons, Enter, the field's
 * submit event and Escape all end in Close. Close raises one of the two events, restores player
 * input and clears both events, so a subscription lasts for a single opening.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;  //PointerEventData
using UnityEngine.UI;
using UnityEngine.Localization;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Localization.Settings;


//Component InputField raises a beep if you press a forbidden button
//to avoid this behaviour the use of another class is necessary,
//which receives and filters the buttons.

public class TTGuiPanelInput : TTGuiControl, IInitializable, IInputPanel
{
    public TTGuiInputField itsInputField;
    public Image itsInputFieldIcon;
    public Text itsInputFieldTitle;
    public Text itsInputFieldPlaceholder;
    public RectTransform itsPanel;
    public TTGuiButton itsButtonConfirm;
    public TTGuiButton itsButtonCancel;


    [SerializeField] bool _rememberLastInput = false;
    [SerializeField] bool _isServerNameInput = false;
    [SerializeField] bool _saveInputBetweenAppSessions = false;
    IGuiRoot itsTTGui;
    TTInput itsInput;
    /// <summary>
    /// The two sets differ only in the dot; Open picks which one MyValidate uses, so dots are
    /// rejected unless the caller allows them.
    /// </summary>
    char[] itsForbiddenCharactersWithDots = { '<', '>', '"', '/', '\\', '|', '?', '*', '.' };
    char[] itsForbiddenCharactersWithoutDots = { '<', '>', '"', '/', '\\', '|', '?', '*' };
    char[] itsForbiddenCharacters;

    public event System.Action<string> EventFinishedInput;
    public event System.Action EventCanceledInput;

    public void Initialize()
    {
        Locator.Register<IInputPanel>(this);
    }

    void Start()
    {
        itsTTGui = Locator.Resolve<IGuiRoot>();
        itsInput = KGFAccessor.GetObject<TTInput>();

        itsInputField.onEndEdit.AddListener((string a) =>
        {
            StopInput();
        });
        // Confirms only while Return or keypad Enter is held, so a submit without those keys
        // leaves the panel open.
        itsInputField.onSubmit.AddListener((string a) =>
        {
            if(Input.GetKey(KeyCode.Return) 
                || Input.GetKey(KeyCode.KeypadEnter) ) 
            {
                Close(true);
            }
        });
        itsInputField.EventSubmit += () =>
        {
            Close(true);
        };

        // Returning '\0' from this callback makes the field drop the typed character instead of
        // inserting it.
        itsInputField.onValidateInput += delegate (string input, int charIndex, char addedChar)
        {
            return MyValidate(addedChar);
        };

        ConfigureTabNavigation();

        this.gameObject.SetActive(false);

        if (itsInputFieldTitle != null)
        {
            itsInputFieldTitle.resizeTextForBestFit = false;
            itsInputFieldTitle.fontSize = Mathf.RoundToInt(TTMenuScale.Display);
        }
        if (itsInputFieldPlaceholder != null)
        {
            itsInputFieldPlaceholder.resizeTextForBestFit = false;
            itsInputFieldPlaceholder.fontSize = Mathf.RoundToInt(TTMenuScale.Body);
        }


        // Centers the panel vertically in reference units. With a reference height of 1080 and a
        // panel 300 tall, its top sits 540 - 150 = 390 below the parent's top.
        float lPanelHeight = itsPanel.rect.height;
        float lScreenCenter = itsCanvasScaler.referenceResolution.y / 2;

        itsPanel.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, lScreenCenter - lPanelHeight / 2, lPanelHeight);

        itsButtonCancel.EventReleased += HandleEventButtonCancelReleased;
        itsButtonConfirm.EventReleased += HandleEventButtonConfirmReleased;
    }

    void HandleEventButtonConfirmReleased(TTGuiButton arg1, PointerEventData arg2)
    {
        Close(true);
    }

    void HandleEventButtonCancelReleased(TTGuiButton arg1, PointerEventData arg2)
    {
        Close(false);
    }

    /// <summary>
    /// Maps any forbidden character to '\0' and passes every other character through unchanged; it
    /// reads the set that Open assigns.
    /// </summary>
    char MyValidate(char theCharToValidate)
    {
        foreach (char lForbiddenChar in itsForbiddenCharacters)
        {
            if (lForbiddenChar == theCharToValidate)
            {
                theCharToValidate = '\0';
                break;
            }
        }
        return theCharToValidate;
    }

    //default values to disambiguate the inputField opening from the app and the url string input.
    public void Open(Sprite theSprite,
        string theText = "",
        string theTitle = "",
        string thePlaceHolderText = "",
        bool theAllowDots = false)
    {
        itsInput.SetPlayerInputActive(false);

        itsForbiddenCharacters = itsForbiddenCharactersWithDots;
        if (theAllowDots)
        {
            itsForbiddenCharacters = itsForbiddenCharactersWithoutDots;
        }



        // Localized Title
        string localizedTitle = "";
        // If the lookup is still pending, the title first shows empty text and the callback fills
        // it in later. The callback also sets the placeholder when no separate placeholder key was
        // given.
        AsyncOperationHandle<string> titleOp = LocalizationSettings.StringDatabase.GetLocalizedStringAsync("General Localization Table", theTitle);
        if (titleOp.IsDone)
        {
            localizedTitle = titleOp.Result;
        }
        else
        {
            titleOp.Completed += (op) =>
            {
                localizedTitle = op.Result;
                this.itsInputFieldTitle.text = localizedTitle;
                if (string.IsNullOrEmpty(thePlaceHolderText) || thePlaceHolderText == theTitle)
                {
                    this.itsInputFieldPlaceholder.text = localizedTitle;
                }
            };
        }

        // The placeholder falls back to the title when the caller gives no placeholder key or
        // repeats the title's key.
        string localizedPlaceholder = localizedTitle; // Default

        // Localized Placeholder
        if (!string.IsNullOrEmpty(thePlaceHolderText) && thePlaceHolderText != theTitle)
        {
            AsyncOperationHandle<string> placeholderOp = LocalizationSettings.StringDatabase.GetLocalizedStringAsync("General Localization Table", thePlaceHolderText);


            if (placeholderOp.IsDone)
            {
                localizedPlaceholder = placeholderOp.Result;
            }
            else
            {

                placeholderOp.Completed += (o) => this.itsInputFieldPlaceholder.text = o.Result;
            }

        }

        this.gameObject.SetActive(true);
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(itsInputField.gameObject);
        itsInputField.text = theText;
        itsInputFieldPlaceholder.text = localizedPlaceholder;

        itsInputFieldIcon.sprite = theSprite;
        itsInputFieldTitle.text = localizedTitle;
        StartCoroutine(SelectAllNextFrame());
    }

    IEnumerator SelectAllNextFrame()
    {
        // Waits one frame after activation, then moves the caret to the start and extends the
        // selection to the end, so typing replaces the whole text. A panel closed in between is
        // skipped.
        yield return null;
        if (itsInputField != null && itsInputField.isActiveAndEnabled)
        {
            itsInputField.ActivateInputField();
            itsInputField.MoveTextStart(false);
            itsInputField.MoveTextEnd(true);
        }
    }

    void Update()
    {
        if (!gameObject.activeInHierarchy)
        {
            return;
        }


        // Escape is checked before Tab, so pressing both in one frame only cancels.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Close(false);
            return;
        }

        if (Input.GetKeyDown(KeyCode.Tab))
        {
            HandleTabKey();
        }
    }

    /// <summary>
    /// Cycles focus through field, confirm and cancel, backwards with Shift, wrapping at both ends.
    /// With nothing from the list selected, it starts at the field, or at cancel with Shift.
    /// Missing entries are skipped, trying at most as many steps as entries. For example, a plain
    /// Tab from cancel at index 2 goes to 0.
    /// </summary>
    void HandleTabKey()
    {
        if (UnityEngine.EventSystems.EventSystem.current == null)
        {
            return;
        }

        Selectable[] lSelectables = new Selectable[]
        {
            itsInputField,
            itsButtonConfirm != null ? itsButtonConfirm.GetComponent<Selectable>() : null,
            itsButtonCancel != null ? itsButtonCancel.GetComponent<Selectable>() : null
        };

        GameObject lCurrentSelected = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
        int lCurrentIndex = -1;

        for (int i = 0; i < lSelectables.Length; i++)
        {
            if (lSelectables[i] != null && lSelectables[i].gameObject == lCurrentSelected)
            {
                lCurrentIndex = i;
                break;
            }
        }

        bool lIsShiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        int lTargetIndex;

        if (lCurrentIndex < 0)
        {
            lTargetIndex = lIsShiftDown ? (lSelectables.Length - 1) : 0;
        }
        else if (lIsShiftDown)
        {
            lTargetIndex = lCurrentIndex == 0 ? (lSelectables.Length - 1) : (lCurrentIndex - 1);
        }
        else
        {
            lTargetIndex = lCurrentIndex == (lSelectables.Length - 1) ? 0 : (lCurrentIndex + 1);
        }

        for (int i = 0; i < lSelectables.Length && lSelectables[lTargetIndex] == null; i++)
        {
            lTargetIndex = lIsShiftDown
                ? (lTargetIndex == 0 ? (lSelectables.Length - 1) : (lTargetIndex - 1))
                : ((lTargetIndex + 1) % lSelectables.Length);
        }

        if (lSelectables[lTargetIndex] != null)
        {
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(lSelectables[lTargetIndex].gameObject);
        }
    }

    /// <summary>
    /// Sets explicit arrow and gamepad links: from the field right and down to confirm; from
    /// confirm left and up to the field and right to cancel; from cancel left to confirm and up to
    /// the field. A missing button leaves its links null.
    /// </summary>
    void ConfigureTabNavigation()
    {
        if (itsInputField == null)
        {
            return;
        }

        Selectable lInputFieldSelectable = itsInputField;
        Selectable lConfirmSelectable = itsButtonConfirm != null ? itsButtonConfirm.GetComponent<Selectable>() : null;
        Selectable lCancelSelectable = itsButtonCancel != null ? itsButtonCancel.GetComponent<Selectable>() : null;

        if (lInputFieldSelectable != null)
        {
            Navigation lInputNavigation = new Navigation { mode = Navigation.Mode.Explicit };
            lInputNavigation.selectOnRight = lConfirmSelectable;
            lInputNavigation.selectOnDown = lConfirmSelectable;
            lInputFieldSelectable.navigation = lInputNavigation;
        }

        if (lConfirmSelectable != null)
        {
            Navigation lConfirmNavigation = new Navigation { mode = Navigation.Mode.Explicit };
            lConfirmNavigation.selectOnLeft = lInputFieldSelectable;
            lConfirmNavigation.selectOnRight = lCancelSelectable;
            lConfirmNavigation.selectOnUp = lInputFieldSelectable;
            lConfirmSelectable.navigation = lConfirmNavigation;
        }

        if (lCancelSelectable != null)
        {
            Navigation lCancelNavigation = new Navigation { mode = Navigation.Mode.Explicit };
            lCancelNavigation.selectOnLeft = lConfirmSelectable;
            lCancelNavigation.selectOnUp = lInputFieldSelectable;
            lCancelSelectable.navigation = lCancelNavigation;
        }
    }

    /// <summary>
    /// Raises EventFinishedInput only when asked to and someone listens. Otherwise
    /// EventCanceledInput fires, even for a confirm with no finished listeners. An empty field
    /// reports the placeholder text, so confirming it yields the shown suggestion.
    /// </summary>
    public void Close(bool theFireEvent = true)
    {
        if (EventFinishedInput != null
            && theFireEvent)
        {
            string lText = itsInputField.text;
            if(lText == "")
            {
                lText = itsInputFieldPlaceholder.text;
            }
            EventFinishedInput.Invoke(lText);
        }
        else if (EventCanceledInput != null)
        {
            EventCanceledInput.Invoke();
        }

        // Turns off the lock panel for the inspector and dropdowns and re-enables player input,
        // which Open disabled.
        itsTTGui.ActivatePanelLockInspectorAndDropdowns(false);
        itsInput.SetPlayerInputActive(true);

        this.gameObject.SetActive(false);
        // Clearing both events means listeners must subscribe again before each Open.
        EventFinishedInput = null;
        EventCanceledInput = null;
    }

    public string GetPlaceholderText()
    {
        // Returns null when no placeholder component is assigned.
        if (itsInputFieldPlaceholder == null)
        {
            return null;
        }
        return itsInputFieldPlaceholder.text;
    }

    void StopInput()
    {

    }

    void OnValueChanged(string value)
    {
        itsInputField.text += "1";
    }
}
