/*
 * Handles band selection over layer cards. On every drag update it works out which scene-graph
 * root nodes should be selected: those selected at press time, plus those whose card bottom edge
 * falls inside the band. Roots that must leave the selection are deselected at once, with a lock
 * message sent after each one. Roots that must join are collected, sorted by distance from where
 * the drag began and then selected nearest first. One lock request is queued whenever anything
 * changed, and each selection change applies to the root's whole node tree.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TTGuiSelectionLayerArea : TTGuiSelection
{
    /// <summary>
    /// Both collections are rebuilt on every update; they exist as fields only to reuse their
    /// storage.
    /// </summary>
    private readonly HashSet<TTSceneGraphNode> itsRootsSelectedAtStart = new HashSet<TTSceneGraphNode>();
    private readonly List<BandEntry> itsRootsEnteringBand = new List<BandEntry>();

    private TTSceneGraph itsSceneGraph;
    private INodeDepthManager itsDataStoreDepthManager;
    private TTGuiLayerArea itsLayerArea;
    private TTNetworkClient itsNetworkClient;

    public struct BandEntry
    {
        public TTSceneGraphNode Root;
        public float Distance;
        public int Index;
    }

    // Sorted ascending by distance from the band's start edge (theDepth1), then by
    // list index to keep equal-distance roots in their original order.
    public static void SortByDistanceFromBandStart(List<BandEntry> theEntries)
    {
        theEntries.Sort(CompareByDistanceFromBandStart);
    }

    /// <summary>
    /// List.Sort is unstable, so the index tie-break keeps the order deterministic. Distances 0.3
    /// at index 2, 0.1 at index 5 and 0.3 at index 0 sort to indices 5, 0, 2.
    /// </summary>
    private static readonly Comparison<BandEntry> CompareByDistanceFromBandStart = (a, b) =>
    {
        var byDistance = a.Distance.CompareTo(b.Distance);
        return byDistance != 0 ? byDistance : a.Index.CompareTo(b.Index);
    };

    public override void Start()
    {
        base.Start();
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsDataStoreDepthManager = Locator.Resolve<INodeDepthManager>();
        itsLayerArea = KGFAccessor.GetObject<TTGuiLayerArea>();
        itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
    }

    protected override void UpdateSelection(float theDepth1, float theDepth2)
    {
        var depthRangeMin = Mathf.Min(theDepth1, theDepth2);
        var depthRangeMax = Mathf.Max(theDepth1, theDepth2);

        // Reset entries
        itsRootsSelectedAtStart.Clear();
        // Roots selected at press time stay selected for the whole drag; the band can only add
        // roots to them.
        itsRootsSelectedAtStart.UnionWith(itsDataStore.GetSelectedRootNodeIDsAtStart());

        itsRootsEnteringBand.Clear();
        var lockChanged = false;

        var rootNodes = itsSceneGraph.GetSceneGraphRootNodes();

        // The card uses isometric camera (30 degrees (tilted)) so depth also Y position has 1 to 2 ratio.
        // We divide by 2 to convert y to depth range.
        var cardDepthScale = (float)Math.Sin(Mathf.Deg2Rad * 30) / 2;

        for (int i = 0; i < rootNodes.Count; i++)
        {
            var rootNode = rootNodes[i];
            var layerCard = itsLayerArea.GetLayerCardByNode(rootNode);
            if (layerCard == null) continue;

            var rootId = rootNode.GetID();

            var nodeDepthGlobal = itsDataStoreDepthManager.GetNodeDepthModyfiedByAnimations(rootId);

            var nodeDepthLayerArea = itsLayerArea.ConvertToCardDepth(nodeDepthGlobal);

            var cardHeight = layerCard.GetComponent<RectTransform>().sizeDelta.y * cardDepthScale;
            var cardDepthBottom = nodeDepthLayerArea + cardHeight;

            var selectionAtStart = itsRootsSelectedAtStart.Contains(rootNode);

            // Both ends of the band are inclusive, and only the bottom edge counts. A card whose
            // top is inside the band but whose bottom is outside it is not selected.
            var cardBottomEdgeInBand = cardDepthBottom >= depthRangeMin && cardDepthBottom <= depthRangeMax;
            var shouldLayerRootBeSelected = cardBottomEdgeInBand || selectionAtStart;

            // Only roots whose current selection disagrees with the target are touched, so a drag
            // that changes nothing sends no lock traffic.
            if (itsSceneGraph.GetSceneGraphNodesSelected().Contains(rootNode) != shouldLayerRootBeSelected)
            {
                if (shouldLayerRootBeSelected)
                {
                    // The distance is measured from theDepth1, the press end of the band, not from
                    // the band's minimum.
                    itsRootsEnteringBand.Add(new BandEntry
                    {
                        Root = rootNode,
                        Distance = Mathf.Abs(cardDepthBottom - theDepth1),
                        Index = i
                    });
                }
                else
                {
                    SetTreeSelected(rootNode, false);
                    itsNetworkClient.SendNodesLockActive(itsSceneGraph.GetSceneGraphNodesActive());
                    lockChanged = true;
                }
            }
        }

        SortByDistanceFromBandStart(itsRootsEnteringBand);
        foreach (var entry in itsRootsEnteringBand)
        {
            SetTreeSelected(entry.Root, true);
            lockChanged = true;
        }

        if (lockChanged)
        {
            itsNetworkClient.EnqueueNodesLock(itsSceneGraph.GetSceneGraphRootNodesSelected());
        }
    }

    /// <summary>
    /// viewportsAllowed requires both the pro entitlement and the EnableViewports setting. When it
    /// is false, viewport nodes in the tree are skipped for both selecting and deselecting.
    /// </summary>
    private void SetTreeSelected(TTSceneGraphNode theRootNode, bool theIsSelected)
    {
        var nodes = new List<TTSceneGraphNode>();
        itsSceneGraph.GetNodeTree(theRootNode, ref nodes);

        var viewportsAllowed = TTProductIdentity.HasProEntitlement && TTGlobals.GetSetting(TTSetting.EnableViewports);

        foreach (var node in nodes)
        {
            // If viewports is disabled then don't selecte viewports in the tree.
            if (node is TTSceneGraphViewport && !viewportsAllowed) continue;

            itsSceneGraph.SetNodeSelected(node, theIsSelected);
        }
    }
}
