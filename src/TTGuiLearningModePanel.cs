/*
 * Shows a learning panel with a title image, a title and a description. It is visible only when
 * the LearningMode setting is on and no regular, welcome or buy menu is open and the app is not in
 * full screen. Its rect is placed from the screen aspect, the GUI mode and the pro entitlement.
 * Handlers for menus, messages, GUI mode and locale are subscribed in OnGuiStarted. The screen
 * resize handler is subscribed only while the panel is enabled.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
public class TTGuiLearningModePanel : TTGuiControl
{
    // Set this string in the Inspector.
    public string itsDefaultTitlePM = "Paint mode";
    public string itsDefaultTitleAM = "Animation mode";

    [TextArea(4, 100)]
    public string itsDefaultDescriptionPM = "Paint mode description";
    [TextArea(4, 100)]
    public string itsDefaultDescriptionAM = "Animation mode description";

    // Set this sprite in the Inspector.
    public Sprite itsDefaultImagePM;
    public Sprite itsDefaultImageAM;

    TTGuiMenuManager itsMenuManager;
    IMessageSystem itsMessageSystem;
    TTData itsData;
    /// <summary>
    /// True from the opening of a non-panel menu until any menu closes. While true, the panel stays
    /// hidden.
    /// </summary>
    bool itsIsRegularMenuOpen;

    public Image itsTitleImage;
    public Text itsTitle;
    public Text itsDescription;

    public TTGuiButton itsButtonClose;

    // Unity method: called from KGFObject during variable initialisation.
    // Called AFTER KGFAwake is completed.
    public override void OnGuiStarted()
    {
        base.OnGuiStarted();

        itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
        itsMenuManager.EventMenuOpen += HandleEventMenuOpen;
        itsMenuManager.EventMenuClose += HandleEventMenuClose;

        itsMessageSystem = Locator.Resolve<IMessageSystem>();
        itsMessageSystem.EventMessageStatusChanged += HandleEventMessageStatusChanged;

        itsData = KGFAccessor.GetObject<TTData>();
        itsData.EventGuiModeChanged += HandleEventGuiModeChanged;

        LocalizationManager.BindToLocaleChanged(HandleEventLocaleChanged);

        itsButtonClose.EventPressed += HandleEventPressButtonClose;
    }

    void HandleEventLocaleChanged(Locale locale)
    {
        // Calls ResetToDefaultValues by name one second later, so renaming that method would
        // silently stop this call.
        Invoke("ResetToDefaultValues", 1);
    }

    /// <summary>
    /// Puts the given texts in directly, with no localization lookup.
    /// </summary>
    public void Init(Sprite theTitleImage, string theTitle, string theDescription)
    {
        itsTitleImage.sprite = theTitleImage;
        itsTitle.text = theTitle;
        itsDescription.text = theDescription;
    }

    /// <summary>
    /// Only the animation and paint modes have defaults. In any other mode the current texts stay.
    /// </summary>
    public void ResetToDefaultValues()
    {
        if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
        {
            itsTitle.text = LocalizationManager.GetLocalizedString("LM_T_DefaultAnimationMode");
            itsDescription.text = LocalizationManager.GetLocalizedString("LM_DefaultAnimationMode");
            itsTitleImage.sprite = itsDefaultImageAM;
        }
        else if (itsData.GetGuiMode() == TTData.eGuiMode.ePaint)
        {
            itsTitle.text = LocalizationManager.GetLocalizedString("LM_T_DefaultPaintMode");
            itsDescription.text = LocalizationManager.GetLocalizedString("LM_DefaultPaintMode");
            itsTitleImage.sprite = itsDefaultImagePM;
        }
    }

    // Event handling methods.

    void HandleEventMenuOpen(bool thePanelMenuPanels)
    {
        // A panel menu neither hides the panel nor sets the flag, but the position is still
        // recomputed.
        if (thePanelMenuPanels == false)
        {
            itsIsRegularMenuOpen = true;

            UpdateState(false);
        }

        UpdatePosition();
    }

    void HandleEventMenuClose()
    {
        // Any close clears the flag, even if the menu that opened was a panel menu.
        itsIsRegularMenuOpen = false;

        UpdateState(true);

        UpdatePosition();
    }

    // The message system is used for tutorials
    // When we are regular menus are closed and not in a tutorial then activate the learning panel

    void HandleEventMessageStatusChanged()
    {
        // The panel is hidden while a message is showing. Each status change also subscribes
        // HandleMessageComplete once more.
        UpdateState(!itsMessageSystem.GetIsShowingMessage());

        // Something has changed the message, when message ends, default back to total learning mode

        itsMessageSystem.EventMessageComplete += HandleMessageComplete;
    }

    /// <summary>
    /// When the message finishes, visibility goes back to the LearningMode setting. Then one of the
    /// subscriptions added on status change is removed.
    /// </summary>
    void HandleMessageComplete()
    {
        UpdateState(TTGlobals.GetSetting(TTSetting.LearningMode, false));

        itsMessageSystem.EventMessageComplete -= HandleMessageComplete;
    }

    void HandleEventGuiModeChanged(bool theVacuumLayers)
    {
        // Default texts are reset only when select mode is off.
        if (itsData.GetSelectActive() == false)
        {
            ResetToDefaultValues();
        }

        UpdateState(itsData.GetGuiMode() != TTData.eGuiMode.eFullScreen);

        UpdatePosition();
    }

    void HandleEventPressButtonClose(TTGuiButton theButton, PointerEventData theData)
    {
        // Only turns the setting off. The panel is then hidden by HandleSettingChanged, because
        // UpdateState reads the setting as false.
        TTGlobals.SetSetting(TTSetting.LearningMode, false);
    }

    protected override void HandleSettingChanged(TTSetting theSetting)
    {
        base.HandleSettingChanged(theSetting);

        // itsData is null until OnGuiStarted, so settings changed before that are ignored.
        if (itsData == null)
            return;

        switch (theSetting)
        {
            case TTSetting.LearningMode:
                UpdateState(true);
                break;
            case TTSetting.IsPro:
            case TTSetting.PurchasedPro:
                UpdatePosition();
                break;
        }
    }

    // Update panel active state.

    void UpdateState(bool theOpen)
    {
        // theOpen is only a request. Every blocker must be clear, and then the LearningMode
        // setting decides visibility.
        if (theOpen == true && itsIsRegularMenuOpen == false && itsMenuManager.GetIsWelcomeMenuOpened() == false && itsMenuManager.GetIsBuyMenuOpened() == false && itsData.GetFullScreen() == false)
        {
            gameObject.SetActive(TTGlobals.GetSetting<bool>(TTSetting.LearningMode, false));
        }
        else
        {
            gameObject.SetActive(false);
        }
    }

    void UpdatePosition()
    {
        // With reference height 1536 on a 2048x1536 screen, aHeight comes out as 2048. Outside
        // animation mode the left inset is 520 and the size is 2048-520-10=1518.
        float aWidthToHeight = (float)Screen.width / (float)Screen.height;

        var aHeight = itsCanvasScaler.referenceResolution.y * aWidthToHeight;

        float aWidth = 520.0f;
        float aBottomGap = 10.0f;

        if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
        {
            GetRectTransform().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 95.0f, 100.0f);
        }
        else
        {
            GetRectTransform().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 10, 100.0f);
        }

        // The gap grows to 180 in animation mode. With pro entitlement, that happens only while
        // select mode is off.
        if (TTProductIdentity.HasProEntitlement)
        {
            if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation && !itsData.GetSelectActive())
            {
                aBottomGap = 180.0f;
            }
        }
        else
        {
            if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
            {
                aBottomGap = 180.0f;
            }
        }

        float aLeft = aHeight - aWidth - aBottomGap;

        GetRectTransform().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, aWidth, aLeft);
    }

    void HandleScreenResized()
    {
        // A resize can arrive before OnGuiStarted has set itsData.
        if (itsData == null || itsCanvasScaler == null)
        {
            return;
        }

        UpdatePosition();
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // While the panel is disabled, resizes don't move it. Menu and mode handlers still call
        // UpdatePosition.
        TTScreenResizeNotifier.EventScreenResized += HandleScreenResized;
    }

    protected override void OnDisable()
    {
        TTScreenResizeNotifier.EventScreenResized -= HandleScreenResized;

        base.OnDisable();
    }
}
