/*
 * Applies node state to scene graph nodes, coming either from network sync messages or from local
 * TTData events: transform, alpha, depth, animation speed and strength, duplication, flipping and
 * freezing. A sync for a node that is not in the scene graph yet is buffered by node id. The
 * buffer is replayed when the scene graph reports a created node or a finished bulk creation, and
 * it is emptied when the session is left. A remote transform can be smoothed:
 * ApplyNodeSyncTransform hands each sample to a per-node TTTransformSmoothState, and UpdateMethod
 * steps the active states once per frame until each one finishes. Local duplicate and flip
 * operations act on the selected root nodes and broadcast their results through the network
 * client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class TTSceneGraphNodeManager : KGFObject, IInitializable, ITickable
{
    private TTSceneGraph itsSceneGraph;
    private TTData itsData;
    private IAnimationRecorder itsAnimationManager;
    private TTDataStore itsDataStore;
    private TTGuiWorkspace itsGuiWorkspace;
    private TTGuiWorkspaceTransform itsGuiWorkspaceTransform;
    private TTNetworkClient itsNetworkClient;
    private INodeDepthManager itsDepthManager;
    private TTUniverse itsUniverse;

    // Out-of-order receive defense for late joiners:
    //
    // Sync messages may arrive before their target node exists in the local
    // scene graph. We buffer them here and drain after each creation/bulk complete.
    //
    // Buffers (all last-write-wins, so repeated syncs for the same node collapse
    // into a single entry):
    //   - itsPendingAlphaSyncs: target alphas.
    //   - itsPendingTransformSyncs: sync messages.
    //   - itsPendingDepthSyncs: target depths.
    //   - itsPendingAnimationSpeedSyncs: target animation speeds.
    private Dictionary<Guid, float> itsPendingAlphaSyncs = new Dictionary<Guid, float>();
    private Dictionary<Guid, TTNetworkMessageNodeSyncTransform> itsPendingTransformSyncs = new Dictionary<Guid, TTNetworkMessageNodeSyncTransform>();
    private Dictionary<Guid, float> itsPendingDepthSyncs = new Dictionary<Guid, float>();
    private Dictionary<Guid, float> itsPendingAnimationSpeedSyncs = new Dictionary<Guid, float>();

    // Remote transform smoothing state per node.
    private readonly Dictionary<TTSceneGraphNode, TTTransformSmoothState> itsTransformSmoothing =
        new Dictionary<TTSceneGraphNode, TTTransformSmoothState>();
    /// <summary>
    /// Nodes whose smoothing state UpdateMethod steps each frame. An entry leaves the list when its
    /// state finishes or goes inactive, or when the node dies, is reparented or becomes active.
    /// </summary>
    private readonly List<TTSceneGraphNode> itsTransformSmoothingActive = new List<TTSceneGraphNode>();
    /// <summary>
    /// Frame number of the last UpdateMethod pass, so at most one pass runs per frame; -1 means no
    /// pass has run yet.
    /// </summary>
    private int itsTransformSmoothingFrame = -1;
    /// <summary>
    /// These defaults hold only until Initialize reads the settings. A min cutoff of zero or less
    /// turns smoothing off, so remote transforms snap.
    /// </summary>
    private float itsSmoothingMinCutoff = 5f;
    private float itsSmoothingBeta = 2f;
    /// <summary>
    /// Lookahead in seconds, as passed to Step in UpdateMethod.
    /// </summary>
    private float itsSmoothingLookaheadSeconds = 0.080f;

    /// <summary>
    /// Each collaborator is fetched before its events are subscribed, so the subscriptions need
    /// these lookups to succeed.
    /// </summary>
    public void Initialize()
    {
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsDataStore = KGFAccessor.GetObject<TTDataStore>();
        itsNetworkClient= KGFAccessor.GetObject<TTNetworkClient>();
        itsNetworkClient.EventReceivedMessageNodeSyncTransform += HandleEventNodeSyncTransform;
        itsNetworkClient.EventReceivedMessageNodeSyncDepth += HandleEventNodeSyncDepth;
        itsNetworkClient.EventReceivedMessageNodeSyncAlpha += HandleEventNodeSyncAlpha;

        // Drain buffered sync messages that arrived before the local scene graph
        // contained their target node. See comment block above field decls.
        itsSceneGraph.EventBulkCreationComplete += HandleBulkCreationCompleteSyncs;
        itsSceneGraph.EventNodeCreated          += HandleNodeCreatedDrainPendingSyncs;
        itsNetworkClient.EventLeftSession       += ClearPendingSyncs;
        itsNetworkClient.EventReceivedMessageAnimationSpeed += HandleEventNodeAnimationSpeed;
        itsNetworkClient.EventReceivedMessageAnimationStrength += HandleEventNodeAnimationStrength;
        itsNetworkClient.EventReceivedMessageNodeDuplicate += HandleEventNodeDuplicate;

        

        itsData = KGFAccessor.GetObject<TTData>();
        itsData.EventNodeAlphaChanged += SetNodeAlpha;
        itsData.EventNodeAnimationSpeedChanged += SetNodeAnimationSpeed;
        itsData.EventNodeAnimationOffsetChanged += SetNodeAnimationOffset;
        itsData.EventNodeLinearAnimationStrengthChanged += SetNodeLinearAnimationStrength;
        itsData.EventNodeFlip += HandleEventNodeFlip;
        itsData.EventDuplicateLayer += NodeDuplicate;
        itsData.EventFreezeSelection += FreezeSelection;


        itsAnimationManager = Locator.Resolve<IAnimationRecorder>();
        itsGuiWorkspace = KGFAccessor.GetObject<TTGuiWorkspace>();
        itsGuiWorkspaceTransform = KGFAccessor.GetObject<TTGuiWorkspaceTransform>();
        itsDepthManager = Locator.Resolve<INodeDepthManager>();
        itsUniverse = KGFAccessor.GetObject<TTUniverse>();

        // The handler is subscribed to all three smoothing settings and then called once directly,
        // so the fields hold the current settings rather than the defaults; the argument passed is
        // ignored.
        TTGlobals.Network.Subscribe(HandleSmoothingSettingChanged,
            TTSetting.NetworkSmoothingMinCutoff, TTSetting.NetworkSmoothingBeta, TTSetting.NetworkSmoothingLookahead);
        HandleSmoothingSettingChanged(TTSetting.NetworkSmoothingMinCutoff);
    }

    private void OnDestroy()
    {
        TTGlobals.Network.Unsubscribe(HandleSmoothingSettingChanged);
    }

    /// <summary>
    /// All three settings are reread whichever one changed, so one handler serves every
    /// subscription.
    /// </summary>
    private void HandleSmoothingSettingChanged(TTSetting theSetting)
    {
        itsSmoothingMinCutoff = TTGlobals.GetSettingNetworkSmoothingMinCutoff();
        itsSmoothingBeta = TTGlobals.GetSettingNetworkSmoothingBeta();
        // The setting is in milliseconds, so 80 becomes 0.080 seconds.
        itsSmoothingLookaheadSeconds = TTGlobals.GetSettingNetworkSmoothingLookahead() * 0.001f;
    }

    private void HandleEventNodeSyncTransform(TTNetworkMessageNodeSyncTransform theMessage)
    {
        TTSceneGraphNode aNode;
        // The target node may not exist yet. Buffer the message by node id
        // (last-write-wins, so repeated pings for the same node collapse into one
        // entry); drained by HandleNodeCreatedDrainPendingSyncs.
        if (!itsSceneGraph.TryGetSceneGraphNode(theMessage.itsNodeID, out aNode))
        {
            itsPendingTransformSyncs[theMessage.itsNodeID] = theMessage;
            return;
        }

        // A live message passes theForceSnap false and may be smoothed; a replay from the buffer
        // passes true.
        ApplyNodeSyncTransform(aNode, theMessage, false);
    }

    /// <summary>
    /// Either hands the received transform to the node's smoothing state or writes it straight into
    /// the node's local position, rotation and scale.
    /// </summary>
    private void ApplyNodeSyncTransform(TTSceneGraphNode aNode, TTNetworkMessageNodeSyncTransform theMessage,
        bool theForceSnap)
    {
        Vector2 position = new Vector2(theMessage.itsPositionX, theMessage.itsPositionY);
        Quaternion rotation = new Quaternion(theMessage.itsRotationX, theMessage.itsRotationY, theMessage.itsRotationZ, theMessage.itsRotationW);
        float scale = theMessage.itsScale;

        // Smoothing is used only when all of these hold: the call is not forced, the sender
        // allowed it, the min cutoff is above zero, the node is not a viewport, and the node is
        // not in the scene graph's active node list.
        if (!theForceSnap && theMessage.itsAllowSmoothing &&
            itsSmoothingMinCutoff > 0f && aNode is not TTSceneGraphViewport &&
            !itsSceneGraph.GetSceneGraphNodesActive().Contains(aNode))
        {
            TTTransformSmoothState state;
            // A state is created on the first smoothed sample for a node. It stays until
            // UpdateMethod finds the node dead or ClearPendingSyncs runs.
            if (!itsTransformSmoothing.TryGetValue(aNode, out state))
            {
                state = new TTTransformSmoothState();
                itsTransformSmoothing.Add(aNode, state);
            }

            Vector2 universeSize = itsUniverse.WorldSize;
            // Only a root node that uses donut movement gives Observe the universe size as
            // directionSplit; any other node gives zero.
            Vector2 directionSplit = (aNode.GetIsRootNode() && aNode.GetUseDonutMovement())
                ? universeSize
                : Vector2.zero;
            Vector2 currentPosition = aNode.GetPositionLocal();
            Quaternion currentRotation = aNode.GetRotationLocal();
            float currentScale = aNode.GetScaleLocal();

            Vector2 correction;
            // Observe compares the node's current local transform with the received one, using
            // Time.time and the optional send time and rest flag. It decides whether to converge
            // and may output a position correction.
            TTTransformSmoothResult result = state.Observe(
                currentPosition, currentRotation, currentScale,
                position, rotation, scale,
                Time.time,
                directionSplit, universeSize.y, out correction,
                theMessage.itsHasSendTime, theMessage.itsSendTimeMs, theMessage.itsRest);
            // On Converge the target is not written here: only the correction is applied now, and
            // UpdateMethod moves the node toward the target in later frames. Any other result
            // falls through to the snap below.
            if (result == TTTransformSmoothResult.Converge)
            {
                if (correction != Vector2.zero)
                {
                    aNode.SetPositionLocal(currentPosition + correction, false);
                }

                // The parent is recorded so UpdateMethod can stop smoothing once the node is
                // reparented, because its local values would then be relative to another parent.
                state.ParentTransform = aNode.GetTransform().parent;
                // The Contains check keeps the list free of duplicates when several samples arrive
                // before smoothing finishes.
                if (!itsTransformSmoothingActive.Contains(aNode))
                {
                    itsTransformSmoothingActive.Add(aNode);
                }
                return;
            }
        }
        else
        {
            // An existing state is reset before the direct write below. The node's entry in the
            // active list is left for UpdateMethod to check.
            TTTransformSmoothState state;
            if (itsTransformSmoothing.TryGetValue(aNode, out state))
            {
                state.Reset();
            }
        }

        // Snap path, reached when smoothing is not allowed or Observe did not return Converge.
        aNode.SetPositionLocal(position, false);
        aNode.SetRotationLocal(rotation);
        aNode.SetScaleLocal(scale);
    }

    /// <summary>
    /// Steps every active smoothing state. The list is walked backwards so that RemoveAt(i) never
    /// skips the next entry.
    /// </summary>
    public void UpdateMethod()
    {
        if (itsTransformSmoothingActive.Count == 0) return;
        if (itsTransformSmoothingFrame == Time.frameCount) return;
        itsTransformSmoothingFrame = Time.frameCount;
        float frameTime = Time.deltaTime;

        // Fetched once per pass. A node that has entered this list stops smoothing, which matches
        // the check in ApplyNodeSyncTransform.
        List<TTSceneGraphNode> activeNodes = itsSceneGraph.GetSceneGraphNodesActive();
        for (int i = itsTransformSmoothingActive.Count - 1; i >= 0; i--)
        {
            TTSceneGraphNode aNode = itsTransformSmoothingActive[i];
            TTTransformSmoothState state;
            if (!itsTransformSmoothing.TryGetValue(aNode, out state) || !state.Active)
            {
                itsTransformSmoothingActive.RemoveAt(i);
                continue;
            }

            // A node counts as alive only while the scene graph still holds its id and its
            // transform is non-null. Because of the short-circuit, the parent access on the next
            // line runs only for a live node.
            bool nodeAlive = itsSceneGraph.HasSceneGraphNode(aNode.GetID()) && aNode.GetTransform() != null;
            // Smoothing stops for a dead, reparented or active node. Only a dead node also loses
            // its dictionary entry; the others keep their reset state for later samples.
            if (!nodeAlive || aNode.GetTransform().parent != state.ParentTransform || activeNodes.Contains(aNode))
            {
                state.Reset();
                itsTransformSmoothingActive.RemoveAt(i);
                if (!nodeAlive)
                {
                    itsTransformSmoothing.Remove(aNode);
                }
                continue;
            }

            // The current local values are passed by ref: Step moves them toward the target and
            // returns true once smoothing is finished.
            Vector2 position = aNode.GetPositionLocal();
            Quaternion rotation = aNode.GetRotationLocal();
            float scale = aNode.GetScaleLocal();
            // When finished, the final values go through the regular setters and the node leaves
            // the active list. Otherwise the in-between values go through
            // SetLocalTransformSmoothed, and the node is stepped again next frame.
            if (state.Step(ref position, ref rotation, ref scale, frameTime,
                    itsSmoothingMinCutoff, itsSmoothingBeta, itsSmoothingLookaheadSeconds))
            {
                aNode.SetPositionLocal(position, false);
                aNode.SetRotationLocal(rotation);
                aNode.SetScaleLocal(scale);
                itsTransformSmoothingActive.RemoveAt(i);
            }
            else
            {
                aNode.SetLocalTransformSmoothed(position, rotation, scale);
            }
        }
    }

    private void HandleEventNodeSyncAlpha(TTNetworkMessageNodeSyncAlpha theMessage)
    {
        TTSceneGraphNode aNode;
        // The target node may not exist yet. Buffer the alpha so the drain below
        // can re-apply it.
        //
        // Last-write-wins dict: repeated syncs collapse to one entry per node,
        // so memory is bounded by scene size rather than message count.
        if (!itsSceneGraph.TryGetSceneGraphNode(theMessage.itsNodeID, out aNode))
        {
            itsPendingAlphaSyncs[theMessage.itsNodeID] = theMessage.itsAlpha;
            return;
        }

        aNode.SetAlphaLocal(theMessage.itsAlpha);
    }

    /// <summary>
    /// Drains unconditionally; the id list is not used, because every buffered id is looked up in
    /// the scene graph anyway.
    /// </summary>
    private void HandleBulkCreationCompleteSyncs(List<Guid> theNodeIds)
    {
        DrainPendingSyncs();
    }

    /// <summary>
    /// Runs once per created node, so the early return skips the work when nothing is buffered. The
    /// created id itself is not used.
    /// </summary>
    private void HandleNodeCreatedDrainPendingSyncs(Guid theNodeID)
    {
        if (itsPendingAlphaSyncs.Count == 0 && itsPendingTransformSyncs.Count == 0 &&
            itsPendingDepthSyncs.Count == 0 && itsPendingAnimationSpeedSyncs.Count == 0) return;
        DrainPendingSyncs();
    }

    /// <summary>
    /// Each drain stands alone and keeps any entry whose node is still missing, for the next
    /// creation event.
    /// </summary>
    private void DrainPendingSyncs()
    {
        DrainPendingAlphaSyncs();
        DrainPendingTransformSyncs();
        DrainPendingDepthSyncs();
        DrainPendingAnimationSpeedSyncs();
    }

    // Walk the pending-alpha dict and call SetAlphaLocal for any node that now exists in
    // the local scene graph. Nodes that still don't exist stay buffered for the next drain.
    private void DrainPendingAlphaSyncs()
    {
        if (itsPendingAlphaSyncs.Count == 0) return;

        // Collect matching keys first, then remove — can't mutate a Dictionary
        // while iterating it.
        List<Guid> drainedIds = null;
        foreach (KeyValuePair<Guid, float> pair in itsPendingAlphaSyncs)
        {
            if (itsSceneGraph.TryGetSceneGraphNode(pair.Key, out TTSceneGraphNode match))
            {
                match.SetAlphaLocal(pair.Value);
                // The list is allocated only on the first match, so a drain in which no buffered
                // node exists yet allocates nothing.
                if (drainedIds == null) drainedIds = new List<Guid>();
                drainedIds.Add(pair.Key);
            }
        }
        if (drainedIds != null)
        {
            foreach (Guid id in drainedIds)
            {
                itsPendingAlphaSyncs.Remove(id);
            }
        }
    }

    /// <summary>
    /// Replays with theForceSnap true, so a buffered transform is written directly and any
    /// smoothing state the node has is reset, never smoothed.
    /// </summary>
    private void DrainPendingTransformSyncs()
    {
        if (itsPendingTransformSyncs.Count == 0) return;

        List<Guid> drainedIds = null;
        foreach (KeyValuePair<Guid, TTNetworkMessageNodeSyncTransform> pair in itsPendingTransformSyncs)
        {
            if (itsSceneGraph.TryGetSceneGraphNode(pair.Key, out TTSceneGraphNode match))
            {
                ApplyNodeSyncTransform(match, pair.Value, true);
                if (drainedIds == null) drainedIds = new List<Guid>();
                drainedIds.Add(pair.Key);
            }
        }

        if (drainedIds != null)
        {
            foreach (Guid id in drainedIds)
            {
                itsPendingTransformSyncs.Remove(id);
            }
        }
    }

    private void DrainPendingDepthSyncs()
    {
        if (itsPendingDepthSyncs.Count == 0) return;

        List<Guid> drainedIds = null;
        foreach (KeyValuePair<Guid, float> pair in itsPendingDepthSyncs)
        {
            if (itsSceneGraph.TryGetSceneGraphNode(pair.Key, out TTSceneGraphNode match))
            {
                // A buffered depth for a node that is now active is dropped without being applied,
                // the same as HandleEventNodeSyncDepth ignoring depth for active nodes.
                if (itsSceneGraph.GetSceneGraphNodesActive().Contains(match))
                {
                    if (drainedIds == null) drainedIds = new List<Guid>();
                    drainedIds.Add(pair.Key);
                    continue;
                }

                match.SetDepth(pair.Value, false);
                if (drainedIds == null) drainedIds = new List<Guid>();
                drainedIds.Add(pair.Key);
            }
        }

        if (drainedIds != null)
        {
            foreach (Guid id in drainedIds)
            {
                itsPendingDepthSyncs.Remove(id);
            }
        }
    }

    private void DrainPendingAnimationSpeedSyncs()
    {
        if (itsPendingAnimationSpeedSyncs.Count == 0) return;

        List<Guid> drainedIds = null;
        foreach (KeyValuePair<Guid, float> pair in itsPendingAnimationSpeedSyncs)
        {
            if (itsSceneGraph.TryGetSceneGraphNode(pair.Key, out TTSceneGraphNode match))
            {
                match.SetAnimationSpeedLocal(pair.Value);
                if (drainedIds == null) drainedIds = new List<Guid>();
                drainedIds.Add(pair.Key);
            }
        }

        if (drainedIds != null)
        {
            foreach (Guid id in drainedIds)
            {
                itsPendingAnimationSpeedSyncs.Remove(id);
            }
        }
    }

    private void HandleEventNodeSyncDepth(TTNetworkMessageNodeSyncDepth theMessage)
    {
        TTSceneGraphNode aNode;
        // The target node may not be in the scene graph yet when the depth ping
        // lands. Buffer it by id and let the next OnNodeCreated/OnBulkCreationComplete
        // notification replay it.
        if (!itsSceneGraph.TryGetSceneGraphNode(theMessage.itsNodeID, out aNode))
        {
            itsPendingDepthSyncs[theMessage.itsNodeID] = theMessage.itsDepth;
            return;
        }

        // Depth for an active node is ignored, and unlike a missing node it is not buffered
        // either.
        if (itsSceneGraph.GetSceneGraphNodesActive().Contains(aNode)) return;

        aNode.SetDepth(theMessage.itsDepth, false);
    }

    private void HandleEventNodeAnimationSpeed(TTNetworkMessageNodeSyncAnimationSpeed theMessage)
    {
        TTSceneGraphNode aNode;
        // Speed for a missing node is buffered, whereas linear animation strength for a missing
        // node is simply ignored.
        if (!itsSceneGraph.TryGetSceneGraphNode(theMessage.itsNodeID, out aNode))
        {
            itsPendingAnimationSpeedSyncs[theMessage.itsNodeID] = theMessage.itsAnimationSpeed;
            return;
        }

        aNode.SetAnimationSpeedLocal(theMessage.itsAnimationSpeed);
    }

    /// <summary>
    /// Besides the four buffers, this also discards all smoothing states and the active list, so no
    /// node keeps smoothing after the session is left. itsTransformSmoothingFrame is not reset.
    /// </summary>
    public void ClearPendingSyncs()
    {
        itsPendingAlphaSyncs.Clear();
        itsPendingTransformSyncs.Clear();
        itsPendingDepthSyncs.Clear();
        itsPendingAnimationSpeedSyncs.Clear();
        itsTransformSmoothing.Clear();
        itsTransformSmoothingActive.Clear();
    }

    private void HandleEventNodeAnimationStrength(TTNetworkMessageLinearAnimationStrength theMessage)
    {
        SetNodeLinearAnimationStrength(theMessage.itsAnimationNodeID, theMessage.itsStrength);
    }

    /// <summary>
    /// theNewIDs is the received id mapping, which makes DuplicateNode keep only the draw commands
    /// of nodes named in it. The new root id is discarded.
    /// </summary>
    private void HandleEventNodeDuplicate(Guid theNodeID, Dictionary<Guid, Guid> theNewIDs)
    {
        Guid aNewRootID;
        DuplicateNode(theNodeID, theNewIDs, out aNewRootID);
    }

    /// <summary>
    /// Handles a local TTData change. An unknown id does nothing, and the alpha is not buffered.
    /// </summary>
    public void SetNodeAlpha(Guid theNodeID, float theAlpha)
    {
        TTSceneGraphNode aNode;
        if (itsSceneGraph.TryGetSceneGraphNode(theNodeID, out aNode))
        {
            aNode.SetAlphaLocal(theAlpha);
        }
    }

    private void SetNodeAnimationSpeed(Guid theNodeID, float theSpeed)
    {
        TTSceneGraphNode aNode;
        if (itsSceneGraph.TryGetSceneGraphNode(theNodeID, out aNode))
        {
            aNode.SetAnimationSpeedLocal(theSpeed);
        }
    }

    private void SetNodeAnimationOffset(Guid theNodeID, float theOffsetNormalized)
    {
        TTSceneGraphNode aNode = itsSceneGraph.GetSceneGraphNode(theNodeID);
        if (aNode != null)
        {
            aNode.GetNodeAnimations().SetAnimationOffsetNormalized(theOffsetNormalized);
        }
    }

    private void SetNodeLinearAnimationStrength(Guid theNodeID, float theStrength)
    {
        TTSceneGraphNode aNode = itsSceneGraph.GetSceneGraphNode(theNodeID);
        if (aNode != null)
        {
            // The null-conditional call means a node without animations ignores the strength.
            aNode.GetNodeAnimations()?.SetLinearAnimationStrength(theStrength);
        }
    }

    private void HandleEventNodeFlip()
    {
        NodeFlip();
    }

    /// <summary>
    /// The pivot is the cursor position while any pointer is down. With no pointer it is null, so
    /// each node flips about its own bounds center. The axis is always the direction between two
    /// pointers.
    /// </summary>
    public void NodeFlip()
    {
        Vector3? aPivotPoint = itsGuiWorkspace.GetPointerCount() != 0
            ? itsGuiWorkspace.GetCursorPosition()
            : (Vector3?)null;

        NodeFlip(aPivotPoint, itsGuiWorkspace.GetDirectionBetweenTwoPointers());
    }

    /// <summary>
    /// Flips every selected root node and sends each node's new transform right after its flip. The
    /// recording flag is read once before the loop and applies to all nodes.
    /// </summary>
    public void NodeFlip(Vector3? thePivot, Vector3 theAxis)
    {
        List<TTSceneGraphNode> aSelectedRootNodes = itsSceneGraph.GetSceneGraphRootNodesSelected();
        Vector3 aSelectAxis = theAxis;
        bool aRecordingStatus = false;
        if (itsData.GetRecordingAnimationStatus() == TTData.eRecordingAnimationStatus.eRecording)
        {
            aRecordingStatus = true;
        }
        itsAnimationManager.RecordAnimations(true);
        foreach (TTSceneGraphNode node in aSelectedRootNodes)
        {
            Vector3 aPivot = thePivot ?? node.GetBoundsCenter();
            node.Flip(aPivot, aSelectAxis, aRecordingStatus);

            itsNetworkClient.SendNodeSyncTransform(node, false, false);

        }
        // Dummy transforms are rebuilt once after all the flips, not once per node.
        itsGuiWorkspaceTransform.RecreateDummyTransforms();
        itsAnimationManager.RecordAnimations(true);
    }

    public void NodeDuplicate()
    {
        // The selection is copied, so changes to the scene graph's own list during duplication
        // cannot affect the loops below.
        List<TTSceneGraphNode> aSelectedRootNodes = new List<TTSceneGraphNode>(itsSceneGraph.GetSceneGraphRootNodesSelected());
        if (aSelectedRootNodes.Count == 0)
        {
            return;
        }

        // A single root is duplicated without any depth hint.
        if (aSelectedRootNodes.Count == 1)
        {
            DuplicateAndBroadcast(aSelectedRootNodes[0].GetID());
            return;
        }

        // With several roots, layers and empties go first in local depth order, each with a hint
        // to put its copy behind the original's depth. Example: roots [layer A, other node B,
        // empty C] duplicate A and C with the hint, then B without it.
        HashSet<Guid> aHandledRootIDs = new HashSet<Guid>();
        try
        {
            foreach (TTSceneGraphNode aNode in GetSortedSelectedLayersAndGroups(aSelectedRootNodes))
            {
                itsDepthManager.SetNextDuplicateBehind(aNode.GetDepth());
                DuplicateAndBroadcast(aNode.GetID());
                aHandledRootIDs.Add(aNode.GetID());
            }
        }
        finally
        {
            // The hint is cleared even if a duplication throws, so it never leaks into a later
            // duplicate.
            itsDepthManager.ClearNextDuplicateBehind();
        }

        // Second pass, in selection order, over the roots the sorted pass did not handle.
        foreach (TTSceneGraphNode aNode in aSelectedRootNodes)
        {
            if (aHandledRootIDs.Contains(aNode.GetID())) continue;
            DuplicateAndBroadcast(aNode.GetID());
        }
    }

    /// <summary>
    /// Duplicates locally with no id mapping, then sends the source id and two string lists filled
    /// from the same pass over the returned map, so entry i of the old list pairs with entry i of
    /// the new list. A depth update coroutine follows.
    /// </summary>
    private Guid DuplicateAndBroadcast(Guid theNodeID)
    {
        Guid aNewRootID;
        Dictionary<Guid, Guid> aNewIDsGuid = DuplicateNode(theNodeID, null, out aNewRootID);
        List<string> aOldIDList = new List<string>();
        List<string> aNewIDList = new List<string>();
        foreach (KeyValuePair<Guid, Guid> aPair in aNewIDsGuid)
        {
            aOldIDList.Add(aPair.Key.ToString());
            aNewIDList.Add(aPair.Value.ToString());
        }

        itsNetworkClient.SendNodeDuplicate(theNodeID.ToString(), aOldIDList, aNewIDList);
        
        StartCoroutine(itsDataStore.UpdateNodeDepthOverNetwork());
        return aNewRootID;
    }

    /// <summary>
    /// Keeps only the TTSceneGraphLayer and TTSceneGraphEmpty roots and sorts them with
    /// DepthLocalSort; the order of the other roots does not matter here.
    /// </summary>
    private List<TTSceneGraphNode> GetSortedSelectedLayersAndGroups(List<TTSceneGraphNode> theSelectedRootNodes)
    {
        List<TTSceneGraphNode> aLayersAndGroups = new List<TTSceneGraphNode>();
        foreach (TTSceneGraphNode aNode in theSelectedRootNodes)
        {
            if (aNode is TTSceneGraphLayer || aNode is TTSceneGraphEmpty)
            {
                aLayersAndGroups.Add(aNode);
            }
        }

        aLayersAndGroups.Sort(TTSceneGraphNode.DepthLocalSort);
        return aLayersAndGroups;
    }

    /// <summary>
    /// Toggles freezing. If every selected node is already frozen, all are unfrozen; if any is not,
    /// all are frozen. Example: two frozen and one unfrozen selected means all three end up frozen.
    /// An empty selection counts as all frozen, unfreezes nothing and still raises
    /// EventFreezingChanged.
    /// </summary>
    private void FreezeSelection()
    {
        List<TTSceneGraphNode> aSelectedNodes = itsSceneGraph.GetSceneGraphNodesSelected();

        bool aUnfreeze = true;
        foreach (TTSceneGraphNode aNode in aSelectedNodes)
        {
            if (!itsSceneGraph.GetNodeIsFreezed(aNode))
            {
                aUnfreeze = false;
                break;
            }
        }

        if (!aUnfreeze)
        {
            foreach (TTSceneGraphNode aNode in aSelectedNodes)
                itsSceneGraph.FreezeNode(aNode, true);
        }
        else
        {
            foreach (TTSceneGraphNode aNode in aSelectedNodes)
                itsSceneGraph.FreezeNode(aNode, false);
        }

        if (itsSceneGraph.EventFreezingChanged != null)
            itsSceneGraph.EventFreezingChanged();

        // Sends the state just applied (!aUnfreeze), but only when something is selected and the
        // client is connected.
        if (aSelectedNodes.Count > 0 && itsNetworkClient.GetIsConnected())
            itsNetworkClient.SendNodesFreeze(aSelectedNodes, !aUnfreeze);
    }

    /// <summary>
    /// Gathers the node's draw commands and hands the list to the layer dependency lookup. For a
    /// remote duplicate, only the commands whose node id is a key of theNewIDs are kept.
    /// LoadCommandsDuplicate returns the new root id and outputs the old-to-new id map.
    /// </summary>
    private Dictionary<Guid, Guid> DuplicateNode(Guid theNodeID, Dictionary<Guid, Guid> theNewIDs, out Guid theNewRootID)
    {
        List<TTDrawCommandBase> aDrawCommands = itsDataStore.GetNodeDrawCommands(theNodeID);
        itsDataStore.GetLayerDrawCommandsDependencies(aDrawCommands);

        if (theNewIDs != null)
            aDrawCommands = aDrawCommands.FindAll((c) => theNewIDs.ContainsKey(c.GetNodeID()));

        Dictionary<Guid, Guid> aOutCreation = null;
        theNewRootID = itsDataStore.LoadCommandsDuplicate(theNodeID, aDrawCommands, out aOutCreation, theNewIDs);
        return aOutCreation;
    }

}
