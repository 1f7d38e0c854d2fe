/*
 * Switches the app's full-screen menu panels so that opening one hides the rest: each public
 * opener calls CloseAll first and then shows its own panel, while the matching close call hides
 * only that panel. MenuOpen is the one place that shows or hides a panel. When it does, it counts
 * the change with TTGuiMenuFlip, locks or unlocks GUI input through the IGuiRoot, and raises
 * EventMenuOpen or EventMenuClose. The generated main menu is driven by a TTGuiMenuBuilder on its
 * panel, which gets its path after the panel is shown. Initialize must run before Start or any
 * opener, because CloseAll and MenuOpen use the data, camera and GUI services it resolves.
 */
using System.Collections.Generic;
using Dorrodex;
using Photon.Pun;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

public partial class TTGuiMenuManager : KGFObject, IInitializable
{
    /// <summary>
    /// Service references stay null until Initialize runs; CloseAll, MenuOpen and the add-layer and
    /// add-viewport handlers all depend on them.
    /// </summary>
    TTDataStore itsDataStore;
    ICameraManager itsCameraManager;
    IIAPManager itsIAPManager;
    TTFileIO itsFileIO;
    IMessageSystem itsMessageSystem;

    /// <summary>
    /// Raised by MenuOpen after a panel is shown; this class always invokes it with false.
    /// </summary>
    public System.Action<bool> EventMenuOpen;
    /// <summary>
    /// Raised once for each panel that was actually visible when hidden, so one CloseAll may raise
    /// it several times or not at all.
    /// </summary>
    public System.Action EventMenuClose;

    public GameObject itsPanelMenuBackground;
    public GameObject itsPanelMenuDecks;

    /// <summary>
    /// The generated-menu openers log an error and return when this panel is unassigned.
    /// </summary>
    [Header("Data-driven menu")]
    [Tooltip("Panel with the TTGuiMenuBuilder component (the generated menu).")]
    public GameObject itsPanelGeneratedMenu;

    public GameObject itsPanelMenuWelcome;
    public GameObject itsPanelMenuCredits;
    public GameObject itsPanelMenuYesNo;
    public GameObject itsPanelMenuBuy;
    public GameObject itsPanelMenuDebug;
    public GameObject itsPanelVideoLength;
    public GameObject itsPanelVideoLengthInput;
    public GameObject itsPanelMenuWait;
    public GameObject itsPanelMenuCustomCanvasResolution;
    public GameObject itsPanelFPSCounter;

    public RectTransform itsRectTransformMenuAdd;

    /// <summary>
    /// Optional; Initialize subscribes to its release only when it is assigned.
    /// </summary>
    public TTGuiButton itsPanelMenuSettingsButtonServerMode;

    TTData itsData;
    TTGuiPanelInspectorPaint itsInspectorPaint;

    IGuiRoot itsTTGui;

    /// <summary>
    /// Shown and hidden only by OpenMenuDebug and Start; CloseAll never touches it.
    /// </summary>
    [SerializeField]
    GameObject _debugConsole;

    [HideInInspector]
    public bool itsEnableDebugConsole;

    protected override void KGFAwake()
    {
        base.KGFAwake();

        itsEnableDebugConsole =
            TTProductIdentity.HasDebugConsole;

    }

    /// <summary>
    /// Resolves services and wires the setting subscription; it has to run before Start, which
    /// calls CloseAll.
    /// </summary>
    public void Initialize()
    {
        itsTTGui = Locator.Resolve<IGuiRoot>();

        itsData = KGFAccessor.GetObject<TTData>();
        itsDataStore = KGFAccessor.GetObject<TTDataStore>();

        itsCameraManager = Locator.Resolve<ICameraManager>();
        itsIAPManager = Locator.Resolve<IIAPManager>();

        itsMessageSystem = Locator.Resolve<IMessageSystem>();

        itsInspectorPaint = KGFAccessor.GetObject<TTGuiPanelInspectorPaint>();

        if(itsPanelMenuSettingsButtonServerMode != null)
        {
            itsPanelMenuSettingsButtonServerMode.EventReleased += HandlePanelMenuSettingsButtonServerModeReleased;
        }

        // Only ShowFPSCounter changes are delivered to HandleSettingsChanged; OnDestroy removes
        // the subscription.
        TTGlobals.Debug.Subscribe(HandleSettingsChanged, new TTSetting[]
        {
            TTSetting.ShowFPSCounter
        });

    }

