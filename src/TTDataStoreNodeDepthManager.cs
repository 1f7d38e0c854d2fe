using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Depths run 0..1, with higher values further from the camera, so "in front" means a smaller
/// depth.
/// </summary>
public class TTDataStoreNodeDepthManager : KGFObject, IInitializable, INodeDepthManager, ITickable
{
  private const float USABLE_RANGE = 0.96f;
  private const float MAX_MIN_DISTANCE = 0.05f;
  private const float EDGE_MARGIN = 0.02f;
  private const float BUNCH_DISTANCE = 0.006f;
  private const float BUNCH_BOUNDARY_FACTOR = 1.5f;

  public static readonly float itsUniverseSize = 5000f;
  /// <summary>
  /// Derived sizes: 5000 / 500000 = 0.01 for a line, and 0.01 / 10000 = 0.000001 for a point.
  /// </summary>
  public static readonly float itsLineThickness = itsUniverseSize / 500000f;
  public static readonly float itsPointThickness = itsLineThickness / 10000f;
  public static readonly int itsMaxNumberOfRootLayers = 100;

  private TTDataStore itsDataStore;
  private TTData itsData;
  private TTSceneGraph itsSceneGraph;
  private ISpriteManager itsSpriteManager;
  private readonly Dictionary<Guid, float> itsExpansionSeedDepths = new Dictionary<Guid, float>();

  private float? itsCreationDepthHint;

  /// <summary>
  /// Set once and read by the next non-viewport creation, which puts the copy BUNCH_DISTANCE behind
  /// the reference and then clears it.
  /// </summary>
  private float? itsNextDuplicateBehindDepth;


  public void Initialize()
  {
    Locator.Register<INodeDepthManager>(this);
    itsDataStore = KGFAccessor.GetObject<TTDataStore>();
    itsData = KGFAccessor.GetObject<TTData>();
    itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
  }


  public void SetCreationDepthHint(float theDepth)
  {
    itsCreationDepthHint = theDepth;
  }

  public void SetNextDuplicateBehind(float theReferenceDepth)
  {
    itsNextDuplicateBehindDepth = theReferenceDepth;
  }

  public void ClearNextDuplicateBehind()
  {
    itsNextDuplicateBehindDepth = null;
  }

