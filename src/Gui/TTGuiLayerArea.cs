using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The layer cards panel: one card per root layer or group, placed by depth, front at the top.
/// Its buttons make a new layer and switch between paint and animation mode; a drag on it is a box
/// selection (TTGuiSelectionLayerArea on the same object); a tap beside the cards deselects.
/// </summary>
public class TTGuiLayerArea : TTGuiGestureHandler, ITickable
{
    public TTGuiButton itsButtonOK;
    public TTGuiButton itsButtonDone;
    public TTGuiButton itsButtonNewLayer;
    public TTGuiLayerCard itsLayerCardTemplate;
    // Set by a card whose tap has already selected, so that the area does not deselect on the same tap.
    public bool itsLockTap;

    private readonly Dictionary<Guid, TTGuiLayerCard> itsCards = new Dictionary<Guid, TTGuiLayerCard>();
    private TTData itsData;
    private TTSceneGraph itsSceneGraph;
    private TTSceneGraphLayerManager itsLayerManager;
    private INodeDepthManager itsDepthManager;
    private TTGuiSelectionLayerArea itsSelection;

    void Start()
    {
        itsData = KGFAccessor.GetObject<TTData>();
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsLayerManager = KGFAccessor.GetObject<TTSceneGraphLayerManager>();
        itsDepthManager = Locator.Resolve<INodeDepthManager>();
        itsSelection = GetComponent<TTGuiSelectionLayerArea>();
        itsButtonNewLayer.EventTap += HandleEventButtonNewLayerTap;
        itsButtonDone.EventTap += HandleEventButtonDoneTap;
        itsButtonOK.EventTap += HandleEventButtonOKTap;
    }

    public void CreateNewLayer()
    {
        itsData.CreateNewLayer();
        // Drawing goes on into this layer until the mode changes.
        itsLayerManager.SetLayerCreated(true);
    }

    public void SwitchToPaintMode()
    {
        itsData.SetGuiMode(TTData.eGuiMode.ePaint, true);
    }

    public TTGuiLayerCard GetLayerCardByNode(TTSceneGraphNode theNode)
    {
        TTGuiLayerCard aCard;
        return theNode != null && itsCards.TryGetValue(theNode.GetID(), out aCard) ? aCard : null;
    }

    /// <summary>Depth 0..1 (front to back) as a card position: y in this panel, from the top down.</summary>
    public float ConvertToCardDepth(float theDepth)
    {
        Rect aRect = GetRectTransform().rect;
        float aMargin = itsLayerCardTemplate.GetComponent<RectTransform>().sizeDelta.y;
        return Mathf.Lerp(aRect.yMax - aMargin, aRect.yMin, Mathf.Clamp01(theDepth));
    }

    public void UpdateMethod()
    {
        // The program starts in paint mode, once the GUI has started.
        if (itsData.GetGuiMode() == TTData.eGuiMode.eStarting)
            SwitchToPaintMode();
        List<TTSceneGraphNode> aRoots = itsSceneGraph.GetSceneGraphRootNodes();
        HashSet<Guid> aShown = new HashSet<Guid>();
        foreach (TTSceneGraphNode aRoot in aRoots)
        {
            if (!(aRoot is TTSceneGraphLayer) && !(aRoot is TTSceneGraphEmpty))
                continue;
            aShown.Add(aRoot.GetID());
            float aDepth = ConvertToCardDepth(itsDepthManager.GetNodeDepthModyfiedByAnimations(aRoot.GetID()));
            TTGuiLayerCard aCard;
            if (!itsCards.TryGetValue(aRoot.GetID(), out aCard))
            {
                aCard = CreateCard(aRoot);
                aCard.SetCurrentDepth(aDepth);
            }
            aCard.SetIsGroup(aRoot is TTSceneGraphEmpty);
            aCard.SetTargetDepthIfChanged(aDepth);
            aCard.UpdateMethod();
        }
        foreach (Guid anID in new List<Guid>(itsCards.Keys))
        {
            if (!aShown.Contains(anID))
            {
                Destroy(itsCards[anID].gameObject);
                itsCards.Remove(anID);
            }
        }
    }

    TTGuiLayerCard CreateCard(TTSceneGraphNode theRoot)
    {
        TTGuiLayerCard aCard = Instantiate(itsLayerCardTemplate, transform);
        aCard.name = "LayerCard_" + theRoot.GetID().ToString("N").Substring(0, 8);
        TTLifecycle.StartGuiControl(aCard);
        aCard.gameObject.SetActive(true);
        aCard.SetLayerID(theRoot.GetID());
        itsCards[theRoot.GetID()] = aCard;
        return aCard;
    }

    public override void OnPointerDown(PointerEventData theData)
    {
        base.OnPointerDown(theData);
        if (itsLockControl == null && itsPointerIDs.Count == 1)
            itsSelection.OnPointerDown(theData, GetNormalizedControlSpacePosition(theData.position));
    }

    public override void OnDrag(PointerEventData theData)
    {
        base.OnDrag(theData);
        if (itsLockControl == null && itsPointerIDs.Count == 1)
            itsSelection.OnPointerDrag(theData, GetNormalizedControlSpacePosition(theData.position));
    }

    public override void OnPointerUp(PointerEventData theData)
    {
        bool aWasDown = itsPointerIDs.Contains(theData.pointerId);
        base.OnPointerUp(theData);
        if (aWasDown && itsPointerIDs.Count == 0)
            itsSelection.OnPointerUp(theData);
    }

    public override void OnTap(PointerEventData theData)
    {
        base.OnTap(theData);
        if (itsLockTap)
        {
            itsLockTap = false;
            return;
        }
        itsSceneGraph.DeselectNodesSelected();
        itsSceneGraph.SelectionChanged();
    }

    void HandleEventButtonNewLayerTap(object theSender, PointerEventData theData)
    {
        if (itsData.GetGuiMode() != TTData.eGuiMode.ePaint)
            SwitchToPaintMode();
        CreateNewLayer();
    }

    // Done leaves painting for animation mode; OK goes back to painting.
    void HandleEventButtonDoneTap(object theSender, PointerEventData theData)
    {
        itsData.SetGuiMode(TTData.eGuiMode.eAnimation, true);
    }

    void HandleEventButtonOKTap(object theSender, PointerEventData theData)
    {
        SwitchToPaintMode();
    }
}
