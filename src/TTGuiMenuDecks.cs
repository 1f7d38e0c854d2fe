/*
 * Builds and maintains a deck menu panel with one row button per deck, plus header controls for
 * adding decks and choosing the save folder. On first start, EnsureProgrammaticLayout replaces the
 * authored scroll view with a runtime header, scroll list and footer. Every deck-list change or
 * re-enable then goes through RefreshButtons, which sorts the decks, rebuilds the rows and
 * registers them with the scroll view and toggle group. ResizeMenu then fits the viewport and the
 * panel to at most itsMaxEntries visible rows. Deck creation only opens for pro purchasers and
 * hands the chosen name to EventCreateDeck subscribers.
 */
using KGF;
using KMF;
using KMH.Explorer;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using Tortavel;


public class TTGuiMenuDecks : TTGuiControl
{
  public GameObject   itsIconPro;
  public System.Action EventClosed;
  public System.Action<string> EventCreateDeck;
  public TTGuiButton  itsButtonAddDeck;
  public TTGuiButton  itsButtonSavePath;
  public RectTransform itsRectTransformMenu;
  private TTGuiToggleGroup             itsToggleGroup;
  private IInputPanel                  itsPanelInput;

  public TTGuiButtonDeckMenuEntry      itsButtonTemplate;
  public RectTransform                 itsRectTransformScrollview;
  public RectTransform                 itsRectTransformScrollviewContent;
  public RectTransform                 itsRectTransformFooter;
  public TTGuiScrollRect               itsScrollRect;
  private TTGuiScrollViewDecks         itsScrollviewDecks;
  private IMessageSystem               itsMessageSystem;
  public Scrollbar                     itsScrollbar;
  private List<TTGuiButtonDeckMenuEntry> itsButtons = new List<TTGuiButtonDeckMenuEntry>();
  /// <summary>
  /// Cap on visible rows; the menu stops growing at this count, and any further decks are reached
  /// by scrolling.
  /// </summary>
  public int                             itsMaxEntries = 7;

  // Matches the editor HeaderContainer preferredHeight (170).
  private const float kHeaderHeight = 170f;
  /// <summary>
  /// Guards EnsureProgrammaticLayout so the layout is built at most once. It is set before the menu
  /// check, so a missing menu rect also counts as built.
  /// </summary>
  private bool  _layoutBuilt;
  private TTDeckList itsDeckList;
  private TTGuiDeckItems itsGuiDeckItems;
  private ISpriteManager itsSpriteManager;
  private TTFileIO itsFileIO;
  private IIAPManager itsIAPManager;
  private LayoutElement _viewportLayoutElement;
  private LayoutElement _footerLayoutElement;
  private VerticalLayoutGroup _rowsVlg;

  /// <summary>
  /// Fallback deck name for the new-deck dialogue. It is overwritten by the localized lookup in
  /// StartNewDeckDialogue, possibly after the panel has already opened.
  /// </summary>
  string itsLocalizedDefaultDeckName = "New Deck";
  // Use this for initialization