  /// <summary>
  /// theBunchTight: for a new node dropped on an existing visual group (Compress drop),
  /// step from the lowest root instead of calculating spacing.
  /// </summary>
  public float GetNewCreationDepth(bool theCreatedNodeIsViewport, bool theCreateBehind,
                                   bool theBunchTight = false)
  {
    // A pending duplicate-behind request wins over every other rule, including selection and the
    // hint. Viewports never consume it.
    if (!theCreatedNodeIsViewport && itsNextDuplicateBehindDepth.HasValue)
    {
      float aBehindDepth = itsNextDuplicateBehindDepth.Value + BUNCH_DISTANCE;
      itsNextDuplicateBehindDepth = null;
      return aBehindDepth;
    }

    
    // Default used when nothing else applies. Every branch below overwrites it.
    float aNewDepth = 0.5f;
    List<TTSceneGraphNode> aSelectedRoots = itsSceneGraph.GetSceneGraphRootNodesSelected();
    if (aSelectedRoots.Count > 0)
    {
      // Sort selected roots by depth
      List<TTSceneGraphNode> aSelectedRootsSorted = new List<TTSceneGraphNode>(aSelectedRoots);
      aSelectedRootsSorted.Sort(TTSceneGraphNode.DepthLocalSort);
      List<TTSceneGraphNode> aSelectedViewports = new List<TTSceneGraphNode>();
      foreach (TTSceneGraphNode aNode in aSelectedRootsSorted)
      {
        if (aNode is TTSceneGraphViewport)
          aSelectedViewports.Add(aNode);
      }
      List<TTSceneGraphNode> aSelectedLayersAndGroups = new List<TTSceneGraphNode>();
      foreach (TTSceneGraphNode aNode in aSelectedRootsSorted)
      {
        if (aNode is TTSceneGraphLayer)
          aSelectedLayersAndGroups.Add(aNode);
        if (aNode is TTSceneGraphEmpty)
          aSelectedLayersAndGroups.Add(aNode);
      }

      if (theCreatedNodeIsViewport)
      {
        aNewDepth = GetDefaultViewportDepth();
        // The new viewport goes 0.01 in front of the frontmost selected viewport, which is first
        // after the depth sort.
        if (aSelectedViewports.Count != 0)
          aNewDepth = aSelectedViewports[0].GetDepth() - 0.01f;
      }
      else
      {
        aNewDepth = 0.5f;
        if (aSelectedLayersAndGroups.Count != 0)
        {
          int aTotalNodeCount = itsSceneGraph.GetSceneGraphRootNodes().Count;
          // The count is +1 because the new node is not yet a root, so spacing is sized for the
          // scene after creation.
          float aMinDistance = theBunchTight ? BUNCH_DISTANCE : GetAdaptiveMinDistance(aTotalNodeCount + 1);
          if (theCreateBehind)
            aNewDepth = aSelectedLayersAndGroups[0].GetDepth() + aMinDistance;
          else
            aNewDepth = aSelectedLayersAndGroups[0].GetDepth() - aMinDistance;
        }
      }
    }
    else if (itsCreationDepthHint.HasValue)
    {
      // Use drop position or parent depth hint
      int aTotalNodeCount = itsSceneGraph.GetSceneGraphRootNodes().Count;
      // The hint is only used when nothing is selected, and it is cleared once used. An unused
      // hint lingers until the next creation without a selection.
      float aMinDistance = GetAdaptiveMinDistance(aTotalNodeCount + 1);

      // Place slightly in front of the hint (closer to camera)
      aNewDepth = itsCreationDepthHint.Value - aMinDistance;

      itsCreationDepthHint = null; // Clear hint
    }
    else if (theCreatedNodeIsViewport)
    {
      aNewDepth = GetDefaultViewportDepth();
    }
    else if (itsSceneGraph.GetSceneGraphRootNodes().Count > 1)
    {
      // -1 is GetLowestDepth's "no roots" sentinel. A real node could only report -1 if its depth
      // were outside 0..1.
      if (GetLowestDepth() == -1.0f)
      {
        aNewDepth = 0.5f;
      }
      else
      {
        // Random.Range(0.01, 0.02) gives a random step in front of the frontmost root, so repeated
        // creations rarely land on the exact same depth.
        float aOffset = UnityEngine.Random.Range(0.01f, EDGE_MARGIN);
        aNewDepth = GetLowestDepth() - aOffset;
      }
    }
    else
    {
      aNewDepth = 0.5f;
      // This uses exact float equality, so it only catches a node sitting at exactly 0.5.
      if (GetHasNodeAlreadyDepthOf(aNewDepth))
      {
         float aOffset = UnityEngine.Random.Range(0.01f, EDGE_MARGIN);
         aNewDepth -= aOffset;
      }
      else
      {
        float aOffset = UnityEngine.Random.Range(0.005f, 0.01f);
        aNewDepth += aOffset;
      }
    }

    return aNewDepth;
  }


  private bool GetHasNodeAlreadyDepthOf(float theDepth) {
    foreach (TTSceneGraphNode aNode in itsSceneGraph.GetSceneGraphRootNodes()) {
      if (aNode.GetIsImportantForDepth() == false)
        continue;
      if (aNode.GetDepth() == theDepth)
        return true;
    }
    return false;
  } 


  private float GetDefaultViewportDepth()
  {
    return -0.1f;
  }


  private float GetSmallestDepthOfFreezedNodes()
  {
    // 1.0 stands for "no frozen nodes". The frozen check in SetNodeDepth then never triggers.
    float aSmallestDepth = 1.0f;
    List<TTSceneGraphNode> aFreezedNodes = itsSceneGraph.GetSceneGraphNodesFreezed();
    foreach (TTSceneGraphNode aFreezedNode in aFreezedNodes)
    {
      if (aFreezedNode.GetDepth() < aSmallestDepth)
        aSmallestDepth = aFreezedNode.GetDepth();
    }
    return aSmallestDepth;
  }


