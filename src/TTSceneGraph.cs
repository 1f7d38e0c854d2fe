/*
 * Keeps every scene-graph node in one Guid dictionary and also in a dictionary for its kind. The
 * Add methods fill them through Register, and RemoveNodeFromTrackingFast empties them when a
 * node's EventDestroy reaches HandleNodeDestroy. Layers, empties and viewports also go into a
 * creation-ordered content list. The root list and the depth-sorted layer list are rebuilt from it
 * lazily, only after registration, removal or MarkDepthDirty has set a dirty flag. Selection,
 * active, freeze and favourite state are plain node lists, while locks are Guid lists per peer
 * network ID that the network messages subscribed in Initialize replace wholesale. Bulk-creation
 * and batch-selection counters hold back their events until the outermost End call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Registry of every scene-graph node by Guid and by kind, with the selection, active, lock, freeze
/// and favourite state that the GUI, the data store and the network read.
/// </summary>
public class TTSceneGraph : KGFObject, IInitializable
{
    /// <summary>
    /// Fixed ID of the hidden parking node that GetNirvana builds; GetSceneGraphRootNodesSelected
    /// leaves a node with this ID out.
    /// </summary>
    public static readonly Guid itsIDNirvana = new Guid("00000000-0000-0000-0000-00000000a1a1");

    /// <summary>
    /// Raised by Register for each new node outside bulk creation; during bulk creation the IDs are
    /// gathered and delivered once through EventBulkCreationComplete.
    /// </summary>
    public Action<Guid> EventNodeCreated;
    public Action<List<Guid>> EventBulkCreationComplete;
    /// <summary>
    /// Raised by DeleteSceneGraphNode only when a single delete took more than one node out of the
    /// registry.
    /// </summary>
    public Action EventBulkDeletionComplete;
    public Action<Guid> EventNodeSelected;
    public Action<Guid> EventNodeDeselected;
    public Action<Guid> EventNodeActivated;
    public Action<Guid> EventNodeDeactivated;
    public Action<int> EventSelectionChanged;
    /// <summary>
    /// Raised after any lock message from a peer, by ApplyPendingLocks, and by EndBatchSelection
    /// once its depth is zero.
    /// </summary>
    public Action EventLockingChanged;
    public Action EventFreezingChanged;
    public Action EventFavouriteSelectionChanged;
    /// <summary>
    /// Gets the nodes that were locked before a peer's lock list was replaced and are locked by no
    /// peer, on neither themselves nor an ancestor, afterwards.
    /// </summary>
    public Action<List<TTSceneGraphNode>> EventNodesFullyUnlocked;
    /// <summary>
    /// These three are raised from HandleNodeDestroy by node kind, after the node has already left
    /// every registry list.
    /// </summary>
    public Action<Guid> EventNodeDestroyedLayer;
    public Action<Guid> EventNodeDestroyedEmpty;
    public Action<Guid> EventNodeDestroyedViewport;

    /// <summary>
    /// Only ever incremented, by MarkDepthDirty, so a changed value means depth was invalidated
    /// since it was last read.
    /// </summary>
    public int DepthCalcGeneration { get; private set; }
    /// <summary>
    /// Incremented only when a re-sort yields a layer order that differs from the previous one, not
    /// on every dirty re-sort.
    /// </summary>
    public int DepthSortGeneration { get; private set; }
    public bool IsBulkCreating { get { return itsBulkDepth > 0; } }

    /// <summary>
    /// Master registry by node ID; registering a second node under an existing ID replaces the
    /// entry.
    /// </summary>
    Dictionary<Guid, TTSceneGraphNode> itsNodes = new Dictionary<Guid, TTSceneGraphNode>();
    Dictionary<Guid, TTSceneGraphLayer> itsLayers = new Dictionary<Guid, TTSceneGraphLayer>();
    Dictionary<Guid, TTSceneGraphLine> itsLines = new Dictionary<Guid, TTSceneGraphLine>();
    Dictionary<Guid, TTSceneGraphMesh> itsMeshes = new Dictionary<Guid, TTSceneGraphMesh>();
    Dictionary<Guid, TTSceneGraphImage> itsImages = new Dictionary<Guid, TTSceneGraphImage>();
    Dictionary<Guid, TTSceneGraphEmpty> itsEmpties = new Dictionary<Guid, TTSceneGraphEmpty>();
    Dictionary<Guid, TTSceneGraphViewport> itsViewports = new Dictionary<Guid, TTSceneGraphViewport>();
    Dictionary<Guid, TTSceneGraphCamera> itsCameras = new Dictionary<Guid, TTSceneGraphCamera>();
    Dictionary<Guid, TTSceneGraphAnimation> itsAnimations = new Dictionary<Guid, TTSceneGraphAnimation>();
    Dictionary<Guid, TTSceneGraphAnimations> itsAnimationsNodes = new Dictionary<Guid, TTSceneGraphAnimations>();
    Dictionary<Guid, TTSceneGraphRecording> itsRecordings = new Dictionary<Guid, TTSceneGraphRecording>();
    /// <summary>
    /// Animations in insertion order, kept in step with itsAnimations by
    /// RemoveNodeFromTrackingFast.
    /// </summary>
    List<TTSceneGraphAnimation> itsAnimationList = new List<TTSceneGraphAnimation>();

    // Layers, empties and viewports in creation order; the root list is derived from them.
    List<TTSceneGraphNode> itsContentNodes = new List<TTSceneGraphNode>();
    /// <summary>
    /// Cache filled by GetSceneGraphRootNodes only while itsStructureDirty is set.
    /// </summary>
    List<TTSceneGraphNode> itsRootNodes = new List<TTSceneGraphNode>();
    /// <summary>
    /// Last order handed out; it is replaced by a new list, never changed in place, when the order
    /// changes.
    /// </summary>
    List<TTSceneGraphLayer> itsLayersSorted = new List<TTSceneGraphLayer>();
    /// <summary>
    /// Both flags start true so the first read builds the caches.
    /// </summary>
    bool itsStructureDirty = true;
    bool itsDepthSortDirty = true;

    List<TTSceneGraphNode> itsSelected = new List<TTSceneGraphNode>();
    /// <summary>
    /// Nodes enter this list only through the private SetNodeActive, called on selected nodes, and
    /// deselecting removes them, so active nodes are also selected.
    /// </summary>
    List<TTSceneGraphNode> itsActive = new List<TTSceneGraphNode>();
    List<TTSceneGraphNode> itsFreezed = new List<TTSceneGraphNode>();
    List<TTSceneGraphNode> itsFavouritesSelected = new List<TTSceneGraphNode>();
    /// <summary>
    /// Peer network ID to the node IDs that peer holds; each message replaces the whole list, so an
    /// empty list releases all of that peer's locks.
    /// </summary>
    Dictionary<string, List<Guid>> itsLocksByPeer = new Dictionary<string, List<Guid>>();
    Dictionary<string, List<Guid>> itsActiveLocksByPeer = new Dictionary<string, List<Guid>>();

    /// <summary>
    /// Nesting depth of BeginBulkCreation; while it is above zero, Register collects IDs in
    /// itsBulkCreated instead of raising EventNodeCreated.
    /// </summary>
    int itsBulkDepth;
    List<Guid> itsBulkCreated = new List<Guid>();
    /// <summary>
    /// Nesting depth of BeginBatchSelection; EventLockingChanged waits until it is back at zero.
    /// </summary>
    int itsBatchSelectionDepth;
    TTSceneGraphNode itsNirvana;
    TTNetworkClient itsNetworkClient;

    /// <summary>
    /// Without a network client nothing is subscribed, so no lock or freeze messages arrive and
    /// IsOwnMessage is never reached.
    /// </summary>
    public void Initialize()
    {
        itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
        if (itsNetworkClient != null)
        {
            itsNetworkClient.EventReceivedMessageNodeLock += HandleReceivedNodeLock;
            itsNetworkClient.EventReceivedMessageNodeLockActive += HandleReceivedNodeLockActive;
            itsNetworkClient.EventReceivedMessageNodesFreeze += HandleReceivedNodesFreeze;
        }
    }

    #region registry

    public void PreAllocate(int theLayerCount)
    {
        // Only grows capacity: with Capacity 8, Count 5 and 10 layers it becomes Max(8, 15) = 15;
        // a smaller request leaves it unchanged.
        itsContentNodes.Capacity = Math.Max(itsContentNodes.Capacity, itsContentNodes.Count + theLayerCount);
    }

    /// <summary>
    /// Subscribing to EventDestroy lets HandleNodeDestroy unregister the node later, and marking
    /// the structure dirty makes the next root-list read consider it.
    /// </summary>
    void Register(TTSceneGraphNode theNode)
    {
        itsNodes[theNode.GetID()] = theNode;
        theNode.EventDestroy += HandleNodeDestroy;
        MarkStructureDirty();
        if (IsBulkCreating)
        {
            itsBulkCreated.Add(theNode.GetID());
        }
        else
        {
            EventNodeCreated?.Invoke(theNode.GetID());
        }
    }

    /// <summary>
    /// Only nodes added through here reach itsContentNodes, so only layers, empties and viewports
    /// can show up in the root list.
    /// </summary>
    void AddContent(TTSceneGraphNode theNode)
    {
        itsContentNodes.Add(theNode);
        Register(theNode);
    }

    public void AddSceneGraphLayer(TTSceneGraphLayer theLayer) { itsLayers[theLayer.GetID()] = theLayer; AddContent(theLayer); }
    public void AddSceneGraphEmpty(TTSceneGraphEmpty theEmpty, List<TTSceneGraphNode> theChildNodes) { itsEmpties[theEmpty.GetID()] = theEmpty; AddContent(theEmpty); }
    public void AddSceneGraphViewport(TTSceneGraphViewport theViewport) { itsViewports[theViewport.GetID()] = theViewport; AddContent(theViewport); }
    public void AddSceneGraphLine(TTSceneGraphLine theLine) { itsLines[theLine.GetID()] = theLine; Register(theLine); }
    public void AddSceneGraphMesh(TTSceneGraphMesh theMesh) { itsMeshes[theMesh.GetID()] = theMesh; Register(theMesh); }
    public void AddSceneGraphImage(TTSceneGraphImage theImage) { itsImages[theImage.GetID()] = theImage; Register(theImage); }
    public void AddSceneGraphCamera(TTSceneGraphCamera theCamera) { itsCameras[theCamera.GetID()] = theCamera; Register(theCamera); }
    public void AddSceneGraphRecording(TTSceneGraphRecording theRecording) { itsRecordings[theRecording.GetID()] = theRecording; Register(theRecording); }

    public void AddSceneGraphAnimation(TTSceneGraphAnimation theAnimation)
    {
        itsAnimations[theAnimation.GetID()] = theAnimation;
        itsAnimationList.Add(theAnimation);
        Register(theAnimation);
    }

    public void AddSceneGraphAnimationsNode(TTSceneGraphAnimations theAnimations, TTSceneGraphRecording theRecording)
    {
        itsAnimationsNodes[theAnimations.GetID()] = theAnimations;
        // Registered before SetParent, so the node is already in the registry when it is hung
        // under the recording node.
        Register(theAnimations);
        theAnimations.SetParent(theRecording);
    }

    public void BeginBulkCreation()
    {
        itsBulkDepth++;
    }

    public void EndBulkCreation()
    {
        // An End without a matching Begin is ignored, so the depth never goes negative.
        if (itsBulkDepth == 0)
        {
            return;
        }
        itsBulkDepth--;
        // Only the outermost End fires: Begin, Begin, three creations, End leaves depth 1 and no
        // event; the second End fires once with all three IDs.
        if (itsBulkDepth == 0 && itsBulkCreated.Count > 0)
        {
            // Listeners get a copy because the list is cleared right after; passing the field
            // would hand them an emptied list.
            List<Guid> aCreated = new List<Guid>(itsBulkCreated);
            itsBulkCreated.Clear();
            EventBulkCreationComplete?.Invoke(aCreated);
        }
    }

    public TTSceneGraphNode GetNirvana()
    {
        // Built on first request and parented under this object's transform; later calls return
        // the same node.
        if (itsNirvana == null)
        {
            itsNirvana = new TTSceneGraphNode(itsIDNirvana, false, "nirvana", false, this, KGFAccessor.GetObject<TTUniverse>());
            itsNirvana.GetTransform().SetParent(transform);
            // Nodes parked here must neither draw nor collide.
            itsNirvana.GetGameObject().SetActive(false);
        }
        return itsNirvana;
    }

    public void MoveNodeToOrFromNirvana(TTSceneGraphNode theNode, TTSceneGraphNode theNewParent)
    {
        // Only re-parents; the node stays registered and keeps its selection, lock and freeze
        // state.
        theNode.SetParent(theNewParent);
    }

    public void DeleteSceneGraphNode(Guid theNodeID)
    {
        TTSceneGraphNode aNode;
        if (!itsNodes.TryGetValue(theNodeID, out aNode))
        {
            return;
        }
        // The registry count before and after Destroy tells how many nodes went; 40 down to 37
        // fires EventBulkDeletionComplete, 40 down to 39 does not.
        int aCountBefore = itsNodes.Count;
        aNode.Destroy();
        // Destroy removes the subtree silently; listeners diff their state once for all of it.
        if (aCountBefore - itsNodes.Count > 1)
        {
            EventBulkDeletionComplete?.Invoke();
        }
    }

    void HandleNodeDestroy(Guid theNodeID)
    {
        TTSceneGraphNode aNode;
        // IDs no longer registered are ignored, so a repeated destroy notice for the same node
        // does nothing.
        if (!itsNodes.TryGetValue(theNodeID, out aNode))
        {
            return;
        }
        RemoveNodeFromTrackingFast(aNode);
        if (aNode is TTSceneGraphLayer)
        {
            EventNodeDestroyedLayer?.Invoke(theNodeID);
        }
        else if (aNode is TTSceneGraphEmpty)
        {
            EventNodeDestroyedEmpty?.Invoke(theNodeID);
        }
        else if (aNode is TTSceneGraphViewport)
        {
            EventNodeDestroyedViewport?.Invoke(theNodeID);
        }
    }

    public void RemoveNodeFromTrackingFast(TTSceneGraphNode theNode)
    {
        Guid aID = theNode.GetID();
        theNode.EventDestroy -= HandleNodeDestroy;
        // The master entry is dropped only if it is this very instance, so a newer node registered
        // under the same ID stays.
        if (itsNodes.TryGetValue(aID, out TTSceneGraphNode aRegistered) && aRegistered == theNode)
        {
            itsNodes.Remove(aID);
        }
        // Remove on a dictionary without the key just returns false, so trying every kind needs no
        // type check.
        itsLayers.Remove(aID);
        itsLines.Remove(aID);
        itsMeshes.Remove(aID);
        itsImages.Remove(aID);
        itsEmpties.Remove(aID);
        itsViewports.Remove(aID);
        itsCameras.Remove(aID);
        itsRecordings.Remove(aID);
        itsAnimationsNodes.Remove(aID);
        // Remove returns true only when the ID was an animation, which limits the list removal to
        // those.
        if (itsAnimations.Remove(aID))
        {
            itsAnimationList.Remove(theNode as TTSceneGraphAnimation);
        }
        itsContentNodes.Remove(theNode);
        itsSelected.Remove(theNode);
        itsActive.Remove(theNode);
        itsFreezed.Remove(theNode);
        itsFavouritesSelected.Remove(theNode);
        MarkStructureDirty();
    }

    #endregion

    #region lookups

    /// <summary>
    /// Find returns null for unknown IDs instead of throwing, and every Get below behaves the same.
    /// </summary>
    public TTSceneGraphNode GetSceneGraphNode(Guid theID) { return Find(itsNodes, theID); }
    public bool TryGetSceneGraphNode(Guid theID, out TTSceneGraphNode theNode) { return itsNodes.TryGetValue(theID, out theNode); }
    public bool HasSceneGraphNode(Guid theID) { return itsNodes.ContainsKey(theID); }
    public TTSceneGraphLayer GetSceneGraphLayer(Guid theID) { return Find(itsLayers, theID); }
    public TTSceneGraphLine GetSceneGraphLine(Guid theID) { return Find(itsLines, theID); }
    public TTSceneGraphEmpty GetSceneGraphEmpty(Guid theID) { return Find(itsEmpties, theID); }
    public TTSceneGraphViewport GetSceneGraphViewport(Guid theID) { return Find(itsViewports, theID); }
    public TTSceneGraphCamera GetSceneGraphCamera(Guid theID) { return Find(itsCameras, theID); }
    public TTSceneGraphAnimation GetSceneGraphAnimation(Guid theID) { return Find(itsAnimations, theID); }
    public TTSceneGraphAnimations GetSceneGraphAnimationsNode(Guid theID) { return Find(itsAnimationsNodes, theID); }
    public TTSceneGraphRecording GetSceneGraphRecording(Guid theID) { return Find(itsRecordings, theID); }

    static T Find<T>(Dictionary<Guid, T> theDictionary, Guid theID) where T : class
    {
        T aValue;
        theDictionary.TryGetValue(theID, out aValue);
        return aValue;
    }

    public List<TTSceneGraphNode> GetSceneGraphNodes(Guid[] theIDs)
    {
        List<TTSceneGraphNode> aNodes = new List<TTSceneGraphNode>();
        // A null array gives an empty list; unknown IDs are skipped, so the result keeps input
        // order but may be shorter.
        if (theIDs == null)
        {
            return aNodes;
        }
        foreach (Guid aID in theIDs)
        {
            TTSceneGraphNode aNode = GetSceneGraphNode(aID);
            if (aNode != null)
            {
                aNodes.Add(aNode);
            }
        }
        return aNodes;
    }

    /// <summary>
    /// These return the live collections, so a caller that changes them changes the registry
    /// itself.
    /// </summary>
    public Dictionary<Guid, TTSceneGraphLayer> GetSceneGraphLayers() { return itsLayers; }
    public Dictionary<Guid, TTSceneGraphLine> GetSceneGraphLines() { return itsLines; }
    public Dictionary<Guid, TTSceneGraphMesh> GetSceneGraphMeshes() { return itsMeshes; }
    public Dictionary<Guid, TTSceneGraphImage> GetSceneGraphImages() { return itsImages; }
    public Dictionary<Guid, TTSceneGraphEmpty> GetSceneGraphEmpties() { return itsEmpties; }
    public Dictionary<Guid, TTSceneGraphViewport> GetSceneGraphViewports() { return itsViewports; }
    public Dictionary<Guid, TTSceneGraphCamera> GetSceneGraphCameras() { return itsCameras; }
    public Dictionary<Guid, TTSceneGraphAnimation> GetSceneGraphAnimations() { return itsAnimations; }
    public Dictionary<Guid, TTSceneGraphAnimations> GetSceneGraphAnimationsNodes() { return itsAnimationsNodes; }
    public List<TTSceneGraphAnimation> GetSceneGraphAnimationsList() { return itsAnimationList; }

    public List<TTSceneGraphCamera> GetOrderedSceneGraphCameras()
    {
        // The main viewport's camera goes last, so its canvas output is refreshed after the others.
        List<TTSceneGraphCamera> aCameras = new List<TTSceneGraphCamera>(itsCameras.Values);
        // Booleans compare false before true, so the main viewport's camera lands at the end;
        // List.Sort is not stable, so the order among the other cameras is unspecified.
        aCameras.Sort((a, b) => IsMainCamera(a).CompareTo(IsMainCamera(b)));
        return aCameras;
    }

    bool IsMainCamera(TTSceneGraphCamera theCamera)
    {
        // Scans every viewport for each camera it is asked about during the sort.
        foreach (TTSceneGraphViewport aViewport in itsViewports.Values)
        {
            if (aViewport.GetIsMainViewport() && aViewport.GetCameraID() == theCamera.GetID())
            {
                return true;
            }
        }
        return false;
    }

    public TTSceneGraphNode GetRootNode(TTSceneGraphNode theNode)
    {
        // A null node gives null instead of throwing.
        return theNode == null ? null : theNode.GetRootNode();
    }

    public void GetNodeTree(TTSceneGraphNode theNode, ref List<TTSceneGraphNode> theNodes)
    {
        if (theNode == null)
        {
            return;
        }
        // Pre-order walk: each node is added before its children, and a null node adds nothing.
        theNodes.Add(theNode);
        foreach (TTSceneGraphNode aChild in theNode.GetChildNodes())
        {
            GetNodeTree(aChild, ref theNodes);
        }
    }

    public void GetChildrenOfType<T>(TTSceneGraphNode theNode, List<TTSceneGraphNode> theResult) where T : TTSceneGraphNode
    {
        // The starting node itself is never added, and the walk also descends through children
        // that are not of type T.
        foreach (TTSceneGraphNode aChild in theNode.GetChildNodes())
        {
            if (aChild is T)
            {
                theResult.Add(aChild);
            }
            GetChildrenOfType<T>(aChild, theResult);
        }
    }

    public TTSceneGraphNode GetFirstParentOfType<T>(Guid theNodeID) where T : TTSceneGraphNode
    {
        // Starts at the node itself, so a node of type T is returned as its own parent; an unknown
        // ID gives null.
        TTSceneGraphNode aNode = GetSceneGraphNode(theNodeID);
        while (aNode != null)
        {
            if (aNode is T)
            {
                return aNode;
            }
            aNode = aNode.GetParent();
        }
        return null;
    }

    public bool GetNodeHasContent(TTSceneGraphNode theNode)
    {
        List<TTSceneGraphNode> aTree = new List<TTSceneGraphNode>();
        GetNodeTree(theNode, ref aTree);
        foreach (TTSceneGraphNode aNode in aTree)
        {
            // The subtree includes the node itself, so a layer with content counts on its own.
            if (aNode is TTSceneGraphLayer aLayer && aLayer.GetHasContent())
            {
                return true;
            }
        }
        return false;
    }

    #endregion

    #region root nodes and depth

    public void MarkStructureDirty()
    {
        // A structural change also forces a depth re-sort, because the set of layers may have
        // changed.
        itsStructureDirty = true;
        itsDepthSortDirty = true;
    }

    public void MarkDepthDirty()
    {
        // Depth changes keep the cached root list and force only a re-sort.
        DepthCalcGeneration++;
        itsDepthSortDirty = true;
    }

    public List<TTSceneGraphNode> GetSceneGraphRootNodes()
    {
        if (itsStructureDirty)
        {
            itsStructureDirty = false;
            // A fresh list, so a caller still walking the old one is not disturbed.
            itsRootNodes = new List<TTSceneGraphNode>();
            // Roots come only from content nodes, in creation order.
            foreach (TTSceneGraphNode aNode in itsContentNodes)
            {
                if (aNode.GetIsRootNode())
                {
                    itsRootNodes.Add(aNode);
                }
            }
        }
        return itsRootNodes;
    }

    public List<TTSceneGraphLayer> GetSceneGraphRootLayers()
    {
        return OfType<TTSceneGraphLayer>(GetSceneGraphRootNodes());
    }

    public List<TTSceneGraphNode> GetSceneGraphRootNodesSortedByDepth()
    {
        // Sorts a copy so the cached root list keeps its creation order.
        List<TTSceneGraphNode> aNodes = new List<TTSceneGraphNode>(GetSceneGraphRootNodes());
        aNodes.Sort(TTSceneGraphNode.CompareDepth);
        return aNodes;
    }

    public int CompareNodesByDepth(TTSceneGraphNode theNode1, TTSceneGraphNode theNode2)
    {
        return TTSceneGraphNode.CompareDepth(theNode1, theNode2);
    }

    /// <summary>
    /// Layers front to back: by their root's animated depth first, then by their own.
    /// </summary>
    public List<TTSceneGraphLayer> GetSceneGraphLayersAsDepthsortedList()
    {
        if (itsDepthSortDirty)
        {
            itsDepthSortDirty = false;
            // Every layer is sorted, not only root layers.
            List<TTSceneGraphLayer> aSorted = new List<TTSceneGraphLayer>(itsLayers.Values);
            aSorted.Sort(CompareLayersForDrawing);
            // Readers rebuild their draw order only when the order really changed.
            if (!aSorted.SequenceEqual(itsLayersSorted))
            {
                itsLayersSorted = aSorted;
                DepthSortGeneration++;
            }
        }
        return itsLayersSorted;
    }

    static int CompareLayersForDrawing(TTSceneGraphLayer theA, TTSceneGraphLayer theB)
    {
        // Layers under different roots are ordered by their roots' animated depth; when that gives
        // 0, as for two layers under one empty, their own animated depths decide.
        int aResult = TTSceneGraphNode.CompareDepthModyfiedByAnimations(theA.GetRootNode(), theB.GetRootNode());
        return aResult != 0 ? aResult : TTSceneGraphNode.CompareDepthModyfiedByAnimations(theA, theB);
    }

    public void UpdateAlphaOnRootNodes()
    {
        foreach (TTSceneGraphNode aNode in GetSceneGraphRootNodes())
        {
            // Alpha is pushed down from each root to its children.
            aNode.AdaptAlphaChildren();
        }
    }

    #endregion

    #region selection

    /// <summary>
    /// These return the live lists.
    /// </summary>
    public List<TTSceneGraphNode> GetSceneGraphNodesSelected() { return itsSelected; }
    public List<TTSceneGraphNode> GetSceneGraphNodesActive() { return itsActive; }
    public List<TTSceneGraphNode> GetSceneGraphNodesFreezed() { return itsFreezed; }

    public List<TTSceneGraphNode> GetSceneGraphRootNodesSelected()
    {
        List<TTSceneGraphNode> aResult = new List<TTSceneGraphNode>();
        foreach (TTSceneGraphNode aNode in itsSelected)
        {
            // The nirvana node is excluded even when it is selected and has no parent.
            if (aNode.GetIsRootNode() && aNode.GetID() != itsIDNirvana)
            {
                aResult.Add(aNode);
            }
        }
        return aResult;
    }

    public List<TTSceneGraphLayer> GetSceneGraphLayersSelected() { return OfType<TTSceneGraphLayer>(itsSelected); }
    public List<TTSceneGraphLayer> GetSceneGraphRootLayersSelected() { return OfType<TTSceneGraphLayer>(GetSceneGraphRootNodesSelected()); }
    public List<TTSceneGraphViewport> GetSceneGraphRootViewportsSelected() { return OfType<TTSceneGraphViewport>(GetSceneGraphRootNodesSelected()); }
    public List<TTSceneGraphEmpty> GetSceneGraphRootEmptiesSelected() { return OfType<TTSceneGraphEmpty>(GetSceneGraphRootNodesSelected()); }

    static List<T> OfType<T>(List<TTSceneGraphNode> theNodes) where T : TTSceneGraphNode
    {
        // Keeps the input order and skips nodes of other kinds.
        List<T> aResult = new List<T>();
        foreach (TTSceneGraphNode aNode in theNodes)
        {
            if (aNode is T aTyped)
            {
                aResult.Add(aTyped);
            }
        }
        return aResult;
    }

    public void BeginBatchSelection()
    {
        itsBatchSelectionDepth++;
    }

    public void EndBatchSelection()
    {
        // Extra End calls do not push the depth below zero, and they still fire the event because
        // the depth is then zero.
        if (itsBatchSelectionDepth > 0)
        {
            itsBatchSelectionDepth--;
        }
        // Begin, Begin, End leaves depth 1 and no event; the second End fires EventLockingChanged
        // once.
        if (itsBatchSelectionDepth == 0)
        {
            EventLockingChanged?.Invoke();
        }
    }

    public void SetNodeSelected(TTSceneGraphNode theNode, bool theSelected)
    {
        // Returns when the node already is in the requested state, so events fire only on real
        // changes; a null node is ignored.
        if (theNode == null || itsSelected.Contains(theNode) == theSelected)
        {
            return;
        }
        if (theSelected)
        {
            itsSelected.Add(theNode);
            EventNodeSelected?.Invoke(theNode.GetID());
        }
        else
        {
            itsSelected.Remove(theNode);
            // Deselecting also deactivates, so EventNodeDeactivated comes before
            // EventNodeDeselected.
            SetNodeActive(theNode, false);
            EventNodeDeselected?.Invoke(theNode.GetID());
        }
    }

    public void SetTreeSelected(TTSceneGraphNode theNode, bool theSelected)
    {
        List<TTSceneGraphNode> aTree = new List<TTSceneGraphNode>();
        // Applies to the whole subtree, the node included.
        GetNodeTree(theNode, ref aTree);
        foreach (TTSceneGraphNode aNode in aTree)
        {
            SetNodeSelected(aNode, theSelected);
        }
    }

    public void DeselectNodesSelected()
    {
        // Walks a copy because SetNodeSelected removes nodes from itsSelected during the loop.
        foreach (TTSceneGraphNode aNode in new List<TTSceneGraphNode>(itsSelected))
        {
            SetNodeSelected(aNode, false);
        }
    }

    public void SelectionChanged()
    {
        // The count excludes non-root and nirvana nodes.
        EventSelectionChanged?.Invoke(GetSceneGraphRootNodesSelected().Count);
    }

    void SetNodeActive(TTSceneGraphNode theNode, bool theActive)
    {
        // Same guard as selection: nothing happens and nothing fires if the state would not
        // change.
        if (itsActive.Contains(theNode) == theActive)
        {
            return;
        }
        if (theActive)
        {
            itsActive.Add(theNode);
            EventNodeActivated?.Invoke(theNode.GetID());
        }
        else
        {
            itsActive.Remove(theNode);
            EventNodeDeactivated?.Invoke(theNode.GetID());
        }
    }

    public void MakeAllSelectedActive()
    {
        // Nodes that are already active fire no EventNodeActivated.
        foreach (TTSceneGraphNode aNode in new List<TTSceneGraphNode>(itsSelected))
        {
            SetNodeActive(aNode, true);
        }
    }

    public void MakeAllActiveSelected()
    {
        // A copy is needed because SetNodeActive removes from itsActive; each node ends
        // deactivated and selected, and EventNodeSelected fires only for nodes that were not
        // selected.
        foreach (TTSceneGraphNode aNode in new List<TTSceneGraphNode>(itsActive))
        {
            SetNodeActive(aNode, false);
            SetNodeSelected(aNode, true);
        }
    }

    #endregion

    #region favourites

    public List<TTSceneGraphNode> GetFavouritesSelected() { return itsFavouritesSelected; }
    public bool GetIsFavouriteSelected(TTSceneGraphNode theNode) { return itsFavouritesSelected.Contains(theNode); }
    public List<TTSceneGraphLayer> GetSceneGraphFavouriteLayersSelected() { return OfType<TTSceneGraphLayer>(itsFavouritesSelected); }
    public List<TTSceneGraphViewport> GetSceneGraphFavouriteViewportsSelected() { return OfType<TTSceneGraphViewport>(itsFavouritesSelected); }
    public List<TTSceneGraphEmpty> GetSceneGraphFavouriteEmptiesSelected() { return OfType<TTSceneGraphEmpty>(itsFavouritesSelected); }

    public void SetFavouriteSelected(TTSceneGraphNode theNode, bool theSelected)
    {
        // Removing first prevents duplicates, and re-selecting moves the node to the end of the
        // list.
        itsFavouritesSelected.Remove(theNode);
        if (theSelected)
        {
            itsFavouritesSelected.Add(theNode);
        }
    }

    public void ClearFavouritesSelected()
    {
        itsFavouritesSelected.Clear();
    }

    public void FavouriteSelectionChanged()
    {
        // SetFavouriteSelected raises nothing, so callers announce changes through this.
        EventFavouriteSelectionChanged?.Invoke();
    }

    #endregion

    #region freeze and locks

    public void FreezeNode(TTSceneGraphNode theNode, bool theFreeze)
    {
        // Remove-then-add keeps one entry per node; no event is raised here.
        itsFreezed.Remove(theNode);
        if (theFreeze)
        {
            itsFreezed.Add(theNode);
        }
    }

    public bool GetNodeIsFreezed(TTSceneGraphNode theNode)
    {
        // A node counts as frozen if it or any ancestor is in the freeze list.
        return IsInOrUnder(theNode, aNode => itsFreezed.Contains(aNode));
    }

    public int GetCountOfFreezedSelectedNodes()
    {
        return CountSelectedRoots(GetNodeIsFreezed);
    }

    public int GetCountOfLockedSelectedNodes()
    {
        return CountSelectedRoots(GetNodeIsLocked);
    }

    int CountSelectedRoots(Func<TTSceneGraphNode, bool> thePredicate)
    {
        // Counts only among selected root nodes, nirvana excluded.
        int aCount = 0;
        foreach (TTSceneGraphNode aNode in GetSceneGraphRootNodesSelected())
        {
            if (thePredicate(aNode))
            {
                aCount++;
            }
        }
        return aCount;
    }

    /// <summary>
    /// Locked means another peer holds the node or one of its ancestors.
    /// </summary>
    public bool GetNodeIsLocked(TTSceneGraphNode theNode)
    {
        return IsInOrUnder(theNode, aNode => IsLockedBy(itsLocksByPeer, aNode.GetID()));
    }

    public bool GetNodeIsLockedActive(TTSceneGraphNode theNode)
    {
        return IsInOrUnder(theNode, aNode => IsLockedBy(itsActiveLocksByPeer, aNode.GetID()));
    }

    static bool IsInOrUnder(TTSceneGraphNode theNode, Func<TTSceneGraphNode, bool> thePredicate)
    {
        // Walks from the node itself up to its root.
        for (TTSceneGraphNode aNode = theNode; aNode != null; aNode = aNode.GetParent())
        {
            if (thePredicate(aNode))
            {
                return true;
            }
        }
        return false;
    }

    static bool IsLockedBy(Dictionary<string, List<Guid>> theLocks, Guid theID)
    {
        // Linear over every peer's list; one match under any peer is enough.
        foreach (List<Guid> aIDs in theLocks.Values)
        {
            if (aIDs.Contains(theID))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Locks are kept by Guid, so those received before their node exists take effect once it is
    /// created; this only tells the listeners.
    /// </summary>
    public void ApplyPendingLocks()
    {
        EventLockingChanged?.Invoke();
    }

    void HandleReceivedNodeLock(TTNetworkMessageNodeLock theMessage)
    {
        // This client's own echoed messages are ignored.
        if (IsOwnMessage(theMessage.itsNetworkID))
        {
            return;
        }
        // Locked nodes are snapshotted before this peer's list is replaced: if peers A and B both
        // hold X and A releases it, X stays locked by B and is not reported.
        List<TTSceneGraphNode> aLockedBefore = new List<TTSceneGraphNode>();
        foreach (TTSceneGraphNode aNode in itsNodes.Values)
        {
            if (GetNodeIsLocked(aNode))
            {
                aLockedBefore.Add(aNode);
            }
        }
        // The IDs are copied into a new list for this peer, replacing what that peer held before.
        itsLocksByPeer[theMessage.itsNetworkID] = new List<Guid>(theMessage.itsNodeIDs);
        EventLockingChanged?.Invoke();
        List<TTSceneGraphNode> aUnlocked = aLockedBefore.FindAll(aNode => !GetNodeIsLocked(aNode));
        if (aUnlocked.Count > 0)
        {
            EventNodesFullyUnlocked?.Invoke(aUnlocked);
        }
    }

    void HandleReceivedNodeLockActive(TTNetworkMessageNodeLockActive theMessage)
    {
        if (IsOwnMessage(theMessage.itsNetworkID))
        {
            return;
        }
        // Replaced like normal locks, but no unlock diff is computed.
        itsActiveLocksByPeer[theMessage.itsNetworkID] = new List<Guid>(theMessage.itsNodeIDs);
        EventLockingChanged?.Invoke();
    }

    void HandleReceivedNodesFreeze(TTNetworkMessageNodeFreeze theMessage)
    {
        // Freeze messages are not filtered by sender, and IDs of unknown nodes are skipped.
        foreach (TTSceneGraphNode aNode in GetSceneGraphNodes(theMessage.itsNodeIDs.ToArray()))
        {
            FreezeNode(aNode, theMessage.itsFreeze);
        }
        // One event for the whole message, not one per node.
        EventFreezingChanged?.Invoke();
    }

    bool IsOwnMessage(string theNetworkID)
    {
        // A message counts as own if its ID matches either the client's IP or the network ID.
        return theNetworkID == itsNetworkClient.GetIP() || theNetworkID == TTNetwork.GetNetworkID();
    }

    #endregion
}