  public override void OnGuiStarted()
  {
    base.OnGuiStarted();

    // Runs first because it swaps itsScrollRect and itsRectTransformScrollviewContent for the
    // built list. The scroll view lookup and every RefreshButtons call below read those swapped
    // references.
    EnsureProgrammaticLayout();

    itsButtonAddDeck.EventTap += HandleEventButtonAddDeckReleased;
    itsButtonSavePath.EventTap += HandleEventButtonSavePathReleased;

    itsDeckList = KGFAccessor.GetObject<TTDeckList>();
    itsPanelInput = Locator.Resolve<IInputPanel>();
    itsFileIO = KGFAccessor.GetObject<TTFileIO>();
    itsDeckList.EventDecksChanged += HandleDeckChange;

    itsScrollviewDecks = itsScrollRect.GetComponent<TTGuiScrollViewDecks>();

    itsMessageSystem = Locator.Resolve<IMessageSystem>();
    itsSpriteManager = Locator.Resolve<ISpriteManager>();

    itsGuiDeckItems = KGFAccessor.GetObject<TTGuiDeckItems>();
    itsIAPManager = Locator.Resolve<IIAPManager>();

    // Starts from an empty list. This clears any rows, clears the deck item view through the empty
    // branch, and sizes the menu for zero rows.
    RefreshButtons(new List<TTDeck>(), null);
  }
  private void HandleEventButtonSavePathReleased(object button, PointerEventData data)
  {

    string aCurrentDirectory = TTGlobals.GetSettingDeckSavePath();
    // Single-folder selection; a cancelled dialog yields an empty array, which becomes an empty
    // folder string below.
    string[] aPath = SFB.StandaloneFileBrowser.OpenFolderPanel("Deck Save Location", aCurrentDirectory, false);

    string folder = (aPath.Length > 0) ? aPath[0] : "";
    if (!string.IsNullOrEmpty(folder))
    {
      // Store the new path
      TTGlobals.SetSettingDeckSavePath(folder);

      // Load the Decks from the new directory; this also creates a Deck if empty
      itsFileIO.LoadDecksFromFile();

      // Jump inside the newest created Deck
      int decksCount = itsDeckList.GetDecks().Count;
      if (decksCount > 0)
      {
        // Takes the last element in the order GetDecks returns, before any sorting by
        // RefreshButtons.
        itsDeckList.GetDecks()[decksCount - 1].SetSelected();
        // Passing false refreshes the rows with none toggled, because the selected deck given to
        // RefreshButtons is null.
        HandleDeckChange(false);
      }
      else
      {
        // With no decks found, opens the naming dialogue, which only appears for pro purchasers.
        StartNewDeckDialogue();
      }
    }
    else
    {
      Debug.Log("No or invalid path chosen!");
    }
  }

  /// <summary>
  /// Shows the pro icon only while pro is not purchased. It does nothing while the IAP manager is
  /// unresolved, as when OnEnable runs before OnGuiStarted.
  /// </summary>
  private void UpdateIconPro()
{
    if (itsIAPManager == null)
    {
      return;
    }

  itsIconPro.SetActive(!itsIAPManager.IsPurchasedPro);


}

  private void HandleDeckChange()
  {
    StartCoroutine(HandleDeckChangeDelayed());
  }

  /// <summary>
  /// Deferred refresh: after the frame ends it toggles the last opened deck's row and scrolls the
  /// list back to the top.
  /// </summary>
  private IEnumerator HandleDeckChangeDelayed()
  {

    // Wait for end of frame to ensure that all dependencies are updated
    yield return new WaitForEndOfFrame();

    // Get all decks
    List<TTDeck> aDecks = itsDeckList.GetDecks();

    // Find last selected deck
    TTDeck aDeck = itsDeckList.GetDeckWithID(itsDeckList.GetLastOpenedDeckID());

    RefreshButtons(aDecks, aDeck, true);
  }

  /// <summary>
  /// Synchronous refresh; reselectLast picks whether the last opened deck's row is toggled or no
  /// row is.
  /// </summary>
  private void HandleDeckChange(bool reselectLast)
  {
    // Get all decks
    List<TTDeck> aListOfDeck = itsDeckList.GetDecks();

    if (reselectLast)
    {
      TTDeck aLastDeck = itsDeckList.GetDeckWithID(itsDeckList.GetLastOpenedDeckID());
      RefreshButtons(aListOfDeck, aLastDeck);
    }
    else
    {
      RefreshButtons(aListOfDeck, null);
    }

  }

