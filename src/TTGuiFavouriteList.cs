using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Vertical list of favourite controls for all selected root trees, padded with empty slots up to 8
/// rows.
/// </summary>
public class TTGuiFavouriteList : TTGuiControl
{
    public int itsSpacing = 10;

    Dictionary<Guid, TTGuiFavouriteControl> itsFavouriteControls = new Dictionary<Guid, TTGuiFavouriteControl>();
    List<GameObject> itsSlots = new List<GameObject>();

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
        foreach (TTGuiFavouriteControl itsFavouriteControl in itsFavouriteControls.Values)
        {
            Destroy(itsFavouriteControl.gameObject);
        }
        itsFavouriteControls.Clear();

        foreach (GameObject itsSlot in itsSlots)
        {
            Destroy(itsSlot);
        }

        itsSlots.Clear();
    }

    void UpdateButtons()
    {
        if (itsDataStore == null)
        {
            return;
        }

        foreach (TTGuiFavouriteControl itsFavouriteControl in itsFavouriteControls.Values)
        {
            itsButtonSelect.RemoveButtonNotToLock(itsFavouriteControl.GetButton());
        }

        ClearFavouriteControls();

        List<TTSceneGraphNode> itsRootNodesSelected = itsSceneGraph.GetSceneGraphRootNodesSelected();

        // The running inset stacks favourites, then slots, and ends as the list height.
        itsInset = 0;

        foreach (TTSceneGraphNode itsRootNodeSelected in itsRootNodesSelected)
        {         
            List<TTSceneGraphNode> itsAllFavourites = new List<TTSceneGraphNode>();
            GetFavouritesInTree(itsRootNodeSelected, itsAllFavourites);

            // A selected root is never listed as its own favourite, only its descendants.
            if (itsAllFavourites.Contains(itsRootNodeSelected))
                itsAllFavourites.Remove(itsRootNodeSelected);

            foreach (TTSceneGraphNode lFavourite in itsAllFavourites)
            {
                CreateFavouriteNode(lFavourite);
            }
        }

        foreach (TTGuiFavouriteControl itsFavouriteControl in itsFavouriteControls.Values)
        {
            itsButtonSelect.AddControlNotToLock(itsFavouriteControl.GetButton());
        }

        // With 3 favourites, 5 slots are added; with more than 8 the count is negative and no
        // slots are added.
        int numberOfSlots = 8 - itsFavouriteControls.Count;
        for(int i = 0; i < numberOfSlots; i++)
        {
            CreateAnimationSlot();
        }

        // Called here so the blink indicators of the new rows get the current recording state.
        HandleEventRecordingAnimationStatusChanged();
        itsRectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0, itsInset);
    }

    void GetFavouritesInTree(TTSceneGraphNode theNode, List<TTSceneGraphNode> theFavouriteNodeList)
    {
        TTSceneGraphNode itsSceneGraphNode = theNode as TTSceneGraphNode;
        if ( itsSceneGraphNode != null)
        {
            if (itsSceneGraphNode.GetIsFavourite())
            {
                theFavouriteNodeList.Add(itsSceneGraphNode);
            }
            if (itsSceneGraphNode.GetChildNodes().Count != 0)
            {
                foreach (TTSceneGraphNode lChildNodes in itsSceneGraphNode.GetChildNodes())
                {
                    GetFavouritesInTree(lChildNodes, theFavouriteNodeList);
                }
            }
        }
    }

    /// <summary>
    /// Places the control at the running inset and advances it by its height plus spacing.
    /// </summary>
    void CreateFavouriteNode(TTSceneGraphNode theFavouriteNode)
    {
        int lIndex = 0;
        TTGuiFavouriteControl itsFavouriteControlInstance = Instantiate(itsFavouriteControlTemplate);
        TTLifecycle.StartGuiControl(itsFavouriteControlInstance);
        itsFavouriteControlInstance.gameObject.SetActive(true);
        itsFavouriteControlInstance.transform.SetParent(transform);
        itsFavouriteControlInstance.transform.localPosition = Vector2.zero;

        RectTransform itsFavouriteControlRectTransform = itsFavouriteControlInstance.GetRectTransform();
        itsFavouriteControlRectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, itsInset, itsFavouriteControlRectTransform.rect.height);
        itsFavouriteControlRectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, itsFavouriteControlRectTransform.rect.width);

        itsInset = itsInset + itsFavouriteControlRectTransform.rect.height + itsSpacing;

        if (TTGlobals.GetSettingLeftHanded())
        {
            // A negative X scale mirrors the control for left-handed mode.
            itsFavouriteControlInstance.transform.localScale = new Vector3(-1, 1, 1);
        }
        else
        {
            itsFavouriteControlInstance.transform.localScale = new Vector3(1, 1, 1);
        }
        KGFUtility.SetLPZ(itsFavouriteControlInstance.transform, 0);        

        Texture2D lColorsGrayscale = itsSnapshotManager.GetSnapshotColorsReal(theFavouriteNode.GetID());

        // lIndex is always 1 here, so every control gets the same name.
        lIndex = lIndex + 1;
        itsFavouriteControlInstance.Init(lColorsGrayscale, theFavouriteNode, "favourite" + lIndex);
        // Keyed by node ID; Dictionary.Add throws if the same node is reached twice, for example
        // from two selected roots that share a tree.
        itsFavouriteControls.Add(theFavouriteNode.GetID(), itsFavouriteControlInstance);
    }

    void CreateAnimationSlot()
    {
        GameObject itsSlotInstance = Instantiate(itsSlotTemplate);
        itsSlotInstance.SetActive(true);
        itsSlotInstance.transform.SetParent(transform);
        itsSlotInstance.transform.localPosition = Vector2.zero;

        RectTransform itsFavouriteControlRectTransform = itsSlotInstance.GetComponent<RectTransform>();
        itsFavouriteControlRectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, itsInset, itsFavouriteControlRectTransform.rect.height);
        itsInset = itsInset + itsFavouriteControlRectTransform.rect.height + itsSpacing;

        itsSlotInstance.transform.localScale = Vector3.one;

        KGFUtility.SetLPZ(itsSlotInstance.transform, 0);


        itsSlots.Add(itsSlotInstance);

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

    int CalculateNumberOfSlots()
    {
        int itsAmount = itsSceneGraph.GetSceneGraphRootNodesSelected().Count;
        foreach(TTSceneGraphNode itsNode in itsSceneGraph.GetSceneGraphRootNodesSelected())
        {
            if(itsNode is TTSceneGraphEmpty)
            {
                itsAmount--;
            }
            if(itsNode.GetNodeAnimations().GetAnimations().Count != 0)
            {
                itsAmount--;
            }
        }
        return itsAmount;
    }

    void HandleEventRecordingAnimationStatusChanged()
    {

        // Blink indicators are only switched off when idling; in other states they are left as
        // they are.
        if (itsData.GetRecordingAnimationStatus() == TTData.eRecordingAnimationStatus.eNone)
        {
            for (int i = 0; i < itsSlots.Count; i++)
            {
                itsSlots[i].GetComponentInChildren<TTGuiBlink>(true).gameObject.SetActive(false);
            }
            foreach (TTGuiFavouriteControl itsFavouriteControl in itsFavouriteControls.Values)
            {
                itsFavouriteControl.GetComponentInChildren<TTGuiBlink>(true).gameObject.SetActive(false);
            }
        }
    }
}