  public void SetNodeDepth(Guid theNodeID, float theDepth,
                           bool theFromRedistribution = false)
  {
    // Per-node drag limits, when present, replace the plain 0..1 clamp. They are only filled in by
    // CalculateMinDepthsForSelectedNodes.
    float aLimitedDepth = Mathf.Clamp(theDepth, 0.0f, 1.0f);

    if (itsMinDepthsForSelectedNodes.ContainsKey(theNodeID))
      aLimitedDepth = Mathf.Clamp(theDepth, itsMinDepthsForSelectedNodes[theNodeID],
                                             itsMaxDepthsForSelectedNodes[theNodeID]);

    // Keep nodes above freezed ones
    if (GetSmallestDepthOfFreezedNodes() < .01f)
    {
      // This only applies when a frozen node sits below 0.01. Other nodes are then kept at least
      // 0.001 beyond it.
      if (aLimitedDepth <= GetSmallestDepthOfFreezedNodes())
        aLimitedDepth = GetSmallestDepthOfFreezedNodes() + 0.001f;
    }

    TTSceneGraphNode aNode = itsSceneGraph.GetSceneGraphNode(theNodeID);
    if (aNode != null)
    {
      if (aNode.GetDepth() != aLimitedDepth)
      {
        // Auto key move animation should not trigger recursion from overlap-avoiding otherwise keys might get created on the same time at many nodes.
        bool aAutoKeyCreation = itsData.GetRecordingAnimationStatus() ==
                                TTData.eRecordingAnimationStatus.eRecording
                                && !theFromRedistribution;
        // Redistribution moves never create animation keys, even while recording.
        aNode.SetDepth(aLimitedDepth, aAutoKeyCreation);
      }
    }
    else
    {
      Debug.LogError("no layer or group with id=" + theNodeID);
    }
  }


  public int CompareNodesByDepth(Guid theID1, Guid theID2)
  {
    float aDepth1 = GetNodeDepth(theID1);
    float aDepth2 = GetNodeDepth(theID2);
    return aDepth1.CompareTo(aDepth2);
  }


  public void UpdateMethod()
  {

  }

  
  /// <summary>
  /// Calculate adaptive minimum distance based on node count.
  /// With many nodes, distances shrink so all nodes fit in [0,1] range.
  /// </summary>
  private float GetAdaptiveMinDistance(int nodeCount)
  {
    // Example: 5 nodes give min(0.96/6, 0.05) = 0.05. 30 nodes give 0.96/31 ≈ 0.031.
    if (nodeCount <= 1)
      return MAX_MIN_DISTANCE;
    return Mathf.Min(USABLE_RANGE / (nodeCount + 1), MAX_MIN_DISTANCE);
  }


  private float GetMinDistanceBetweenNodes()
  {
    List<TTSceneGraphNode> aNodes = GetVisibleRootNodes();
    return GetAdaptiveMinDistance(aNodes.Count);
  }


  private List<TTSceneGraphNode> GetVisibleRootNodes()
  {
    List<TTSceneGraphNode> aNodes = new List<TTSceneGraphNode>(itsSceneGraph.GetSceneGraphRootNodes());
    // Higher depth = further from camera = listed first
    aNodes.Sort((a, b) => b.GetDepth().CompareTo(a.GetDepth()));
    return aNodes;
  }
  

  private bool CanMoveNode(TTSceneGraphNode theNode)
  {
    if (itsSceneGraph.GetSceneGraphNodesActive().Contains(theNode))
      return false;

    if (itsSceneGraph.GetNodeIsLockedActive(theNode))
      return false;

    // While recording or playing, selected roots belong to the user's edit and are not moved.
    if (itsData.GetRecordingAnimationStatus() != TTData.eRecordingAnimationStatus.eNone &&
        itsSceneGraph.GetSceneGraphRootNodesSelected().Contains(theNode))
      return false;

    if (theNode.GetNodeAnimations().GetDepthAnimationsAttached())
      return false;

    if (itsSceneGraph.GetSceneGraphViewports().ContainsKey(theNode.GetID()))
      return false;//Viewports shall not be re-layered

    return true;
  }
  

  public List<TTSceneGraphNode> Redistribute(HashSet<Guid> theAnchorNodeIDs = null)
  {
    List<TTSceneGraphNode> aNodes = GetVisibleRootNodes();
    return EnforceMinimumDistances(aNodes, theAnchorNodeIDs);
  }