  /// <summary>
  /// Destroys every existing row and rebuilds one per deck, so repeated calls never leave stale
  /// rows. The sort runs in place on the caller's list, which callers such as OnEnable rely on to
  /// match indices to rows.
  /// </summary>
  public void RefreshButtons(List<TTDeck> theListOfDeck, TTDeck theSelectedDeck, bool scrollToTop = false)
  {
    theListOfDeck.Sort(SortDecks);

    // Destroy buttons
    foreach (TTGuiButtonDeckMenuEntry aButton in itsButtons)
    {
      Destroy(aButton.gameObject);
    }
    itsButtons.Clear();

    itsScrollviewDecks.ClearButtons();

    // Fetched on every call; the toggle group sits on this same GameObject.
    itsToggleGroup = GetComponent<TTGuiToggleGroup>();
    itsToggleGroup.ClearButtons();

    // Authored DecksButtonEntry sizeDelta.y (avoid preferred=0 → auto pixel height / huge gaps).
    float aEntryHeight = itsButtonTemplate.GetComponent<RectTransform>().sizeDelta.y;
    int aNumberOfButtons = 0;

    // An empty list still reaches ResizeMenu with zero rows, but the deck item view is cleared
    // first.
    if (theListOfDeck.Count == 0)
    {
      Debug.Log("No decks in directory!");

      itsGuiDeckItems.RefreshButtons(null, false);
    }

    foreach (TTDeck aDeck in theListOfDeck)
    {

      TTGuiButtonDeckMenuEntry aButton = Instantiate(itsButtonTemplate);
      TTLifecycle.StartGuiControl(aButton);
      aButton.gameObject.SetActive(true);
      aButton.SetDeck(aDeck);
      aButton.SetScrollRect(itsScrollRect);
      // Reference comparison; a null or absent selected deck leaves every row untoggled.
      if (aDeck == theSelectedDeck)
      {
        aButton.SetToggled(true);
      }

      // Handling of touch input
      aButton.EventTap += HandleEventButtonDeckReleased;

      RectTransform aMenuButtonRectTransform = aButton.gameObject.GetComponent<RectTransform>();
      // Passing false keeps the template's local layout values instead of preserving world
      // position. Scale and local z are reset afterward so rows render flat inside the content.
      aMenuButtonRectTransform.SetParent(itsRectTransformScrollviewContent, false);
      KGFUtility.SetScaleRecursively(aMenuButtonRectTransform, Vector3.one);
      KGFUtility.SetLPZ(aMenuButtonRectTransform, 0.0f);
      LayoutElement aLayoutElement = aButton.gameObject.GetComponent<LayoutElement>();
      if (aLayoutElement == null)
      {
        aLayoutElement = aButton.gameObject.AddComponent<LayoutElement>();
      }
      // Pins each row to the template height; a value of -1 means this element sets no flexible
      // size, so the layout group cannot stretch the rows.
      aLayoutElement.preferredHeight = aEntryHeight;
      aLayoutElement.minHeight = aEntryHeight;
      aLayoutElement.flexibleWidth = -1f;
      aLayoutElement.flexibleHeight = -1f;
      itsButtons.Add(aButton);

      itsScrollviewDecks.AddButton(aButton);
      itsToggleGroup.AddButton(aButton);
      ++aNumberOfButtons;

    }
    // Viewport and menu sizes depend on the row count, so resizing must follow the rebuild.
    ResizeMenu(aNumberOfButtons);

    if (scrollToTop)
    {
      ScrollToTop();
    }
  }

  /// <summary>
  /// Resets the built scroll list to its first row through the shared list builder.
  /// </summary>
  public void ScrollToTop()
  {
    TTGuiMenuScrollListBuilder.ScrollList aScroll = default(TTGuiMenuScrollListBuilder.ScrollList);
    aScroll.ScrollRect = itsScrollRect;
    aScroll.RowsContent = itsRectTransformScrollviewContent;
    TTGuiMenuScrollListBuilder.ResetScrollToTop(in aScroll);
  }

  /// <summary>
  /// Refreshes and scrolls to the selected deck whenever the panel is shown, but only after
  /// OnGuiStarted has resolved the deck list.
  /// </summary>
  protected override void OnEnable()
  {
    base.OnEnable();

    UpdateIconPro();

    if (itsDeckList == null)
    {
      return;
    }

    List<TTDeck> aListOfDeck = itsDeckList.GetDecks();

    TTDeck aSelectedDeck = itsDeckList.GetDeckWithID(itsDeckList.GetLastOpenedDeckID());
    if (aSelectedDeck == null)
    {
      // Falls back to GetMyDeck and saves its ID as the last selection. If neither deck exists, no
      // refresh happens.
      aSelectedDeck = itsDeckList.GetMyDeck();
      if (aSelectedDeck == null)
      {
        return;
      }

      itsDeckList.SetLastSelectedDeckID(aSelectedDeck.itsID);
    }

    RefreshButtons(aListOfDeck, aSelectedDeck);

    // aListOfDeck has already been sorted in place by RefreshButtons, so this index matches the
    // row order. It is -1 if the deck is not in the list.
    int aIndex = aListOfDeck.FindIndex((TTDeck a) => { return a == aSelectedDeck; });
    Debug.Log("Selected Deck index: " + aIndex);
    ScrollToSelectedDeck(aIndex);
  }