    public void Start()
    {
        // Places the counter as if in paint mode, then shows or hides it from the saved setting.
        UpdateFPSCounterPosition(true);
        ShowFPSCounter(TTGlobals.GetSetting(TTSetting.ShowFPSCounter));

        if (_debugConsole != null)
            _debugConsole.SetActive(false);

        // CloseAll leaves every panel hidden, so with the welcome screen turned off the following
        // close call returns early and does nothing.
        CloseAll();
        OpenMenuWelcome(TTGlobals.GetSetting(TTSetting.ShowWelcomeScreen));
    }

    /// <summary>
    /// activeInHierarchy is also false when a parent object is inactive, not only when the panel
    /// itself is off.
    /// </summary>
    public bool GetIsBackgroundMenuOpened()
    {
        return itsPanelMenuBackground.activeInHierarchy;
    }

    /// <summary>
    /// Same pattern as the other openers: true hides every panel through CloseAll and then shows
    /// this one with controls locked, while false hides only this panel.
    /// </summary>
    public void OpenMenuBackground(bool theOpen)
    {
        if (theOpen == true)
        {
            CloseAll();
            MenuOpen(true, itsPanelMenuBackground, null, false);
        }
        else
        {
            MenuOpen(false, itsPanelMenuBackground, null);
        }
    }

    /// <summary>
    /// The console is switched with SetActive directly rather than through MenuOpen, so no input
    /// lock, flip count or open and close events go with it.
    /// </summary>
    public void OpenMenuDebug(bool theOpen)
    {
        if (theOpen == true)
        {
            CloseAll();
            _debugConsole.SetActive(true);
        }
        else
        {
            _debugConsole.SetActive(false);
        }
    }

    public void OpenMenuWait(bool theOpen)
    {
        if (theOpen == true)
        {
            CloseAll();
            MenuOpen(true, itsPanelMenuWait, null, false);
        }
        else
        {
            MenuOpen(false, itsPanelMenuWait, null);
        }
    }

    public void OpenMenuBuy(bool theOpen)
    {
        if (theOpen == true)
        {
            CloseAll();
            MenuOpen(true, itsPanelMenuBuy, null, false);
        }
        else
        {
            MenuOpen(false, itsPanelMenuBuy, null);
        }
    }

    public void OpenMenuDecks(bool theOpen)
    {
        if (theOpen == true)
        {
            CloseAll();
            MenuOpen(true, itsPanelMenuDecks, null, false);
        }
        else
        {
            MenuOpen(false, itsPanelMenuDecks, null);
        }
    }

    /// <summary>
    /// The null check comes before the branch, so closing with an unassigned panel logs the error
    /// too.
    /// </summary>
    public void OpenMenuMain(bool theOpen)
    {
        // The main menu is the data-driven generated menu. Opening it is equivalent
        // to opening the generated tree at its root.
        if (itsPanelGeneratedMenu == null)
        {
            Debug.LogError("[TTGuiMenuManager] itsPanelGeneratedMenu is not assigned.");
            return;
        }

        if (theOpen == true)
        {
            OpenMenuGenerated("main");
        }
        else
        {
            MenuOpen(false, itsPanelGeneratedMenu, null);
        }
    }

    public void OpenMenuGenerated(string thePath, bool theOpen = true)
    {
        if (itsPanelGeneratedMenu == null)
        {
            Debug.LogError("[TTGuiMenuManager] itsPanelGeneratedMenu is not assigned.");
            return;
        }

        if (theOpen == true)
        {
            CloseAll();
            // The panel is made active before OpenRoot is called, so the builder fills a hierarchy
            // that is already active.
            MenuOpen(true, itsPanelGeneratedMenu, null, false);

            TTGuiMenuBuilder builder = itsPanelGeneratedMenu.GetComponent<TTGuiMenuBuilder>();
            if (builder != null)
            {
                builder.OpenRoot(thePath);
            }
            else
            {
                Debug.LogError(
                    "[TTGuiMenuManager] itsPanelGeneratedMenu has no TTGuiMenuBuilder component.");
            }
        }
        else
        {
            MenuOpen(false, itsPanelGeneratedMenu, null);
        }
    }