  /// <summary>
  /// Enforce minimum distances between sorted nodes (highest depth first).
  /// Two-pass algorithm: push down overlapping nodes, then push up.
  /// Skips layers with depth animations.
  /// Content-identical adjacent nodes (a bunch) sit BUNCH_DISTANCE apart; runs of
  /// such nodes are collapsed onto one BUNCH_DISTANCE ladder before the push passes.
  /// </summary>
  private List<TTSceneGraphNode> EnforceMinimumDistances(List<TTSceneGraphNode> sortedNodes,
                                                          HashSet<Guid> anchorNodeIDs)
  {
    // Returns only the nodes whose depth actually changed, so callers can refresh or record just
    // those.
    List<TTSceneGraphNode> aMovedNodes = new List<TTSceneGraphNode>();
    int aNodeCount = sortedNodes.Count;
    if (aNodeCount <= 1)
      return aMovedNodes;

    bool[] aMovable = new bool[aNodeCount];
    float[] aDepths = new float[aNodeCount];
    for (int i = 0; i < aNodeCount; i++)
    {
      TTSceneGraphNode aNode = sortedNodes[i];
      aDepths[i] = aNode.GetDepth();
      aMovable[i] = CanMoveNode(aNode);
      if (anchorNodeIDs != null && anchorNodeIDs.Contains(aNode.GetID()))
        aMovable[i] = false; // action target stays; neighbours are pushed away instead
    }
    
    // This gap only decides which close, identical neighbours count as a bunch. The final spacing
    // uses aKeyGap.
    float aNormalGap = GetAdaptiveMinDistance(aNodeCount);
    bool[] aBunchGap = new bool[aNodeCount - 1];
    int aBunchKeyCount = 0;
    for (int i = 0; i < aNodeCount - 1; i++)
    {
      aBunchGap[i] = AreNodesContentIdentical(sortedNodes[i], sortedNodes[i + 1])
                     && aDepths[i] - aDepths[i + 1] < aNormalGap;
      if (!aBunchGap[i])
        aBunchKeyCount++;
    }

    // Only non-bunch gaps count as key points for the normal spacing, so bunches
    // stack BUNCH_DISTANCE apart while distinct content keeps full distance.
    float aKeyGap = GetAdaptiveMinDistance(1 + aBunchKeyCount);
    // The bunch step never exceeds the key gap, even in very crowded scenes.
    float aBunchDistance = Mathf.Min(BUNCH_DISTANCE, aKeyGap);
    // Normal gaps bordering a bunch get BUNCH_BOUNDARY_FACTOR times the key gap.
    float aBorderGap = aKeyGap * BUNCH_BOUNDARY_FACTOR;
    float[] aGapMinDist = new float[aNodeCount - 1];
    for (int i = 0; i < aNodeCount - 1; i++)
    {
      if (aBunchGap[i])
      {
        aGapMinDist[i] = aBunchDistance;
        continue;
      }
      bool aBordersBunch = (i > 0 && aBunchGap[i - 1]) || (i < aNodeCount - 2 && aBunchGap[i + 1]);
      aGapMinDist[i] = aBordersBunch ? aBorderGap : aKeyGap;
    }
    
    // Bunches are collapsed before pushing, so the push passes see a tight ladder rather than
    // scattered copies.
    CollapseBunchRuns(aDepths, aMovable, aBunchGap, aNodeCount, aBunchDistance);
    
    // Push down: nodes too close to node above must move lower
    for (int i = 0; i < aNodeCount - 1; i++)
    {
      // An unmovable lower node is left where it is, even if the gap stays too small. The push-up
      // pass may then move the upper node instead.
      if (aDepths[i] - aDepths[i + 1] < aGapMinDist[i] && aMovable[i + 1])
      {
        aDepths[i + 1] = aDepths[i] - aGapMinDist[i];
      }
    }
    
    // Push up: nodes too close to node below must move higher
    for (int i = aNodeCount - 1; i > 0; i--)
    {
      if (aDepths[i - 1] - aDepths[i] < aGapMinDist[i - 1] && aMovable[i - 1])
      {
        aDepths[i - 1] = aDepths[i] + aGapMinDist[i - 1];
      }
    }
    
    // Re-spread nodes that were pushed far above or below the [EDGE_MARGIN, 0.98] range
    bool aNeedsRespread = false;
    for (int i = 0; i < aNodeCount; i++)
    {
      // The range 0.98..0.02 leaves EDGE_MARGIN at both ends, so depths clamped to 0 or 1 are
      // caught here.
      if (aDepths[i] > 0.98f || aDepths[i] < EDGE_MARGIN)
      {
        aNeedsRespread = true;
        break;
      }
    }
    if (aNeedsRespread)
    {
      RespreadFromEdges(aDepths, aMovable, aNodeCount, aGapMinDist);
    }
    
    // Apply new depths
    for (int i = 0; i < aNodeCount; i++)
    {
      float aOldDepth = sortedNodes[i].GetDepth();
      // Approximately skips float noise, so unchanged nodes are not written back or reported.
      if (!Mathf.Approximately(aDepths[i], aOldDepth))
      {
        SetNodeDepth(sortedNodes[i].GetID(), aDepths[i], true);
        aMovedNodes.Add(sortedNodes[i]);
      }
    }

    return aMovedNodes;
  }
  