  /// <summary>
  /// Decks whose IsMyDeck is false come first, then decks marked IsMyDeck; each group is ordered by
  /// ascending GetOrder. For example, orders 3 (my deck), 2 and 1 sort to 1, 2, then 3.
  /// </summary>
  private int SortDecks(TTDeck theItem1, TTDeck theItem2)
  {
    if (theItem1.IsMyDeck != theItem2.IsMyDeck)
    {
      if (theItem1.IsMyDeck == false)
      {
        return -1;
      }
      else
      {
        return 1;
      }
    }
    else
    {
      return theItem1.GetOrder().CompareTo(theItem2.GetOrder());
    }
  }

  /// <summary>
  /// Example with entry height 100 and itsMaxEntries 7. Ten decks give a 700 viewport, 1000 total
  /// content and a menu height of 170 + 700 + 0 = 870. Three decks give 300, 300 and 470.
  /// </summary>
  private void ResizeMenu(int theNumberOfButtons)
  {
    float aEntryHeight = itsButtonTemplate.GetComponent<RectTransform>().sizeDelta.y;

    // After the runtime layout is built, this reads the footer element, whose preferred height is
    // 0. The authored footer height is only used if the layout was never built.
    float aFooterHeight = _footerLayoutElement != null
      ? _footerLayoutElement.preferredHeight
      : (itsRectTransformFooter != null ? itsRectTransformFooter.sizeDelta.y : 0f);

    int aVisibleRows = itsMaxEntries;
    if (theNumberOfButtons < itsMaxEntries)
    {
      aVisibleRows = theNumberOfButtons;
    }

    // Exact scroll viewport height: visible rows only.
    float aViewportHeight = aVisibleRows * aEntryHeight;
    // Total logical content height for scrollbar / overflow math (all deck entries).
    float aDecksTotalHeight = theNumberOfButtons * aEntryHeight;
    float aScrollViewHeight = kHeaderHeight + aViewportHeight + aFooterHeight;

    if (_viewportLayoutElement != null)
    {
      _viewportLayoutElement.preferredHeight = aViewportHeight;
      _viewportLayoutElement.minHeight = aViewportHeight;
    }

    TTGuiMenuScrollListBuilder.ScrollList aScroll = default(TTGuiMenuScrollListBuilder.ScrollList);
    aScroll.ScrollRect = itsScrollRect;
    aScroll.RowsVlg = _rowsVlg;
    aScroll.RowsContent = itsRectTransformScrollviewContent;
    // Passes total content height against viewport height, so the builder can tell whether the
    // rows overflow; in the ten-deck example, 1000 exceeds 700.
    TTGuiMenuScrollListBuilder.ApplyOverflowState(in aScroll, aDecksTotalHeight, aViewportHeight);

    // Only the height changes; the menu keeps its authored width.
    itsRectTransformMenu.sizeDelta = new Vector2(itsRectTransformMenu.sizeDelta.x, aScrollViewHeight);
  }


