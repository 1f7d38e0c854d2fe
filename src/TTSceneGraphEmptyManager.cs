/*
 * Turns sets of scene graph nodes into groups and back. CreateEmpty wraps the given child nodes in
 * a chain of three nodes: the empty, its recording node and its animations node, which holds the
 * children. CalculateEmptyPositionBasedOnChildren supplies the position and depth such a group is
 * given. Ungrouping and destroying are driven by data store events subscribed in Initialize, which
 * must run before any other call because it fills every reference field. Ungrouping moves the
 * children up to the group's parent, or to root level, before the group node is deleted.
 */
using KGF;
using System.Collections.Generic;
using UnityEngine;

public class TTSceneGraphEmptyManager : KGFObject, IInitializable
{
    private TTSceneGraph itsSceneGraph;
    private INodeDepthManager itsDepthManager;
    private TTUniverse itsUniverse;
    private TTDataStore itsDataStore;
    private TTNetworkClient itsNetworkClient;
    /// <summary>
    /// Reused by CalculateEmptyPositionBasedOnChildren and cleared at the start of each call, so
    /// centers from an earlier call never enter the mean.
    /// </summary>
    private readonly List<Vector2> itsPivotScratch = new List<Vector2>();

    public void Initialize()
    {
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsDepthManager = Locator.Resolve<INodeDepthManager>();
        itsUniverse = KGFAccessor.GetObject<TTUniverse>();
        itsDataStore = KGFAccessor.GetObject<TTDataStore>();
        itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
        itsDataStore.EventGroupDestroy += HandleEventGroupDestroy;
        itsDataStore.EventGroupUngroup += HandleEventGroupUngroup;
    }

    private void OnDrawGizmos()
    {
        // Gizmos are drawn only in play mode and only once Initialize has set the scene graph.
        if (Application.isPlaying && itsSceneGraph != null)
        {
            foreach (TTSceneGraphEmpty empty in itsSceneGraph.GetSceneGraphEmpties().Values)
            {
                empty.DrawGizmos();
            }
        }
    }

    public void CreateEmpty(System.Guid theNodeID, System.Guid theRecordingNodeID, System.Guid theAnimationsNodeID, bool theIsFavourite, Vector3 thePosition, float theScale, Quaternion theRotation, float theDepth, float theAlpha, float theAnimationSpeed, System.Guid[] theChildNodes, bool theIsLoadCommand)
    {
        // The children are looked up before the empty exists, so they can be handed to the scene
        // graph together with it.
        List<TTSceneGraphNode> nodes = itsSceneGraph.GetSceneGraphNodes(theChildNodes);

        TTSceneGraphEmpty empty = new TTSceneGraphEmpty(theNodeID, theIsFavourite, string.Format("empty", theNodeID), itsSceneGraph, itsUniverse);
        itsSceneGraph.AddSceneGraphEmpty(empty, nodes);
        // For a fresh group, position and depth are set before the chain is built. For a load
        // command they are set at the end, after bounds are calculated, together with scale,
        // rotation, alpha and speed.
        if(!theIsLoadCommand)
        { 
            empty.SetPositionLocal(thePosition, false);
            empty.SetDepth(theDepth, false);        
        }

        TTSceneGraphRecording recordingNode = new TTSceneGraphRecording(theRecordingNodeID, "recordingnode", itsSceneGraph, itsUniverse);
        empty.SetNodeRecording(recordingNode);
        itsSceneGraph.AddSceneGraphRecording(recordingNode);
        recordingNode.SetParent(empty);
        // Identity keeps the recording node from adding any offset between the empty and its
        // animations node.
        recordingNode.SetTransformToIdentity();

        TTSceneGraphAnimations animationsNode = new TTSceneGraphAnimations(theAnimationsNodeID, theNodeID, "animationsnode", itsSceneGraph, itsUniverse);
        empty.SetNodeAnimations(animationsNode);
        itsSceneGraph.AddSceneGraphAnimationsNode(animationsNode, recordingNode);
        animationsNode.SetTransformToIdentity();
        // The children end up under the animations node, so the full chain is empty, then
        // recording, then animations, then the children.
        animationsNode.SetChildNodes(nodes);

        // Bounds are computed only now, once the children are in place under the chain.
        empty.CalculateBounds();

        if (theIsLoadCommand)
        {
            empty.SetPositionLocal(thePosition, false);
            empty.SetScaleLocal(theScale);
            empty.SetRotationLocal(theRotation);
            empty.SetDepth(theDepth, false);
            empty.SetAlphaLocal(theAlpha);
            empty.SetAnimationSpeedLocal(theAnimationSpeed);
        }

        Velreno.LWRPRendering.CachedDrawBuffer.MarkDirty();
    }