  /// <summary>
  /// Two layers are content-identical when they share their content; two groups when
  /// their children are content-identical. Other node types never match.
  /// </summary>
  private bool AreNodesContentIdentical(TTSceneGraphNode theA, TTSceneGraphNode theB)
  {
    // A node is never identical to itself, so a duplicate entry in the list cannot form a bunch.
    if (theA == null || theB == null || theA == theB)
      return false;

    TTSceneGraphLayer aLayerA = theA as TTSceneGraphLayer;
    TTSceneGraphLayer aLayerB = theB as TTSceneGraphLayer;
    if (aLayerA != null && aLayerB != null)
      return aLayerA.SharesContentWith(aLayerB);

    TTSceneGraphEmpty aGroupA = theA as TTSceneGraphEmpty;
    TTSceneGraphEmpty aGroupB = theB as TTSceneGraphEmpty;
    return aGroupA != null && aGroupB != null && AreGroupsContentIdentical(aGroupA, aGroupB);
  }
  
  /// <summary>
  /// Two groups are content-identical when they have the same number of children and
  /// each depth-sorted child pair is content-identical
  /// </summary>
  private bool AreGroupsContentIdentical(TTSceneGraphEmpty theA, TTSceneGraphEmpty theB)
  {
    Guid[] aChildrenA = itsDataStore.GetChildren(theA.GetID());
    Guid[] aChildrenB = itsDataStore.GetChildren(theB.GetID());
    // Empty groups never match, so two empty groups are not bunched.
    if (aChildrenA.Length == 0 || aChildrenA.Length != aChildrenB.Length)
      return false;

    List<Guid> aSortedA = new List<Guid>(aChildrenA);
    // Children are compared pairwise in depth order. Identical sets in a different stacking order
    // do not match.
    aSortedA.Sort(CompareNodesByDepth);
    List<Guid> aSortedB = new List<Guid>(aChildrenB);
    aSortedB.Sort(CompareNodesByDepth);

    for (int i = 0; i < aSortedA.Count; i++)
    {
      TTSceneGraphNode aChildA = itsSceneGraph.GetSceneGraphNode(aSortedA[i]);
      TTSceneGraphNode aChildB = itsSceneGraph.GetSceneGraphNode(aSortedB[i]);
      if (!AreNodesContentIdentical(aChildA, aChildB))
        return false;
    }
    return true;
  }

