/*
 * Drives the panel that lists the selected deck's items. It restores the last opened deck at start
 * and reopens the item list whenever the deck list reports a selection or content change. Through
 * the add button, it turns the scene graph's current selection into a new deck item. The file
 * reader's finish event is wired in KGFAwake and every other handler in OnGuiStarted, so Init can
 * run before the scene graph is known. Most events end in AdaptButtonState, the shared refresh
 * that sizes the scroll view, shows or hides pro controls and enables the add button.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class TTGuiPanelDecks : TTGuiControl
{
    public System.Action EventMenuOpen;
    IMessageSystem itsMessageSystem;
    TTSceneGraph itsSceneGraph;
    TTGuiMenuManager itsMenuManager;
    TTData itsData;
    public TTGuiMenuDecks itsMenuDecks;
    public TTGuiMenuManager itsPanelTop;
    public RectTransform itsPanelScrollview;
    public TTGuiButton itsToggleDecks;
    public GameObject itsLineBeneathToggleDecks;
    public TTGuiButton itsButtonAddItem;
    public GameObject itsIconPro;
    public TTGuiButton itsButtonEditDeck;
    TTGuiButton itsLastPressedButton;

    public TTDeckList itsTTDeckList;
    public TTFileIO itsFileIO;
    int itsDeckIndex = 0;
    public TTGuiDeckItems itsDeckItems;

    /// <summary>
    /// Subscribed at awake time, before the other handlers, so Init can fire before OnGuiStarted
    /// has resolved the data object and scene graph.
    /// </summary>
    protected override void KGFAwake()
    {
        base.KGFAwake();
        itsFileIO.EventFinishedReadingAllData += HandleEventFinishedReadingAllData;
    }

    public override void OnGuiStarted()
    {
        base.OnGuiStarted();
        itsMessageSystem = Locator.Resolve<IMessageSystem>();
        itsData = KGFAccessor.GetObject<TTData>();
        itsData.EventSaveNode += HandleEventSaveNode;
        itsData.EventFinishLine += HandleEventFinishLine;
        itsData.EventSelectEnd += HandleEventSelectEnd;
        itsTTDeckList.EventDecksChanged += HandleDeckChange;
        itsTTDeckList.EventDeckSelectionChanged += HandleDeckSelectionChanged;
        itsTTDeckList.EventDecksItemsChanged += HandleDeckItemsChanged;

        itsToggleDecks.EventTap += HandleEventButtonDecksTapped;
        itsMenuDecks.EventClosed += HandleEventMenuDecksClosed;
        itsMenuDecks.EventCreateDeck += HandleEventMenuCreateDeck;
        itsButtonAddItem.EventTap += HandleEventButtonAddItemTap;
        itsData.EventGuiModeChanged += HandleEventGuiModeChanged;
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsSceneGraph.EventSelectionChanged += HanldeEventSelectionChanged;
        itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();

        // An empty ID selects nothing. Without a purchase, the stored deck is ignored and the
        // user's own deck is selected instead; the same happens when the ID no longer matches a
        // deck.
        string lLastOpenedDeckID = itsTTDeckList.GetLastOpenedDeckID();
        if (lLastOpenedDeckID != string.Empty)
        {
            TTDeck lDeck = itsTTDeckList.GetDeckWithID(lLastOpenedDeckID);
            if (lDeck == null
                || TTGlobals.GetSetting(TTSetting.PurchasedPro, 0) == false)
            {
                lDeck = itsTTDeckList.GetMyDeck();
            }
            lDeck.SetSelected();
        }
    }

    void HandleEventFinishedReadingAllData()
    {
        Init();
    }

    void UpdateIconPro()
    {
        bool lShowIconPro = !GetIsAddingPossibleByVersion();
        itsIconPro.SetActive(lShowIconPro);
    }

    /// <summary>
    /// A purchase allows adding to any deck. Otherwise only the user's own deck accepts items, and
    /// only while its items plus the selected root nodes stay at or below ten. For example, 8 items
    /// and 2 selected roots give 10 and pass, while 3 selected roots give 11 and fail.
    /// </summary>
    bool GetIsAddingPossibleByVersion()
    {
        if (TTGlobals.GetSetting(TTSetting.PurchasedPro, 0))
        {
            return true;
        }

        TTDeck lDeck = itsTTDeckList.GetSelectedDeck();
        if (lDeck != itsTTDeckList.GetMyDeck())
        {
            return false;
        }

        return lDeck.GetDeckItems().Count + itsSceneGraph.GetSceneGraphRootNodesSelected().Count <= 10;
    }

    void HanldeEventSelectionChanged(int theSelectedRootCount)
    {
        AdaptButtonState();
    }

    protected override void HandleSettingChanged(TTSetting theSetting)
    {
        base.HandleSettingChanged(theSetting);

        // Settings can change before OnGuiStarted has fetched the data object; until then there is
        // nothing to refresh.
        if (itsData == null)
        {
            return;
        }
        if (theSetting == TTSetting.IsPro
            || theSetting == TTSetting.PurchasedPro)
        {
            RefreshVisibility();
            TTDeck lSelectedDeck = itsTTDeckList.GetSelectedDeck();
            if (lSelectedDeck != null)
            {
                lSelectedDeck.SetSelected();
                AdaptButtonState();
            }
        }
    }

    void HandleEventGuiModeChanged(bool theVacuumLayers)
    {
        RefreshVisibility();
        AdaptButtonState();
    }

    void RefreshVisibility()
    {
        if (itsData == null)
        {
            return;
        }
        gameObject.SetActive(GetIsPanelDeckOpened());
    }

    public bool GetIsPanelDeckOpened() {
        return itsData.GetGuiMode() != TTData.eGuiMode.ePaint;
    }

    void AdaptButtonState()
    {
        UpdateIconPro();

        // Places the scroll view below the optional pro banner. With a reference height of 1920
        // and the banner shown, it starts 170 down and is 1920 - 170 - 170 = 1580 tall. Without
        // the banner it starts at the top and is 1750 tall.
        float lHeightGui = itsCanvasScaler.referenceResolution.y;
        float lHeightPanelTop = 170;
        float lHeightPanelProBanner = 170;

        bool lShowPro = TTProductIdentity.HasProEntitlement;
        itsToggleDecks.gameObject.SetActive(lShowPro);
        itsLineBeneathToggleDecks.SetActive(lShowPro);

        if (!lShowPro)
        {
            lHeightPanelProBanner = 0;
        }

        float lHeightScrollview = lHeightGui - lHeightPanelProBanner - lHeightPanelTop;
        itsPanelScrollview.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, lHeightPanelProBanner, lHeightScrollview);


        // The add button is enabled only when at least one root is selected and one of them is a
        // layer with content or an empty node; the loop stops at the first such node. Layers
        // without content and other node kinds leave it disabled.
        List<TTSceneGraphNode> lListRootNodesSelected = itsSceneGraph.GetSceneGraphRootNodesSelected();
        bool lIsSaveable = true;
        foreach (TTSceneGraphNode lNode in lListRootNodesSelected)
        {
            TTSceneGraphLayer lLayer = lNode as TTSceneGraphLayer;
            if (lLayer != null)
            {
                if (lLayer.GetHasContent())
                {
                    //content on the layer
                    lIsSaveable = false;
                    break;
                }
            }

            TTSceneGraphEmpty lEmpty = lNode as TTSceneGraphEmpty;
            if (lEmpty != null)
            {
                lIsSaveable = false;
                break;
            }
        }

        itsButtonAddItem.SetInteractable(lListRootNodesSelected.Count > 0
            && !lIsSaveable);
    }

    void HandleDeckChange()
    {
        AdaptButtonState();
    }

    void HandleDeckSelectionChanged()
    {
        TTDeck lDeck = itsTTDeckList.GetSelectedDeck();
        itsDeckItems.OpenDeckItems(lDeck, false);

        PressLastPressedButtonAgain();
        AdaptButtonState();
    }

    /// <summary>
    /// Moves one item in front of another, then renumbers the deck from 1 and saves each item. The
    /// selected order is used as a list position, so order n must sit at index n - 1. For example,
    /// moving 4 before 2 in orders 1 to 5 gives the sequence 1, 4, 2, 3, 5, renumbered 1 to 5.
    /// </summary>
    void HandleEventDeckItemOrderChanged(int theDeckItemSelectedOrder, int theDeckItemToInsertBeforeOrder)
    {
        TTDeck lSelectedDeck = itsTTDeckList.GetSelectedDeck();
        List<TTDeckItem> lDeckItems = lSelectedDeck.GetDeckItems();

        TTDeckItem lDeckItem = lDeckItems[theDeckItemSelectedOrder - 1];
        lDeckItems.RemoveAt(theDeckItemSelectedOrder - 1);


        List<TTDeckItem> lDeckItemsAboveUpperItem = new List<TTDeckItem>();
        foreach (TTDeckItem lItem in lDeckItems)
        {
            if (lItem.GetOrder() < theDeckItemToInsertBeforeOrder)
            {
                lDeckItemsAboveUpperItem.Add(lItem);
            }
        }
        foreach (TTDeckItem lItem in lDeckItemsAboveUpperItem)
        {
            lDeckItems.Remove(lItem);
        }

        lDeckItemsAboveUpperItem.Add(lDeckItem);

        foreach (TTDeckItem lItem in lDeckItems)
        {
            lDeckItemsAboveUpperItem.Add(lItem);
        }

        // Refills the list obtained from the deck instead of replacing it, so the new order lands
        // in that same list instance.
        lDeckItems.Clear();

        int lOrder = 1;
        foreach (TTDeckItem lItem in lDeckItemsAboveUpperItem)
        {
            lItem.SetOrder(lOrder);
            itsFileIO.SaveDeckItemData(lItem);
            lDeckItems.Add(lItem);
            lOrder++;
        }

        itsDeckItems.OpenDeckItems(lSelectedDeck, true);
    }

    void HandleDeckItemsChanged(bool theDeckItemWasDeleted)
    {
        TTDeck lDeck = itsTTDeckList.GetSelectedDeck();
        itsDeckItems.OpenDeckItems(lDeck, theDeckItemWasDeleted);
        UpdateIconPro();
    }

    void HandleEventButtonDecksTapped(object theObject, PointerEventData theData)
    {
        itsMenuManager.OpenMenuDecks(true);
    }

    void HandleEventSaveNode()
    {
        // With no deck selected, the user's own deck is selected first; the selected deck is read
        // again after that fallback.
        if (itsTTDeckList.GetSelectedDeck() == null)
        {
            itsTTDeckList.GetMyDeck().SetSelected();
        }
        itsTTDeckList.CreateDeckItem(itsTTDeckList.GetSelectedDeck());
        itsDeckItems.OpenDeckItems(itsTTDeckList.GetSelectedDeck(), false);
    }

    void HandleEventFinishLine()
    {
        AdaptButtonState();
    }

    void HandleEventSelectEnd()
    {
        RefreshVisibility();
    }

    void HandleEventButtonAddItemTap(object theObject, PointerEventData theData)
    {
        if (GetIsAddingPossibleByVersion())
        {
            itsData.SaveNode();
        }
        else
        {
            if (itsTTDeckList.GetSelectedDeck() == itsTTDeckList.GetMyDeck())
            {
                itsMessageSystem.ShowVelrenoProMessage("MSG_ProLayers");
            }
            else
            {
                itsMessageSystem.ShowVelrenoProMessage("MSG_VelrenoProFeature");
            }
        }
    }

    void HandleEventMenuDecksClosed()
    {
        PressLastPressedButtonAgain();
    }

    void HandleEventMenuCreateDeck(string deckName)
    {
        string lName = itsTTDeckList.GenerateUniqueName(deckName, null);
        itsTTDeckList.CreateDeck(lName, -1, "");
        itsMenuDecks.ScrollToTop();
        itsDeckIndex++;
    }

    /// <summary>
    /// Replays a press and release on the remembered button with no pointer data, then forgets it,
    /// so each remembered press is replayed at most once.
    /// </summary>
    public void PressLastPressedButtonAgain()
    {
        if (itsLastPressedButton != null)
        {
            itsLastPressedButton.OnPointerDown(null);
            itsLastPressedButton.OnPointerUp(null);
            itsLastPressedButton = null;
        }
    }

    /// <summary>
    /// Runs after all data is read; the order-change handler is always subscribed, and with no last
    /// opened deck nothing is shown.
    /// </summary>
    public void Init()
    {
        string lDeckIDToOpen = itsTTDeckList.GetLastOpenedDeckID();
        itsDeckItems.EventChangeDeckitemOrder += HandleEventDeckItemOrderChanged;

        if(lDeckIDToOpen == "")
        {
            return;
        }

        TTDeck lDeck = itsTTDeckList.GetDeckWithID(lDeckIDToOpen);
        itsDeckItems.OpenDeckItems(lDeck, false);
        // AdaptButtonState reads the scene graph, which is resolved only in OnGuiStarted, so the
        // refresh is skipped when data finishes loading first.
        if (itsSceneGraph != null)
        {
            AdaptButtonState();
        }
    }
}