    // Opens the data-driven menu anchored to a GUI button.
    public void OpenMenuGenerated(string thePath, RectTransform anchor)
    {
        if (itsPanelGeneratedMenu == null)
        {
            Debug.LogError("[TTGuiMenuManager] itsPanelGeneratedMenu is not assigned.");
            return;
        }

        CloseAll();
        MenuOpen(true, itsPanelGeneratedMenu, null, false);

        TTGuiMenuBuilder builder = itsPanelGeneratedMenu.GetComponent<TTGuiMenuBuilder>();
        if (builder != null)
        {
            builder.OpenRoot(thePath, anchor);
        }
        else
        {
            Debug.LogError(
                "[TTGuiMenuManager] itsPanelGeneratedMenu has no TTGuiMenuBuilder component.");
        }
    }

    // Re-open the generated menu at its current path. Returns false if there is
    // no current path to go back to.
    public bool ReturnToGeneratedMenu()
    {
        // Returns false without closing any menu when the panel, the builder or a current path is
        // missing.
        if (itsPanelGeneratedMenu == null)
            return false;

        TTGuiMenuBuilder builder = itsPanelGeneratedMenu.GetComponent<TTGuiMenuBuilder>();
        if (builder == null || string.IsNullOrEmpty(builder.CurrentPath))
            return false;

        CloseAll();
        MenuOpen(true, itsPanelGeneratedMenu, null, false);
        // OpenAt reopens the builder at its stored path instead of starting again from a root.
        builder.OpenAt(builder.CurrentPath);
        return true;
    }

    // Opens the generated main menu after a short delay.
    public void OpenMenuMainDelayed()
    {
        // The coroutine runs on this component, so disabling the object before the delay ends
        // cancels the open.
        StartCoroutine(OpenMainDelayed());
    }

    System.Collections.IEnumerator OpenMainDelayed()
    {
        // WaitForSeconds counts scaled time, so with Time.timeScale at 0 the menu does not open.
        yield return new WaitForSeconds(0.05f);
        OpenMenuMain(true);
    }

    /// <summary>
    /// Separate from OpenMenuDebug: this shows itsPanelMenuDebug through MenuOpen, with input
    /// locking and events.
    /// </summary>
    public void OpenDebugMenu(bool theOpen)
    {
        if (theOpen == true)
        {
            CloseAll();
            MenuOpen(true, itsPanelMenuDebug, null, false);
        }
        else
        {
            MenuOpen(false, itsPanelMenuDebug, null);
        }
    }

    public bool GetIsWelcomeMenuOpened()
    {
        return itsPanelMenuWelcome.activeInHierarchy;
    }

    public bool GetIsBuyMenuOpened()
    {
        return itsPanelMenuBuy.activeInHierarchy;
    }

    public void OpenMenuWelcome(bool theOpen)
    {
        if (theOpen == true)
        {
            CloseAll();
            MenuOpen(true, itsPanelMenuWelcome, null, false);
        }
        else
        {
            MenuOpen(false, itsPanelMenuWelcome, null);
        }
    }

    public void OpenMenuVideoLength(bool theOpen)
    {
        if (theOpen == true)
        {
            CloseAll();
            MenuOpen(true, itsPanelVideoLength, null, false);
        }
        else
        {
            MenuOpen(false, itsPanelVideoLength, null);
        }
    }

    public void OpenMenuCredits(bool theOpen)
    {
        if (theOpen == true)
        {
            CloseAll();
            MenuOpen(true, itsPanelMenuCredits, null, false);
        }
        else
        {
            MenuOpen(false, itsPanelMenuCredits, null);
        }
    }

