/*
 * Builds a scrolling list of GUI rows from a deck's items and handles toggle selection of rows and
 * drag-and-drop. Dragging a picked row outside the panel spawns a half-transparent clone on the
 * canvas. Releasing the clone over the list reports a reorder through EventChangeDeckitemOrder,
 * releasing it in the drop zone inserts the item at the matching world point, and releasing it
 * anywhere else discards it. Update auto-scrolls while the clone hovers the top or bottom starter
 * areas. While an animation is being recorded, pointer handling is locked. The selection is
 * cleared on a rebuild, on a scene selection change, and on a touch count change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Tortavel;

public class TTGuiDeckItems : TTGuiButton
{
    /// <summary>
    /// Invoked on a reorder drop with the dragged item's order and a target order. The target is
    /// the order of the row stored in itsDeckItemToInsertBefore, or itsDeckItems.Count + 1 when no
    /// row is stored.
    /// </summary>
    public Action<int,int> EventChangeDeckitemOrder;
    /// <summary>
    /// Screen areas checked in Update against the clone's last drag position; hovering either one
    /// scrolls the list up or down.
    /// </summary>
    public RectTransform itsScrollStarterTop;
    public RectTransform itsScrollStarterBottom;
    /// <summary>
    /// Thin marker shown only while a clone is dragged over the list; its top inset comes from
    /// GetInsertLineInset.
    /// </summary>
    public RectTransform itsLineInsertPosition;

    /// <summary>
    /// Rows in display order, all created by RefreshButtons; itsDeckItemsSelected holds the rows
    /// currently toggled on.
    /// </summary>
    private List<TTGuiDeckItem> itsDeckItems = new List<TTGuiDeckItem>();
    private List<TTGuiDeckItem> itsDeckItemsSelected = new List<TTGuiDeckItem>();

    /// <summary>
    /// Each row is added to the not-to-lock lists of both of these buttons.
    /// </summary>
    public TTGuiButton itsButtonSelectBasic;
    public TTGuiButton itsButtonSelect;

    //My Scripts
    TTData itsData;
    TTSceneGraph itsSceneGraph;
    TTGuiWorkspaceDraw itsWorkspaceDraw;
    
    //Members
    public TTGuiDeckItem itsDeckItemTemplate;

    //Control
    public TTGuiControl itsRectTransformScrollviewContent;

    public TTGuiScrollRect itsScrollRect;
    IGuiRoot itsTTGui;

    /// <summary>
    /// Row under the pointer at the last pointer down; it is the source for the clone and for the
    /// dragged item's order.
    /// </summary>
    TTGuiDeckItem itsSelectedDeckItem;
    /// <summary>
    /// Non-null exactly while a drag clone exists; Update, OnPointerUp and OnDrag branch on it.
    /// </summary>
    TTGuiDeckItem itsClone;
    /// <summary>
    /// Last drag position in screen pixels, read by Update for auto-scrolling.
    /// </summary>
    Vector2 itsClonePositionInScreenSpace;

    public RectTransform itsDropZone;
    private TTGuiDeckItem itsDeckItemToInsertBefore;
    private IIAPManager itsIapManager;
    /// <summary>
    /// True while recording is in eRecording or eRecordingLinear; the pointer handlers return early
    /// while it is set.
    /// </summary>
    private bool itsLockedByRecording;

    public override void OnGuiStarted()
    {
        base.OnGuiStarted();
        itsData = KGFAccessor.GetObject<TTData>();
        itsData.EventRecordingAnimationStatusChanged += HandleEventRecordingAnimationStatusChanged;
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsSceneGraph.EventSelectionChanged += HandleEventSelectionChanged;
        itsWorkspaceDraw = KGFAccessor.GetObject<TTGuiWorkspaceDraw>();
        itsWorkspaceDraw.EventTouchCountChanged += HandleEventTouchCountChanged;
        itsIapManager = Locator.Resolve<IIAPManager>();
        itsTTGui = Locator.Resolve<IGuiRoot>();

        // The insert line stays hidden until a drag enters the list.
        itsLineInsertPosition.gameObject.SetActive(false);
    }

    void Update()
    {
        if (itsClone != null)
        {
            // Speed is in normalized scroll units per second, so scrolling the whole list takes
            // two seconds whatever its length. The top area is checked first.
            float aMovementSpeed = 0.5f;
            if(RectTransformUtility.RectangleContainsScreenPoint(itsScrollStarterTop, itsClonePositionInScreenSpace))
            {
                itsScrollRect.verticalNormalizedPosition += Time.deltaTime * aMovementSpeed;
            }
            else if (RectTransformUtility.RectangleContainsScreenPoint(itsScrollStarterBottom, itsClonePositionInScreenSpace))
            {
                itsScrollRect.verticalNormalizedPosition -= Time.deltaTime * aMovementSpeed;
            }

            itsScrollRect.verticalNormalizedPosition = Mathf.Clamp(itsScrollRect.verticalNormalizedPosition, 0, 1);
        }
    }

    /// <summary>
    /// Destroys every existing row, then creates one row per item, stacked from the top. It then
    /// sizes the scroll content and clears the selection. When theKeepPosition is set, the scroll
    /// position read before the rebuild is put back afterwards.
    /// </summary>
    public void RefreshButtons(List<TTDeckItem> theListOfDeckItems, bool theKeepPosition = false)
    {
        //Remove old stuff
        float aScrollRectVerticalNormalizedPosition = itsScrollRect.verticalNormalizedPosition;
        foreach (TTGuiDeckItem lDeckItem in itsDeckItems)
        {
            // Rows are taken out of all three not-to-lock lists before they are destroyed, so none
            // of these lists keeps a destroyed row.
            if (itsButtonToNotLock.Contains(lDeckItem))
            {
                itsButtonToNotLock.Remove(lDeckItem);
                itsButtonSelect.GetControlsNotToLock().Remove(lDeckItem);
                itsButtonSelectBasic.GetControlsNotToLock().Remove(lDeckItem);
            }
            Destroy(lDeckItem.gameObject);
        }

        itsDeckItems.Clear();
        // A null list leaves the panel empty and returns before the content is resized or the
        // selection is cleared.
        if (theListOfDeckItems == null)
        {
            return;
        }

        // Spacing is zero. The template's width is used as each row's height, so rows are square:
        // with width 120, rows sit at insets 0, 120 and 240.
        float aSpacing = 0;
        float aTopInset = 0f;
        float aItemExtent = itsDeckItemTemplate.GetComponent<RectTransform>().rect.width;
        int deckItemCount = 0;
        // When this is true, at most ten rows are built.
        bool restrictDeckItems = ShouldRestrictDeckItems(theListOfDeckItems);

        foreach (TTDeckItem aDeckItem in theListOfDeckItems)
        {                        
            TTGuiDeckItem deckItemGui = Instantiate(itsDeckItemTemplate);
            // The row is started before it is activated and given its scroll rect and item.
            TTLifecycle.StartGuiControl(deckItemGui);
            deckItemGui.gameObject.SetActive(true);
            deckItemGui.SetScrollRect(itsScrollRect);
            deckItemGui.SetDeckItem(aDeckItem);

            RectTransform aDeckItemRectTransform = deckItemGui.gameObject.GetComponent<RectTransform>();
            // Parenting with worldPositionStays false keeps the template's local layout; the scale
            // and local z are then reset to 1 and 0.
            aDeckItemRectTransform.SetParent(itsRectTransformScrollviewContent.GetRectTransform(), false);
            aDeckItemRectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, aTopInset, aItemExtent);
            
            KGFUtility.SetScaleRecursively(aDeckItemRectTransform, Vector3.one);
            KGFUtility.SetLPZ(aDeckItemRectTransform, 0);                        
                
            itsDeckItems.Add(deckItemGui);
            deckItemCount++;

            aTopInset = aTopInset + aItemExtent + aSpacing;
            // Each new row is added to this control's own not-to-lock list and to those of both
            // select buttons.
            itsButtonToNotLock.Add(deckItemGui);
            itsButtonSelect.GetControlsNotToLock().Add(deckItemGui);
            itsButtonSelectBasic.GetControlsNotToLock().Add(deckItemGui);
            if (restrictDeckItems && deckItemCount == 10)
                break;
        }

        // Restricted height is ten rows plus eleven gaps. Normal height uses the full item count,
        // so 25 rows of 120 give 3000.
        float aTotalHeightRestricted = 10 * aItemExtent + 11 * aSpacing;
        float aTotalHeightNormal = theListOfDeckItems.Count * aItemExtent + (theListOfDeckItems.Count + 1) * aSpacing;
        float aTotalHeight = restrictDeckItems ? aTotalHeightRestricted : aTotalHeightNormal;

        // A list taller than the panel gets content exactly that tall, which makes it scrollable.
        if (aTotalHeight > (GetRectTransform().rect.height))
        {
            itsRectTransformScrollviewContent.GetRectTransform().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0, aTotalHeight);
        }
        else
        {
            // A short list instead fills the reference height minus a top offset and the 170-unit
            // toolbar. For example, a reference height of 1536 gives 1196 with the pro entitlement
            // and 1366 without it.
            float aEndPos = itsCanvasScaler.referenceResolution.y;
            float aToolbarSlotsHeight = 170f; // Slots of toolbar have to fit in

            float aStartPos = TTProductIdentity.HasProEntitlement
                ? 170f
                : 0f;
            float aNewHeight = aEndPos - aStartPos - aToolbarSlotsHeight;

            itsRectTransformScrollviewContent.GetRectTransform().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, aStartPos, aNewHeight);
        }                
        // Clearing the selection here also tells TTData that the deck items changed.
        DeselectAllDeckItems();

        // The position is restored only after the content has been resized, because resizing can
        // move it.
        if (theKeepPosition)
        {
            itsScrollRect.verticalNormalizedPosition = aScrollRectVerticalNormalizedPosition;
        }
    }

    /// <summary>
    /// Returns true only when Pro is not purchased, the first item's deck exists and IsMyDeck is
    /// set, and there are more than ten items. Only the first item's deck is checked.
    /// </summary>
    bool ShouldRestrictDeckItems(List<TTDeckItem> theListOfDeckItems)
    {
        if (theListOfDeckItems == null)
            return false;

        if (theListOfDeckItems.Count == 0)
            return false;

        if (itsIapManager.IsPurchasedPro)
            return false;

        TTDeck deck = theListOfDeckItems[0].GetDeck();

        if (deck == null)
            return false;

        if (!deck.IsMyDeck)
            return false;
        
        return theListOfDeckItems.Count > 10;
    }

    /// <summary>
    /// Untoggles every row, empties the selection, and notifies TTData.
    /// </summary>
    void DeselectAllDeckItems()
    {
        foreach (TTGuiDeckItem aDeckItem in itsDeckItems)
        {
            aDeckItem.SetToggled(false);
        }
        itsDeckItemsSelected.Clear();
        itsData.ChangeDeckItems();
    }

    void HandleEventTouchCountChanged(int theTouchCount)
    {
        // The touch count change clears the selection only when something is selected, which
        // avoids a needless TTData notification.
        if (itsDeckItemsSelected.Count != 0)
        {
            DeselectAllDeckItems();            
        }
    }

    void HandleEventSelectionChanged(int theCount)
    {
        DeselectAllDeckItems();
    }

    void HandleEventRecordingAnimationStatusChanged()
    {
        TTData.eRecordingAnimationStatus recordingStatus = itsData.GetRecordingAnimationStatus();

        // Only the two recording states set the lock; any other status clears it.
        itsLockedByRecording = recordingStatus == TTData.eRecordingAnimationStatus.eRecording || recordingStatus == TTData.eRecordingAnimationStatus.eRecordingLinear;
        if (itsLockedByRecording)
        {
            // An active drag is cancelled, and its clone and insert line are removed.
            // itsSelectedDeckItem keeps its value.
            if (itsClone != null)
            {
                Destroy(itsClone.gameObject);
                itsClone = null;
                itsLineInsertPosition.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Handles a release over a row. With multi-select off, all other rows are untoggled and the
    /// list is emptied first, so tapping the only selected row deselects it. Selecting a row clears
    /// the scene graph's node selection first.
    /// </summary>
    void HandleEventDeckItemReleased(TTGuiDeckItem theGuiDeckItem)
    {
        if (!itsData.GetSelectActive())
        {
            foreach (TTGuiDeckItem aDeckItem in itsDeckItems)
            {
                if (aDeckItem != theGuiDeckItem)
                {                    
                    aDeckItem.SetToggled(false);
                }
            }

            itsDeckItemsSelected.Clear();
        }

        if(theGuiDeckItem.GetToggled())
        {   
            theGuiDeckItem.SetToggled(false);
            itsDeckItemsSelected.Remove(theGuiDeckItem);
        }
        else
        {
            itsSceneGraph.DeselectNodesSelected();
            itsSceneGraph.SelectionChanged();
            theGuiDeckItem.SetToggled(true);
            itsDeckItemsSelected.Add(theGuiDeckItem);            
        }
        // Every release notifies TTData, whether the row was toggled on or off.
        itsData.ChangeDeckItems();
    }

    public void ScrollToTop()
    {
        itsScrollRect.verticalNormalizedPosition = 1.0f;
    }

    public void OpenDeckItems(TTDeck theSelectedDeck, bool theKeepPosition = false)
    {
        if (theSelectedDeck == null)
        {
            Debug.LogError("Selected Deck is null");
            return;
        }

        // Works on a reversed copy, so the deck's last item is shown at the top and the deck's own
        // list is not changed.
        List<TTDeckItem> lDeckItems = new List<TTDeckItem>(theSelectedDeck.GetDeckItems());
        lDeckItems.Reverse();
        RefreshButtons(lDeckItems, theKeepPosition);
    }

    public override void OnPointerDown(PointerEventData theData)
    {
        base.OnPointerDown(theData);

        if (itsLockedByRecording)
            return;

        // When several items contain the point the last one wins; no pick remains when none
        // contains it, unless another finger is still dragging its clone.
        if (itsClone == null)
            itsSelectedDeckItem = null;
        foreach (TTGuiDeckItem aDeckItem in itsDeckItems)
        {
            if (RectTransformUtility.RectangleContainsScreenPoint(aDeckItem.GetRectTransform(), theData.position))
            {
                itsSelectedDeckItem = aDeckItem;
            }
        }
    }

    /// <summary>
    /// Treats the pointer as a horizontal span one row wide and centred on it. It returns true if
    /// either end of the span lies in the panel.
    /// </summary>
    bool GetElementInsideScrollview(PointerEventData theData)
    {   
        float aWidth = itsDeckItemTemplate.GetRectTransform().rect.width;        
        Vector2 aCornerLeft = theData.position;
        Vector2 aCornerRight = theData.position;

        //Calculate Screenspace UI units
        float aWidthConvert = ((aWidth / itsCanvasScaler.referenceResolution.y) * Screen.height);
        aCornerLeft.x += aWidthConvert / 2;
        aCornerRight.x -= aWidthConvert / 2;
        
        return RectTransformUtility.RectangleContainsScreenPoint(GetRectTransform(), aCornerRight) || RectTransformUtility.RectangleContainsScreenPoint(GetRectTransform(), aCornerLeft); ;
    }

    public override void OnPointerUp(PointerEventData theData)
    {
        base.OnPointerUp(theData);

        if (itsLockedByRecording)
            return;

        // The insert line is hidden on every release.
        itsLineInsertPosition.gameObject.SetActive(false);

        bool aConsumeEvent = false;
        // Every row containing the point gets the release handling. If no row contains it, the
        // whole selection is cleared.
        foreach (TTGuiDeckItem aDeckItem in itsDeckItems)
        {
            if (RectTransformUtility.RectangleContainsScreenPoint(aDeckItem.GetRectTransform(), theData.position))
            {
                HandleEventDeckItemReleased(aDeckItem);
                aConsumeEvent = true;
            }
        }
        if (!aConsumeEvent)
        {
            DeselectAllDeckItems();
        }

        // Row handling runs before the drop handling, so a drop onto a row toggles it first; the
        // reorder branch then clears the selection again.
        bool aInsideDropZone = RectTransformUtility.RectangleContainsScreenPoint(itsDropZone, theData.position);
        if (itsClone != null)
        {                        
            //Drag and drop for reordering
            if (GetElementInsideScrollview(theData))
            {                
                TTDeckItem aDraggingElement = itsSelectedDeckItem.GetDeckItem();
                if (EventChangeDeckitemOrder != null)
                {       
                    // With no row stored as the insert target, the target order is Count + 1.
                    int aHoverElement = itsDeckItems.Count + 1;
                     
                    if(itsDeckItemToInsertBefore != null)
                    {
                        aHoverElement = itsDeckItemToInsertBefore.GetDeckItem().GetOrder();
                    }

                    EventChangeDeckitemOrder.Invoke(aDraggingElement.GetOrder(), aHoverElement);
                    
                    Destroy(itsClone.gameObject);
                    itsClone = null;
                    DeselectAllDeckItems();
                }
            }
            //Drag and drop to workspace
            else if (aInsideDropZone)
            {
                // The drop's screen position is turned into a world point with the graphics
                // camera, and the item is inserted there. The selection is kept.
                Vector3 point = Locator.Resolve<ICameraManager>().GetCameraGraphics().GetCamera().ScreenToWorldPoint(theData.position);

                itsSelectedDeckItem.GetDeckItem().Select(point, TTDataStore.eLoadType.eInsertAtPosition);
                Destroy(itsClone.gameObject);
                itsClone = null;
            }
            //Drag and drop outside workspace and deck items
            else
            {
                Destroy(itsClone.gameObject);
                itsClone = null;
                DeselectAllDeckItems();
            }
        }
        // Scrolling is turned back on here after CreateClone turned it off.
        GetComponent<TTGuiScrollRect>().enabled = true;
    }

    /// <summary>
    /// Walks the rows with the template height. The last row whose midpoint lies above thePosition
    /// sets both the returned inset (that row's bottom edge) and itsDeckItemToInsertBefore. With
    /// height 100 and position 260, rows 0 to 2 pass, giving inset 300 and row index 2. A position
    /// of 40 gives 0 and null.
    /// </summary>
    float GetInsertLineInset(float thePosition)
    {
        float aHeight = itsDeckItemTemplate.GetRectTransform().rect.height;
        int lCount = itsDeckItems.Count;

        float lPos = 0;

        itsDeckItemToInsertBefore = null;
        for (int i = 0; i < lCount; i++)
        {
            if (thePosition > ((i + 1) * aHeight) - (aHeight / 2))
            {
                lPos = (i + 1) * aHeight;
                itsDeckItemToInsertBefore = itsDeckItems[i];
            }
        }
        return lPos;
    }

    public override void OnDrag(PointerEventData theData)
    {
        base.OnDrag(theData);

        if (itsLockedByRecording)
            return;

        // The line is shown only while a clone exists, the pointer span is over the list, and
        // there are rows.
        if ((itsClone != null) && GetElementInsideScrollview(theData) && itsDeckItems.Count >0)
        {
            itsLineInsertPosition.gameObject.SetActive(true);
            Vector3 aLocalSpacePosition = GetNormalizedControlSpacePosition(theData.position);
            
            //1 - because in this case the position is upside down
            float localPos = (1-aLocalSpacePosition.y) * GetRectTransform().rect.height;
            // The scroll offset, derived from the content's anchored y and its height, is
            // subtracted so the position is measured from the content's top.
            float aScrollOffset = Mathf.Abs(itsRectTransformScrollviewContent.GetRectTransform().anchoredPosition.y) - itsRectTransformScrollviewContent.GetRectTransform().rect.height;
            float aFinalPos = localPos - aScrollOffset;

            float lInsertInset = GetInsertLineInset(aFinalPos);
            // The marker is 2 units tall.
            itsLineInsertPosition.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, lInsertInset, 2);
        }
        else
        {
            itsLineInsertPosition.gameObject.SetActive(false);
        }

        //Create clone
        if (!RectTransformUtility.RectangleContainsScreenPoint(GetRectTransform(), theData.position) && itsSelectedDeckItem != null)
        {
            CreateClone(itsSelectedDeckItem);
        }

        //Move cursor
        if (itsClone != null)
        {
            // The clone follows the pointer each drag frame. Its screen position is stored for
            // Update's auto-scroll.
            itsClone.transform.position = TransformPointToGui(theData.position);
            KGFUtility.SetLPZ(itsClone.GetRectTransform(), 0);
            itsClonePositionInScreenSpace = theData.position;
        }            
    }

    Vector2 TransformPointToGui(Vector2 thePoint)
    {
        Vector2 pos;
        // Passing a null camera maps the screen point as for a screen-space overlay canvas. The
        // local point is then moved to world space through the canvas transform.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(itsTTGui.GetCanvas().GetComponent<RectTransform>(), thePoint, null, out pos);
        pos = itsTTGui.GetCanvas().transform.TransformPoint(pos);
        return pos;
    }

    /// <summary>
    /// Turns scrolling off so the drag moves the clone instead of the list. The clone is laid out
    /// at the left and bottom edges of the source row, then reparented to the canvas while keeping
    /// its world placement. It is shown at half alpha.
    /// </summary>
    void CreateClone(TTGuiDeckItem theDeckItem)
    {
        if (itsClone == null)
        {
            GetComponent<TTGuiScrollRect>().enabled = false;
            itsClone = Instantiate(itsDeckItemTemplate);
            itsClone.transform.SetParent(theDeckItem.transform);
            itsClone.transform.localScale = Vector3.one;
            itsClone.gameObject.SetActive(true);
            TTLifecycle.StartGuiControl(itsClone);
            itsClone.GetRectTransform().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0f, itsClone.GetRectTransform().sizeDelta.x);
            itsClone.GetRectTransform().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, 0f, itsClone.GetRectTransform().sizeDelta.y);
            itsClone.transform.SetParent(itsTTGui.GetCanvas().transform);
            itsClone.gameObject.SetActive(true);
            itsClone.SetDeckItem(itsSelectedDeckItem.GetDeckItem());

            Color lColor = itsClone.GetColor();
            lColor.a = 0.5f;
            itsClone.SetColor(lColor);
        }
    }

    void OnDisable()
    {
    }

    /// <summary>
    /// Returns the live list, not a copy.
    /// </summary>
    public List<TTGuiDeckItem> GetDeckItemsSelected()
    {
        return itsDeckItemsSelected;
    }

    public void DeleteSelectedDeckItems()
    {
        // Iterates over a copy, so the loop does not depend on the selection list staying
        // unchanged while items are destroyed.
        foreach (TTGuiDeckItem aDeckItem in new List<TTGuiDeckItem>(itsDeckItemsSelected))
        {
            aDeckItem.GetDeckItem().Destroy();
        }
    }

    public void LoadSelectedDeckItems()
    {
        foreach (TTGuiDeckItem aDeckItem in new List<TTGuiDeckItem>(itsDeckItemsSelected))
        {
            // Each selected item is loaded with eInsertOriginal and a zero position.
            aDeckItem.GetDeckItem().Select(Vector2.zero, TTDataStore.eLoadType.eInsertOriginal);
        }
    }
}