  /// <summary>
  /// Notifies EventClosed subscribers every time the panel is disabled, before the base class
  /// handles the disable.
  /// </summary>
  protected override void OnDisable()
  {
    if (EventClosed != null)
    {
      EventClosed();
    }

    base.OnDisable();
  }
  private void HandleEventButtonDeckReleased(object theObject, PointerEventData theData)
  {
    // RefreshButtons, ScrollToSelectedDeck and more are executed from the OnEnable() above...
    TTGuiButtonDeckMenuEntry aButtonMenuEntries = theObject as TTGuiButtonDeckMenuEntry;
    // Assumes the sender is a deck row; only the selection changes here.
    aButtonMenuEntries.GetDeck().SetSelected();

  }
  private void StartNewDeckDialogue()
  {
    // Without a resolved IAP manager or a pro purchase, no dialogue opens.
    if (itsIAPManager != null && itsIAPManager.IsPurchasedPro == true)
    {
      // Use the shared localized string database so that all tables are accounted for
      AsyncOperationHandle<string> aJapaneseString =
          LocalizationSettings.StringDatabase.GetLocalizedStringAsync(
              (TableReference)"General Localization Table",
              (TableEntryReference)"M_NewDeck"
          );
      // A lookup that already finished supplies the name immediately. Otherwise the callback
      // updates the field later, so the panel opened below may still show the previous default.
      if (aJapaneseString.IsDone)
      {
        itsLocalizedDefaultDeckName = aJapaneseString.Result;
      }
      else
      {
        aJapaneseString.Completed += (op) =>
        {
          itsLocalizedDefaultDeckName = op.Result;
        };
      }

      // Handlers are added each time the dialogue opens and removed by both the cancel and finish
      // handlers, so repeated dialogues do not stack subscriptions.
      itsPanelInput.EventFinishedInput += HandleEventPanelDeckRenameFinishedInput;
      itsPanelInput.EventCanceledInput += HandleEventInputCanceled;

      itsPanelInput.Open(itsSpriteManager.GetSpriteDeck(), itsLocalizedDefaultDeckName , "M_EnterDeckName", "M_EnterDeckName", false);
    }
  }

  private void HandleEventButtonAddDeckReleased(object theObject, PointerEventData theData)
  {
    // Non-pro users, including the case where the IAP manager is unresolved, get a message instead
    // of the dialogue.
    if (itsIAPManager == null || itsIAPManager.IsPurchasedPro != true)
    {
      // Pro feature: inform the user rather than a silent no-op.
      itsMessageSystem?.ShowVelrenoProMessage("MSG_VelrenoProFeature");
      return;
    }
    StartNewDeckDialogue();
  }

  private void HandleEventInputCanceled()
  {
    itsPanelInput.EventFinishedInput -= HandleEventPanelDeckRenameFinishedInput;
    itsPanelInput.EventCanceledInput -= HandleEventInputCanceled;
  }

  /// <summary>
  /// Handles deck creation from the New Deck input panel.
  /// If the player submitted an empty name, the localized "New Deck" is used.
  /// </summary>
  private void HandleEventPanelDeckRenameFinishedInput(string name)
  {
    // If the player didn't type anything or kept the placeholder text,
    // use the localized default name for the created deck.
    var placeholder = itsPanelInput != null ? itsPanelInput.GetPlaceholderText() : null;
    // Both an empty entry and an entry equal to the panel's placeholder fall back to the localized
    // default.
    if (string.IsNullOrEmpty(name) || name == placeholder)
    {
      name = itsLocalizedDefaultDeckName;
    }

    // The deck is not created here; creation is left to EventCreateDeck subscribers.
    EventCreateDeck?.Invoke(name);

    itsPanelInput.EventFinishedInput -= HandleEventPanelDeckRenameFinishedInput;
    itsPanelInput.EventCanceledInput -= HandleEventInputCanceled;
  }