    public void OpenMenuYesNo(bool theOpen, string theText, System.Action theEventYes, System.Action theEventNo, bool localize = true)
    {
        // theText is used as a key in the "General Localization Table" unless localize is false.
        if (localize == true)
        {
            AsyncOperationHandle<string> stringOperation = UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase.GetLocalizedStringAsync(
            "General Localization Table",
            theText);

            // A lookup that finishes at once replaces the key before the dialog shows, so no later
            // text swap is needed.
            if (stringOperation.IsDone)
            {
                theText = stringOperation.Result;
            }
            else
            {
                // If the lookup is still running, the dialog first shows the key and its text is
                // replaced once the lookup completes.
                stringOperation.Completed += (op) =>
                {
                    theText = op.Result;
                    if (theOpen == true)
                        itsPanelMenuYesNo.GetComponentInChildren<TTGuiMenuYesNo>(true).SetText(theText);
                };
            }
        }


        if (theOpen == true)
        {
            // Text and callbacks are set before the panel is activated, so TTGuiMenuYesNo.OnEnable
            // sees the new callbacks when it lays out its buttons.
            CloseAll();

            TTGuiMenuYesNo yesNo = itsPanelMenuYesNo.GetComponentInChildren<TTGuiMenuYesNo>(true);
            yesNo.SetText(theText);
            yesNo.SetEventYes(theEventYes);
            yesNo.SetEventNo(theEventNo);

            MenuOpen(true, itsPanelMenuYesNo, null, false);
        }
        else
        {
            MenuOpen(false, itsPanelMenuYesNo, null);
        }
    }

    public void HandleEventButtonAddLayer(TTGuiButton theButton, UnityEngine.EventSystems.PointerEventData theData)
    {
        CloseAll();

        // Switches animation mode back to paint mode before the layer is created.
        if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
        {
            itsData.SetGuiMode(TTData.eGuiMode.ePaint, true);
        }

        itsData.CreateNewLayer();
    }
    public void HandleEventButtonAddViewport(TTGuiButton theButton, UnityEngine.EventSystems.PointerEventData theData)
    {
        CloseAll();

        itsData.SetGuiMode(TTData.eGuiMode.eAnimation, true);

        // Fresh GUIDs give each new viewport, its camera and its background picture distinct IDs
        // on every press.
        System.Guid nodeID           = System.Guid.NewGuid();
        System.Guid camID            = System.Guid.NewGuid();
        System.Guid backgroundPictID = System.Guid.NewGuid();

        TTDrawCommandNodeCreateViewport node = new TTDrawCommandNodeCreateViewport();
        // Canvas resolution and aspect come from the current settings, and the viewport is created
        // with no display assigned.
        node.Init(nodeID, camID, backgroundPictID,
                  Vector3.zero, 1.0f, Quaternion.identity, 0.0f, 1.0f, 1.0f,
                  TTGlobals.GetSettingCanvasResolution(), TTGlobals.GetSettingCanvasAspect(),
                  0, 0,
                  TTSceneGraphViewportManager.itsDisplayIDNone);

        // The viewport is queued as a draw command in the data store rather than built directly
        // here.
        itsDataStore.AddDrawCommand(node);
    }

    public void HandleFPSCounterFullscreen(bool active)
    {
        itsPanelFPSCounter.GetComponent<TTFPSGuiController>().HandleFullScreen(active);
    }

    /// <summary>
    /// MenuOpen returns early for panels that are already hidden, so only panels that were visible
    /// raise EventMenuClose and release input locks.
    /// </summary>
    public void CloseAll()
    {
        MenuOpen(false, itsPanelMenuBackground, null);

        // In animation mode the camera background is reset to black even when no menu was open.
        if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
            itsCameraManager.SetBackgroundColor(Color.black);

        MenuOpen(false, itsPanelMenuDecks, null);
        MenuOpen(false, itsPanelMenuWelcome, null, true); // hide dropdowns
        MenuOpen(false, itsPanelGeneratedMenu, null);
        MenuOpen(false, itsPanelMenuCredits, null, true); // hide dropdowns

        MenuOpen(false, itsPanelMenuYesNo, null, true); // hide dropdowns

        MenuOpen(false, itsPanelMenuBuy, null, true); // hide dropdowns
        MenuOpen(false, itsPanelMenuDebug, null);
        MenuOpen(false, itsPanelMenuWait, null, true); // hide dropdowns
        MenuOpen(false, itsPanelMenuCustomCanvasResolution, null, true); // hide dropdowns
        MenuOpen(false, itsPanelVideoLength, null, true); // hide dropdowns

        MenuOpen(false, itsPanelVideoLengthInput, null, true); // hide dropdowns
        // Called after all the panel closes.
        CloseOlderMenus();
    }