  /// <summary>
  /// Collapses runs of adjacent bunch-gaps (member[i] and member[i+1] content identical)
  /// onto a single BUNCH_DISTANCE ladder. When a run holds an unmovable member, the
  /// ladder is anchored at the first such member; otherwise it is centered on the
  /// run's mean depth. Unmovable members keep their depth.
  /// </summary>
  private void CollapseBunchRuns(float[] depths, bool[] movable, bool[] isBunchGap, int count,
                                 float bunchDist)
  {
    int i = 0;
    while (i < count - 1)
    {
      if (!isBunchGap[i])
      {
        i++;
        continue;
      }

      int j = i + 1;
      while (j < count - 1 && isBunchGap[j])
        j++;

      // The first unmovable member fixes the ladder's top value at its own index. Members before
      // it therefore end up above its depth.
      int anchor = -1;
      for (int k = i; k <= j; k++)
      {
        if (!movable[k])
        {
          anchor = k;
          break;
        }
      }

      float aRunTop;
      if (anchor >= 0)
      {
        aRunTop = depths[anchor];
      }
      else
      {
        int aRunLength = j - i + 1;
        float aDepthSum = 0f;
        for (int k = i; k <= j; k++)
          aDepthSum += depths[k];
        float aMean = aDepthSum / aRunLength;
        anchor = i;
        // Example: three members with mean 0.5 and step 0.006 give tops 0.506, 0.5, 0.494.
        aRunTop = aMean + (aRunLength - 1) * bunchDist * 0.5f; // centered on the block
      }

      for (int k = i; k <= j; k++)
      {
        if (movable[k])
          depths[k] = aRunTop - (k - anchor) * bunchDist;
      }

      i = j + 1;
    }
  }

  /// <summary>
  /// When push-down/push-up moves nodes far above 0.98 or below the reserved 0.02,
  /// this redistributes the overflowed nodes between their actual furthest neighbor
  /// and the boundary, preserving per-gap min distances.
  /// </summary>
  private void RespreadFromEdges(float[] depths, bool[] movable, int count, float[] gapMinDist)
  {
    // Top overflow: nodes above 0.98
    int aTopCount = 0;
    // Only a leading run of movable overflowed nodes is respread. An unmovable node stops the run.
    while (aTopCount < count && depths[aTopCount] > 0.98f && movable[aTopCount])
      aTopCount++;

    if (aTopCount > 0)
    {
      // If every node overflowed, the span reaches down to EDGE_MARGIN.
      float aAnchorDepth = aTopCount < count ? depths[aTopCount] : EDGE_MARGIN;
      float aUpper = 0.98f;
      float aNeeded = 0f;
      for (int i = 0; i < aTopCount && i < count - 1; i++)
        aNeeded += gapMinDist[i];

      float aAvailable = aUpper - aAnchorDepth;
      // Gaps are scaled down only when they do not fit the available room, so per-gap ratios are
      // kept.
      float aScale = (aNeeded > aAvailable && aNeeded > 0f) ? aAvailable / aNeeded : 1f;

      depths[0] = aUpper;
      for (int i = 1; i < aTopCount; i++)
      {
        depths[i] = depths[i - 1] - gapMinDist[i - 1] * aScale;
      }
    }

    // Bottom overflow: nodes below 0.02
    int aBottomIdx = count - 1;
    while (aBottomIdx >= 0 && depths[aBottomIdx] < EDGE_MARGIN && movable[aBottomIdx])
      aBottomIdx--;
    aBottomIdx++;

    if (aBottomIdx < count)
    {
      float aAnchorDepth = aBottomIdx > 0 ? depths[aBottomIdx - 1] : 0.98f;
      float aLower = EDGE_MARGIN;
      float aNeeded = 0f;
      for (int i = Mathf.Max(aBottomIdx - 1, 0); i < count - 1; i++)
        aNeeded += gapMinDist[i];

      float aAvailable = aAnchorDepth - aLower;
      float aScale = (aNeeded > aAvailable && aNeeded > 0f) ? aAvailable / aNeeded : 1f;

      depths[count - 1] = aLower;
      for (int i = count - 2; i >= aBottomIdx; i--)
      {
        depths[i] = depths[i + 1] + gapMinDist[i] * aScale;
      }
    }

    // Safety clamp
    for (int i = 0; i < count; i++)
      depths[i] = Mathf.Clamp(depths[i], 0f, 1f);
  }
  