  /// <summary>
  /// Builds the menu layout at runtime (header row, scroll list, footer) and hides the authored
  /// scroll view, footer and scrollbar that the new layout replaces.
  /// </summary>
  private void EnsureProgrammaticLayout()
  {
    if (_layoutBuilt)
    {
      return;
    }

    _layoutBuilt = true;

    if (itsRectTransformMenu == null)
    {
      return;
    }

    var footerGame = itsRectTransformFooter != null ? itsRectTransformFooter.gameObject : null;
    var oldScrollTransform = itsRectTransformScrollview != null ? itsRectTransformScrollview.gameObject : null;
    var oldScrollBar = itsScrollbar != null ? itsScrollbar.gameObject : null;
    int aMenuLayer = itsRectTransformMenu.gameObject.layer;

    // The container stretches over the whole menu rect. Its vertical layout group stacks header,
    // list and footer from the top, sizing each from its LayoutElement without expanding heights.
    var contentGo = new GameObject("ProgrammaticContent", typeof(RectTransform), typeof(VerticalLayoutGroup)) { layer = aMenuLayer };
    var contentRt = (RectTransform)contentGo.transform;
    contentRt.SetParent(itsRectTransformMenu, false);
    contentRt.anchorMin = new Vector2(0f, 0f);
    contentRt.anchorMax = new Vector2(1f, 1f);
    contentRt.pivot = new Vector2(0.5f, 0.5f);
    contentRt.offsetMin = Vector2.zero;
    contentRt.offsetMax = Vector2.zero;

    var contentLayout = contentGo.GetComponent<VerticalLayoutGroup>();
    contentLayout.childControlWidth = true;
    contentLayout.childControlHeight = true;
    contentLayout.childForceExpandWidth = true;
    contentLayout.childForceExpandHeight = false;
    contentLayout.childAlignment = TextAnchor.UpperCenter;
    contentLayout.padding = new RectOffset(0, 0, 0, 0);
    contentLayout.spacing = 0f;

    var headerGo = new GameObject("Header", typeof(RectTransform), typeof(LayoutElement)) { layer = aMenuLayer };
    var headerRt = (RectTransform)headerGo.transform;
    headerRt.SetParent(contentRt, false);
    LayoutElement headerLayout = headerGo.GetComponent<LayoutElement>();
    // Same height that ResizeMenu adds for the header, so the two stay consistent.
    headerLayout.preferredHeight = kHeaderHeight;
    headerLayout.flexibleHeight = -1f;

    // Moves the authored header controls under the new header; any that are unassigned are
    // skipped.
    if (itsButtonAddDeck != null)
    {
      itsButtonAddDeck.transform.SetParent(headerRt, false);
    }
    if (itsIconPro != null)
    {
      itsIconPro.transform.SetParent(headerRt, false);
    }
    if (itsButtonSavePath != null)
    {
      itsButtonSavePath.transform.SetParent(headerRt, false);
    }

    // Creates the viewport, row content and scroll rect under the container. The scroll view
    // component type is passed in so the lookup in OnGuiStarted can find it on the scroll rect.
    TTGuiMenuScrollListBuilder.ScrollList _listPanel = TTGuiMenuScrollListBuilder.Build(
      contentRt, "DecksRowsViewport", "DecksRowsContent", typeof(TTGuiScrollViewDecks));
    _viewportLayoutElement = _listPanel.ViewportLayout;
    _rowsVlg = _listPanel.RowsVlg;

    var footerGo = new GameObject("Footer", typeof(RectTransform), typeof(LayoutElement)) { layer = aMenuLayer };
    var footerRt = (RectTransform)footerGo.transform;
    footerRt.SetParent(contentRt, false);
    _footerLayoutElement = footerGo.GetComponent<LayoutElement>();
    // A zero-height footer, which ResizeMenu then reads as adding no height.
    _footerLayoutElement.preferredHeight = 0f;
    _footerLayoutElement.flexibleHeight = -1f;

    if (oldScrollTransform != null)
    {
      oldScrollTransform.SetActive(false);
    }
    if (footerGame != null && footerGame != footerGo)
    {
      footerGame.SetActive(false);
    }

    // Hide the authored scrollbar unless it is the one the built scroll list uses.
    if (oldScrollBar != null)
    {
      if (_listPanel.Scrollbar == null || oldScrollBar != _listPanel.Scrollbar.gameObject)
      {
        oldScrollBar.SetActive(false);
      }
    }

    // Repoints the public references at the built list so refreshes, resizing and scrolling all
    // target it rather than the hidden authored objects.
    itsRectTransformScrollview = _listPanel.Viewport;
    itsRectTransformScrollviewContent = _listPanel.RowsContent;
    itsRectTransformFooter = footerRt;
    itsScrollRect = _listPanel.ScrollRect;
    itsScrollbar = _listPanel.Scrollbar;

  }

  /// <summary>
  /// Uses the row count and the visible-row cap so the builder can place the given row within the
  /// visible window; the index comes from the sorted list in OnEnable.
  /// </summary>
  private void ScrollToSelectedDeck(int index)
    {
        TTGuiMenuScrollListBuilder.ScrollList aScroll = default(TTGuiMenuScrollListBuilder.ScrollList);
        aScroll.ScrollRect = itsScrollRect;
        aScroll.RowsContent = itsRectTransformScrollviewContent;
        TTGuiMenuScrollListBuilder.ScrollToRow(in aScroll, index, itsButtons.Count, itsMaxEntries);
    }

}