    void MenuOpen(bool theOpen, GameObject theMenuPanel, int? thePointerID, bool theHideDropdowns = false)
    {
        // Unassigned panels are skipped, so optional panels can be left empty in the inspector.
        if (theMenuPanel == null)
            return;

        // A call that matches the current state returns before any flip note, lock change or
        // event, so each of those matches a real show or hide.
        if (theOpen == theMenuPanel.activeInHierarchy)
            return;

        if(theOpen == true)
        {
            // The freeze component is added on the first open of a panel and stays on it
            // afterwards.
            if(theMenuPanel.GetComponent<TTGuiMenuFlipFreeze>() == null)
            {
                theMenuPanel.AddComponent<TTGuiMenuFlipFreeze>();
            }
            TTGuiMenuFlip.NoteMenuOpened();
        }
        else
        {
            TTGuiMenuFlip.NoteMenuClosed();
        }

        if (theOpen == true)
        {
            // An open with hideDropdowns true locks the inspector and dropdowns; otherwise it
            // enables the click-anywhere button and the controls lock.
            if (theHideDropdowns == true)
            {
                itsTTGui.ActivatePanelLockInspectorAndDropdowns(true);
            }
            else
            {
                itsTTGui.ActivateButtonClickAnywhere(true);
                itsTTGui.ActivatePanelLockControls(true);
            }

            // The panel is activated after the locks are set and before EventMenuOpen is raised.
            theMenuPanel.SetActive(true);

            if(EventMenuOpen != null) EventMenuOpen(false);
        }
        else
        {
            theMenuPanel.SetActive(false);

            if(EventMenuClose != null) EventMenuClose();

            // A close with hideDropdowns true also releases the inspector and dropdown lock; both
            // kinds of close turn off the click-anywhere button and the controls lock.
            if (theHideDropdowns == true)
            {
                itsTTGui.ActivatePanelLockInspectorAndDropdowns(false);
                itsTTGui.ActivateButtonClickAnywhere(false);
                itsTTGui.ActivatePanelLockControls(false);
            }
            else
            {
                itsTTGui.ActivateButtonClickAnywhere(false);
                itsTTGui.ActivatePanelLockControls(false);
            }

        }
    }

    void HandleSettingsChanged(TTSetting theSetting)
    {
        if(theSetting == TTSetting.ShowFPSCounter)
        {
            ShowFPSCounter(TTGlobals.GetSetting(TTSetting.ShowFPSCounter));
        }

    }

    /// <summary>
    /// Pairs with the subscription in Initialize, so the settings source keeps no handler on a
    /// destroyed manager.
    /// </summary>
    private void OnDestroy()
    {
        TTGlobals.Debug.Unsubscribe(HandleSettingsChanged);

    }

    public void ShowFPSCounter(bool active)
    {
        itsPanelFPSCounter.SetActive(active);
    }
    /// <summary>
    /// forcePaintMode is passed through to the counter's controller, and Start uses it before any
    /// mode is set.
    /// </summary>
    public void UpdateFPSCounterPosition(bool forcePaintMode = false)
    {
        itsPanelFPSCounter.GetComponent<TTFPSGuiController>().UpdatePosition(forcePaintMode);
    }
    public TTGuiMenuYesNo GetPanelMenuYesNo()
    {
        return itsPanelMenuYesNo.GetComponent<TTGuiMenuYesNo>();
    }

    /// <summary>
    /// Only switches server mode on: releasing the button while it is untoggled leaves the setting
    /// unchanged.
    /// </summary>
    void HandlePanelMenuSettingsButtonServerModeReleased(TTGuiButton theButton, UnityEngine.EventSystems.PointerEventData theData)
    {
        if (itsPanelMenuSettingsButtonServerMode.GetToggled() == true)
        {
            TTGlobals.SetSettingIsServer(true);
        }
    }


}