  public List<TTSceneGraphNode> MakeRoomForExpandingGroup(Guid theGroupID)
  {
    float aGroupDepth = GetNodeDepth(theGroupID);
    Guid[] aChildren = itsDataStore.GetChildren(theGroupID);

    // Children start from the group depth while the transition plays.
    itsExpansionSeedDepths.Clear();
    foreach (Guid aChildID in aChildren)
      itsExpansionSeedDepths[aChildID] = aGroupDepth;

    if (aChildren.Length == 0)
      return new List<TTSceneGraphNode>();

    HashSet<Guid> aChildrenSet = new HashSet<Guid>(aChildren);

    // Find local neighbors: closest node above and below group depth
    float aUpperLimit = 0.98f;
    float aLowerLimit = EDGE_MARGIN;
    List<TTSceneGraphNode> aAllNodes = GetVisibleRootNodes();
    foreach (TTSceneGraphNode aNode in aAllNodes)
    {
      Guid aNodeID = aNode.GetID();
      // The group itself and its own children must not bound the space the children expand into.
      if (aNodeID == theGroupID || aChildrenSet.Contains(aNodeID))
        continue;
      float aDepth = aNode.GetDepth();
      if (aDepth > aGroupDepth && aDepth < aUpperLimit)
        aUpperLimit = aDepth;
      if (aDepth < aGroupDepth && aDepth > aLowerLimit)
        aLowerLimit = aDepth;
    }

    int aChildCount = aChildren.Length;
    int aTotalCount = aAllNodes.Count + aChildCount;
    float aMinSpacing = GetAdaptiveMinDistance(aTotalCount);
    // Pad edge boundaries to prevent children from clamping right against group neighbors
    float aPadding = aMinSpacing * 0.25f;
    aUpperLimit -= aPadding;  // Shrink the top bounds inward
    aLowerLimit += aPadding;  // Shrink the bottom bounds inward
    // With no room between the neighbours, the whole column collapses onto the group depth.
    if (aLowerLimit >= aUpperLimit) { aLowerLimit = aGroupDepth; aUpperLimit = aGroupDepth; }

    // The children form one column centered on the group depth: content-identical
    // neighbours BUNCH_DISTANCE apart, others by the adaptive spacing. Without enough
    // room between the neighbours the column is scaled down and clamped into that space.
    List<Guid> aGroupChildrenSorted = new List<Guid>(aChildren);
    // Sorting uses the children's current depths, so their relative order survives the expansion.
    aGroupChildrenSorted.Sort(CompareNodesByDepth); // lowest depth first

    if (aChildCount == 1)
    {
      SetNodeDepth(aGroupChildrenSorted[0], aGroupDepth, theFromRedistribution: true);
    }
    else
    {
      float[] aGaps = new float[aChildCount - 1];
      float aGapSum = 0f;
      for (int i = 0; i < aChildCount - 1; i++)
      {
        TTSceneGraphNode aA = itsSceneGraph.GetSceneGraphNode(aGroupChildrenSorted[i]);
        TTSceneGraphNode aB = itsSceneGraph.GetSceneGraphNode(aGroupChildrenSorted[i + 1]);
        aGaps[i] = AreNodesContentIdentical(aA, aB) ? BUNCH_DISTANCE : aMinSpacing;
        aGapSum += aGaps[i];
      }

      float aAvailableSpan = aUpperLimit - aLowerLimit;
      float aScale = (aGapSum > aAvailableSpan && aGapSum > 0f) ? aAvailableSpan / aGapSum : 1f;
      float aColumnHeight = aGapSum * aScale;
      // The column is centred on the group depth, then shifted to stay inside the padded limits.
      // When it fills the span, its top sits on the lower limit.
      float aSpanTop = Mathf.Clamp(aGroupDepth - aColumnHeight * 0.5f,
                                   aLowerLimit, Mathf.Max(aLowerLimit, aUpperLimit - aColumnHeight));

      // Lay the members out from the lowest depth upward
      float aDepth = aSpanTop;
      SetNodeDepth(aGroupChildrenSorted[0], aDepth, theFromRedistribution: true);
      for (int i = 1; i < aChildCount; i++)
      {
        aDepth += aGaps[i - 1] * aScale;
        SetNodeDepth(aGroupChildrenSorted[i], aDepth, theFromRedistribution: true);
      }
    }

    // Collect the children
    List<TTSceneGraphNode> aMovedNodes = new List<TTSceneGraphNode>();
    foreach (Guid aChildID in aChildren)
    {
      TTSceneGraphNode aNode = itsSceneGraph.GetSceneGraphNode(aChildID);
      if (aNode != null)
        aMovedNodes.Add(aNode);
    }
    return aMovedNodes;
  }
  /// <summary>
  /// Consumes the node's pending seed depth set when its group was expanded.
  /// </summary>
  public bool TryConsumeExpansionSeedDepth(Guid theNodeID, out float theDepth)
  {
    // Each seed can be read only once. A second call for the same node returns false.
    if (itsExpansionSeedDepths.TryGetValue(theNodeID, out theDepth))
    {
      itsExpansionSeedDepths.Remove(theNodeID);
      return true;
    }

    return false;
  }