    public void CalculateEmptyPositionBasedOnChildren(System.Guid[] theChildNodes, out Vector3 thePosition, out float theDepth)
    {
        List<TTSceneGraphNode> nodes = itsSceneGraph.GetSceneGraphNodes(theChildNodes);

        // An empty child list yields depth zero instead of asking the depth manager to average
        // nothing.
        theDepth = 0f;
        if(nodes.Count != 0)    
            theDepth = itsDepthManager.GetAverageDepthOfNodes(nodes);

        itsPivotScratch.Clear();
        foreach (TTSceneGraphNode node in nodes)
        {
            itsPivotScratch.Add(node.GetBoundsCenter());
        }
        // The children's bounds centers are combined by TTToroidal.Mean with the universe's world
        // size. The x and y of the result become the position, with z fixed at zero.
        Vector2 pivot = TTToroidal.Mean(itsPivotScratch, itsUniverse.WorldSize);
        thePosition = new Vector3(pivot.x, pivot.y,0f);
    }

    private void HandleEventGroupDestroy(System.Guid theGroupID)
    {
        // Destroying removes the group node directly, without moving its children out first.
        itsSceneGraph.DeleteSceneGraphNode(theGroupID);
    }

    private void HandleEventGroupUngroup(System.Guid theGroupID)
    {
        //Depth
        foreach (TTSceneGraphNode depthNode in itsDepthManager.MakeRoomForExpandingGroup(theGroupID))
        {
            // Every node shifted to make room for the expanding group has its new depth queued for
            // network sync.
            itsNetworkClient.EnqueueNodeSyncDepth(depthNode);
        }

        TTSceneGraphEmpty empty = itsSceneGraph.GetSceneGraphEmpty(theGroupID);

        bool isGroupFlipped = empty.IsFlippedLocal();

        TTSceneGraphAnimations nodeAnimations =  empty.GetNodeAnimations();
        TTSceneGraphNode parentNode = empty.GetParent();

        // A copy of the children is walked, so the loop runs over a fixed list while each node is
        // moved out from under the animations node.
        List<TTSceneGraphNode> InnerNodes = new List<TTSceneGraphNode>(nodeAnimations.GetChildNodes());

        for(int i = 0; i < InnerNodes.Count; ++i)
        {
            TTSceneGraphNode node = InnerNodes[i];
            // A group with no parent sat at root level, so its children become root nodes under
            // the empty's transform parent. They are queued for transform sync when
            // CanonicalizePosition reports a change, and are selected. Otherwise each child moves
            // to the group's parent.
            if(parentNode == null)
            {
                node.SetIsRootNode(empty.GetTransform().parent, nodeAnimations);
                if(node.CanonicalizePosition())
                    itsNetworkClient.EnqueueNodeSyncTransform(node);
                itsSceneGraph.SetNodeSelected(node, true);
            }
            else
            {
                node.SetParent(parentNode);
            }

            // When the group was flipped, each child's own flip is inverted, so a flipped child in
            // a flipped group ends up unflipped.
            if(isGroupFlipped)
            {
                node.SetIsFlippedLocal(!node.IsFlippedLocal());
            }
        }

        // The group node is deleted only after all its children have been moved out.
        itsSceneGraph.DeleteSceneGraphNode(theGroupID);
    }
}
