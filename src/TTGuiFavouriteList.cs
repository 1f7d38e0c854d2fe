/*
 * Rebuilds a column of favourite tiles each time the scene selection changes. For each selected
 * root node it gathers the root's favourite descendants depth-first and adds one tile per
 * favourite. It then adds empty slots until there are eight entries. Every entry is stacked at a
 * growing top inset, and the column's own rect is finally sized to that inset. Snapshot events
 * refresh tile icons, favourite selection events refresh tile colours, and leaving recording hides
 * the blink indicators.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TTGuiFavouriteList : TTGuiControl
{
    public int itsSpacing = 10;

    /// <summary>
    /// Keyed by node ID; Dictionary.Add throws if the same ID is added twice during one rebuild.
    /// </summary>
    Dictionary<Guid, TTGuiFavouriteControl> itsFavouriteControls = new Dictionary<Guid, TTGuiFavouriteControl>();
    List<GameObject> itsSlots = new List<GameObject>();

    /// <summary>
    /// Running top inset used while stacking; it is reset at the start of each rebuild.
    /// </summary>
    float itsInset;

    ISnapshotManager itsSnapshotManager;

    public TTGuiFavouriteControl itsFavouriteControlTemplate;
    public GameObject itsSlotTemplate;

    TTDataStore itsDataStore;

    TTSceneGraph itsSceneGraph;

    TTData itsData;

    public TTGuiButton itsButtonSelect;

    public void Start()
    {
        itsSnapshotManager = Locator.Resolve<ISnapshotManager>();
        itsSnapshotManager.EventSnapshotFinished += HandleEventSnapshotFinished;
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsDataStore = KGFAccessor.GetObject<TTDataStore>();
        itsSceneGraph.EventSelectionChanged += HandleEventSelectionChanged;
        itsSceneGraph.EventFavouriteSelectionChanged += HandleEventFavouriteSelectionChanged;
        itsData = KGFAccessor.GetObject<TTData>();
        itsData.EventRecordingAnimationStatusChanged += HandleEventRecordingAnimationStatusChanged;
    }

    public Dictionary<Guid, TTGuiFavouriteControl> GetControls()
    {
        return itsFavouriteControls;
    }

    void ClearFavouriteControls()
    {
        foreach (TTGuiFavouriteControl aControl in itsFavouriteControls.Values)
        {
            Destroy(aControl.gameObject);
        }
        itsFavouriteControls.Clear();

        foreach (GameObject aSlot in itsSlots)
        {
            Destroy(aSlot);
        }

        itsSlots.Clear();
    }

    void UpdateButtons()
    {
        // Returns early while the data store is unresolved, which is the case until Start has run.
        if (itsDataStore == null)
        {
            return;
        }

        // Tile buttons are taken out of the select button's not-to-lock list before the tiles are
        // destroyed, and the new tiles are added back afterwards.
        foreach (TTGuiFavouriteControl aControl in itsFavouriteControls.Values)
        {
            itsButtonSelect.RemoveButtonNotToLock(aControl.GetButton());
        }

        ClearFavouriteControls();

        List<TTSceneGraphNode> aRootNodesSelected = itsSceneGraph.GetSceneGraphRootNodesSelected();

        itsInset = 0;

        foreach (TTSceneGraphNode aRootNodeSelected in aRootNodesSelected)
        {         
            List<TTSceneGraphNode> aAllFavourites = new List<TTSceneGraphNode>();
            GetFavouritesInTree(aRootNodeSelected, aAllFavourites);

            // The selected root is shown only when it is not itself a favourite.
            if (aAllFavourites.Contains(aRootNodeSelected))
                aAllFavourites.Remove(aRootNodeSelected);

            foreach (TTSceneGraphNode lFavourite in aAllFavourites)
            {
                CreateFavouriteNode(lFavourite);
            }
        }

        foreach (TTGuiFavouriteControl aControl in itsFavouriteControls.Values)
        {
            itsButtonSelect.AddControlNotToLock(aControl.GetButton());
        }

        // With three favourites, five slots are added. With more than eight favourites the count
        // is negative, so no slots are added.
        int numberOfSlots = 8 - itsFavouriteControls.Count;
        for(int i = 0; i < numberOfSlots; i++)
        {
            CreateAnimationSlot();
        }

        // Hides the blink indicators on the new entries when no recording is running.
        HandleEventRecordingAnimationStatusChanged();
        // The final inset includes one trailing gap: eight entries 100 tall with spacing 10 give
        // 880.
        itsRectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0, itsInset);
    }

    /// <summary>
    /// Pre-order walk that adds the node if it is a favourite, then recurses into its children; a
    /// null node adds nothing.
    /// </summary>
    void GetFavouritesInTree(TTSceneGraphNode theNode, List<TTSceneGraphNode> theFavouriteNodeList)
    {
        if ( theNode != null)
        {
            if (theNode.GetIsFavourite())
            {
                theFavouriteNodeList.Add(theNode);
            }
            if (theNode.GetChildNodes().Count != 0)
            {
                foreach (TTSceneGraphNode lChildNodes in theNode.GetChildNodes())
                {
                    GetFavouritesInTree(lChildNodes, theFavouriteNodeList);
                }
            }
        }
    }

    void CreateFavouriteNode(TTSceneGraphNode theFavouriteNode)
    {
        int lIndex = 0;
        TTGuiFavouriteControl aFavouriteControl = Instantiate(itsFavouriteControlTemplate);
        TTLifecycle.StartGuiControl(aFavouriteControl);
        aFavouriteControl.gameObject.SetActive(true);
        aFavouriteControl.transform.SetParent(transform);
        aFavouriteControl.transform.localPosition = Vector2.zero;

        RectTransform aRectTransform = aFavouriteControl.GetRectTransform();
        // Placed at the current inset from the top and pinned to the left edge, keeping its own
        // size.
        aRectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, itsInset, aRectTransform.rect.height);
        aRectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, aRectTransform.rect.width);

        itsInset = itsInset + aRectTransform.rect.height + itsSpacing;

        // Left-handed mode mirrors the tile horizontally with a negative x scale.
        if (TTGlobals.GetSettingLeftHanded())
        {
            aFavouriteControl.transform.localScale = new Vector3(-1, 1, 1);
        }
        else
        {
            aFavouriteControl.transform.localScale = new Vector3(1, 1, 1);
        }
        KGFUtility.SetLPZ(aFavouriteControl.transform, 0);        

        // The real-colour snapshot is the first icon; HandleEventSnapshotFinished replaces it when
        // a new snapshot for this node finishes.
        Texture2D lColorsGrayscale = itsSnapshotManager.GetSnapshotColorsReal(theFavouriteNode.GetID());

        lIndex = lIndex + 1;
        aFavouriteControl.Init(lColorsGrayscale, theFavouriteNode, "favourite" + lIndex);
        itsFavouriteControls.Add(theFavouriteNode.GetID(), aFavouriteControl);
    }

    void CreateAnimationSlot()
    {
        GameObject aSlot = Instantiate(itsSlotTemplate);
        aSlot.SetActive(true);
        aSlot.transform.SetParent(transform);
        aSlot.transform.localPosition = Vector2.zero;

        RectTransform aRectTransform = aSlot.GetComponent<RectTransform>();
        // Slots are stacked in the same way and advance the same inset.
        aRectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, itsInset, aRectTransform.rect.height);
        itsInset = itsInset + aRectTransform.rect.height + itsSpacing;

        aSlot.transform.localScale = Vector3.one;

        KGFUtility.SetLPZ(aSlot.transform, 0);


        itsSlots.Add(aSlot);

    }

    void HandleEventSelectionChanged(int theCount)
    {
        UpdateButtons();
    }

    void HandleEventFavouriteSelectionChanged()
    {
        foreach (var item in itsFavouriteControls.Values)
        {
            item.UpdateGraphicsRepresentation();
        }
    }

    void HandleEventSnapshotFinished(Texture2D theSnapshotColorsReal, Texture2D theSnapshotColorsGrayscale, Guid theNodeID)
    {
        // Controls are keyed by node ID, so the lookup uses the node ID directly.
        if (itsFavouriteControls.ContainsKey(theNodeID))
        {
            itsFavouriteControls[theNodeID].SetTitleImage(theSnapshotColorsReal);
        }
    }

    /// <summary>
    /// Starts from the number of selected roots, then subtracts one for each empty root and one for
    /// each root with animations; one root can count for both. For example, three roots with one
    /// empty root and a different root with animations give 1.
    /// </summary>
    int CalculateNumberOfSlots()
    {
        int aAmount = itsSceneGraph.GetSceneGraphRootNodesSelected().Count;
        foreach(TTSceneGraphNode aNode in itsSceneGraph.GetSceneGraphRootNodesSelected())
        {
            if(aNode is TTSceneGraphEmpty)
            {
                aAmount--;
            }
            if(aNode.GetNodeAnimations().GetAnimations().Count != 0)
            {
                aAmount--;
            }
        }
        return aAmount;
    }

    void HandleEventRecordingAnimationStatusChanged()
    {

        // Only the eNone status hides the blink child on every slot and tile; other statuses leave
        // them as they are. The include-inactive lookup also finds blink children that are already
        // hidden.
        if (itsData.GetRecordingAnimationStatus() == TTData.eRecordingAnimationStatus.eNone)
        {
            for (int i = 0; i < itsSlots.Count; i++)
            {
                itsSlots[i].GetComponentInChildren<TTGuiBlink>(true).gameObject.SetActive(false);
            }
            foreach (TTGuiFavouriteControl aControl in itsFavouriteControls.Values)
            {
                aControl.GetComponentInChildren<TTGuiBlink>(true).gameObject.SetActive(false);
            }
        }
    }
}