  /// <summary>
  /// node depth in world including group animation modifications
  /// </summary>
  public float GetNodeDepthWorld(Guid theObjectID)
  {
    TTSceneGraphNode aNode = itsSceneGraph.GetSceneGraphNode(theObjectID);
    if (aNode != null)
      return aNode.GetDepthWorld();

    // Unknown ids give 0, which is a valid depth, so callers cannot tell them apart from a node at
    // 0.
    return 0f;
  }
  
  /// <summary>
  /// node depth
  /// </summary>
  public float GetNodeDepth(Guid theObjectID)
  {
    TTSceneGraphNode aNode = itsSceneGraph.GetSceneGraphNode(theObjectID);
    if (aNode != null)
      return aNode.GetDepth();

    return 0f;
  }
  
  /// <summary>
  /// node depth including group animation modifications, no timeshift
  /// </summary>
  public float GetNodeDepthModyfiedByAnimations(Guid theObjectID)
  {
    TTSceneGraphNode aNode = itsSceneGraph.GetSceneGraphNode(theObjectID);
    if (aNode != null)
      return aNode.GetDepthModyfiedByAnimations();

    return 0f;
  }

  public float GetAverageDepthOfNodes(List<TTSceneGraphNode> theNodes)
  {
    float aDepthSum = 0f;
    foreach (TTSceneGraphNode aNode in theNodes)
      aDepthSum += aNode.GetDepth();
    // An empty list divides by zero and returns NaN.
    aDepthSum /= theNodes.Count;
    return aDepthSum;
  }
  

  //restrictions for depth setting for gizmo dragging and multilayer depth changing
  private Dictionary<Guid,float> itsMinDepthsForSelectedNodes = new Dictionary<Guid, float>();
  private Dictionary<Guid,float> itsMaxDepthsForSelectedNodes = new Dictionary<Guid, float>();
  
  //overlap avoiding limitation for selected layers only
  public void CalculateMinDepthsForSelectedNodes()
  {
    itsMinDepthsForSelectedNodes.Clear();
    itsMaxDepthsForSelectedNodes.Clear();
    List<TTSceneGraphNode> aSelectedNodes = itsSceneGraph.GetSceneGraphRootNodesSelected();
    aSelectedNodes.Sort(itsSceneGraph.CompareNodesByDepth);

    // Example: with a 0.05 spacing, selected nodes keep 0.01 apart from each edge. Index n among
    // the selected nodes gets a floor of n×0.01, and the mirrored ceiling counts down from 1.
    float aMinDistance = GetMinDistanceBetweenNodes() / 5f;//because we are hacking the depth of the layer we will break overlap avoiding if we dont divide here
    float aDepth = 0f;
    foreach (TTSceneGraphNode aSelectedNode in aSelectedNodes)
    {
      itsMinDepthsForSelectedNodes.Add(aSelectedNode.GetID(), aDepth);
      aDepth += aMinDistance;
    }
    
    aSelectedNodes.Reverse();
    aDepth = 1f;
    foreach (TTSceneGraphNode aSelectedNode in aSelectedNodes)
    {
      itsMaxDepthsForSelectedNodes.Add(aSelectedNode.GetID(), aDepth);
      aDepth -= aMinDistance;
    }
  }

  private float GetLowestDepth() {
    // The last entry is taken as the lowest depth, which assumes this list is sorted from highest
    // depth to lowest.
    List<TTSceneGraphNode> aNodes = itsSceneGraph.GetSceneGraphRootNodesSortedByDepth();
    if (aNodes.Count > 0)
      return aNodes[aNodes.Count - 1].GetDepth();
    return -1f;
  }
}
