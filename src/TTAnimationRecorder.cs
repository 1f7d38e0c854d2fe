/*
 * Initialize must run before any record status change, since it hooks the status event and fetches
 * the data, data store and scene graph that every other method uses. The status handler starts a
 * take, switches its mode or ends it; while a take runs, UpdateMethod adds a key per tick to each
 * track, and ending the take turns each track into one add command on the data store. Deletes take
 * the same route as TTDrawCommandAnimationDelete commands, one per animation, never touching the
 * nodes directly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// While the record status is on, samples the recording node of every selected root node each
/// frame; when recording stops, each node that moved gets its motion as a TTDrawCommandAnimationAdd
/// and its recording node returns to identity, so the new animation replays that motion.
/// </summary>
public class TTAnimationRecorder : KGFObject, IInitializable, ITickable, IAnimationRecorder
{
    /// <summary>
    /// One selected root node and its keys, whose times are seconds since the take began.
    /// </summary>
    class Track
    {
        public TTSceneGraphNode itsNode;
        public List<TTKeyFrame> itsKeyFrames = new List<TTKeyFrame>();
    }

    TTData itsData;
    TTDataStore itsDataStore;
    TTSceneGraph itsSceneGraph;
    List<Track> itsTracks = new List<Track>();
    bool itsIsRecording;
    /// <summary>
    /// Read only when the take ends, so the mode at that moment decides whether the take is linear.
    /// </summary>
    bool itsIsLinear;
    /// <summary>
    /// Time.time at the start; every key time is measured from here, so the first key sits at 0.
    /// </summary>
    float itsStartTime;

    public void Initialize()
    {
        Locator.Register<IAnimationRecorder>(this);
        itsData = KGFAccessor.GetObject<TTData>();
        itsDataStore = KGFAccessor.GetObject<TTDataStore>();
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsData.EventRecordingAnimationStatusChanged += HandleRecordingAnimationStatusChanged;
    }

    /// <summary>
    /// eNone ends the take with a final sample; any other status starts a take when idle, and
    /// otherwise only changes the linear flag.
    /// </summary>
    void HandleRecordingAnimationStatusChanged()
    {
        TTData.eRecordingAnimationStatus aStatus = itsData.GetRecordingAnimationStatus();
        if (aStatus == TTData.eRecordingAnimationStatus.eNone)
        {
            RecordAnimations(false);
        }
        else if (!itsIsRecording)
        {
            StartRecording(aStatus == TTData.eRecordingAnimationStatus.eRecordingLinear);
        }
        else
        {
            // A second finger on the record button makes the running take linear.
            itsIsLinear = aStatus == TTData.eRecordingAnimationStatus.eRecordingLinear;
        }
    }

    void StartRecording(bool theLinear)
    {
        // Clearing drops the keys of any take that was never finished.
        itsTracks.Clear();
        itsIsRecording = true;
        itsIsLinear = theLinear;
        itsStartTime = Time.time;
        foreach (TTSceneGraphNode aNode in itsSceneGraph.GetSceneGraphRootNodesSelected())
        {
            // Nodes without a recording or animations child, and locked nodes, get no track; the
            // set of tracks is fixed here, so nodes selected later stay out of the take.
            if (aNode.GetNodeRecording() != null && aNode.GetNodeAnimations() != null && !itsSceneGraph.GetNodeIsLocked(aNode))
            {
                itsTracks.Add(new Track { itsNode = aNode });
            }
        }
        // The start pose becomes the key at time 0.
        Sample();
    }

    public void UpdateMethod()
    {
        if (itsIsRecording)
        {
            Sample();
        }
    }

    void Sample()
    {
        float aTime = Time.time - itsStartTime;
        foreach (Track aTrack in itsTracks)
        {
            TTSceneGraphRecording aRecording = aTrack.itsNode.GetNodeRecording();
            // A node whose recording lost its transform just misses this key; its track keeps the
            // keys it has.
            if (aRecording == null || aRecording.GetTransform() == null)
            {
                continue;
            }
            List<TTKeyFrame> aKeys = aTrack.itsKeyFrames;
            // Several samples in one frame keep the latest pose only.
            if (aKeys.Count > 0 && aKeys[aKeys.Count - 1].GetTime() >= aTime)
            {
                aKeys.RemoveAt(aKeys.Count - 1);
            }
            aKeys.Add(new TTKeyFrame(aTime, aRecording.GetPositionLocal(), aRecording.GetRotationLocal(),
                aRecording.GetScaleLocal(), aRecording.GetDepth(), aRecording.GetAlphaLocal()));
        }
    }

    /// <summary>
    /// True takes a sample now (around a flip); false ends the recording and issues the animations.
    /// </summary>
    public void RecordAnimations(bool theContinue)
    {
        if (!itsIsRecording)
        {
            return;
        }
        // The last pose counts even if no tick ran since the last key.
        Sample();
        if (theContinue)
        {
            return;
        }
        itsIsRecording = false;
        foreach (Track aTrack in itsTracks)
        {
            FinishTrack(aTrack);
        }
        itsTracks.Clear();
    }

    void FinishTrack(Track theTrack)
    {
        List<TTKeyFrame> aKeys = theTrack.itsKeyFrames;
        List<TTAnimation.eAnimationType> aTypes = new List<TTAnimation.eAnimationType>();
        // IsSameAs fills aTypes by comparing each key with the one before; a list still empty
        // after the loop means the node did not move.
        for (int i = 1; i < aKeys.Count; i++)
        {
            aKeys[i].IsSameAs(aKeys[i - 1], aTypes);
        }
        TTSceneGraphNode aNode = theTrack.itsNode;
        // Nothing moved, a zero-length take or a node deleted meanwhile gives no command, and the
        // recording node keeps its pose.
        if (aTypes.Count == 0 || aKeys[aKeys.Count - 1].GetTime() <= 0 || !itsSceneGraph.HasSceneGraphNode(aNode.GetID()))
        {
            return;
        }
        if (itsIsLinear)
        {
            // The type is chosen from the first and last key alone; the path in between is
            // dropped.
            aTypes = new List<TTAnimation.eAnimationType> { GetLinearType(aKeys[0], aKeys[aKeys.Count - 1]) };
            // Linear playback runs from the second key to the third (TTSceneGraphAnimation.CalculateFramesForLinearTransform).
            aKeys = new List<TTKeyFrame> { aKeys[0], aKeys[0], aKeys[aKeys.Count - 1] };
        }
        // Playback blends neighbours from the third key on, so a short take gets a middle key.
        if (aKeys.Count == 2)
        {
            // Keys at 0 and 0.8 get a middle key at 0.4 with averaged position, rotation, scale
            // and alpha; depth is taken from the first key.
            TTKeyFrame aFirst = aKeys[0];
            TTKeyFrame aLast = aKeys[1];
            aKeys.Insert(1, new TTKeyFrame((aFirst.GetTime() + aLast.GetTime()) * 0.5f, Vector2.Lerp(aFirst.itsPosition, aLast.itsPosition, 0.5f),
                Quaternion.Lerp(aFirst.itsRotation, aLast.itsRotation, 0.5f), (aFirst.itsScale + aLast.itsScale) * 0.5f,
                aFirst.itsDepth, (aFirst.itsAlpha + aLast.itsAlpha) * 0.5f));
        }
        TTSceneGraphRecording aRecording = aNode.GetNodeRecording();
        aRecording.SetTransformToIdentity();
        // Alpha returns to 1 along with the transform, so the recorded fade is not applied on top
        // of itself.
        aRecording.SetAlphaLocal(1);

        TTDrawCommandAnimationAdd aCommand = new TTDrawCommandAnimationAdd();
        aCommand.SetNodeID(aNode.GetID());
        aCommand.itsAnimationID = Guid.NewGuid();
        aCommand.itsKeyFrames = aKeys.ToArray();
        aCommand.itsAnimationTypes = aTypes;
        aCommand.itsAnimationSpeedLocal = 1;
        aCommand.itsLinearAnimationStrength = aNode.GetNodeAnimations().GetLinearAnimationStrength();
        itsDataStore.AddDrawCommand(aCommand);
    }

    static TTAnimation.eAnimationType GetLinearType(TTKeyFrame theFirst, TTKeyFrame theLast)
    {
        // Rotation over 1 degree with a move under 0.01 is a rotation; a scale change over 0.01
        // with a move under 0.01 is a scale; anything else goes by the larger axis, ties
        // horizontal. A move of (0.3, -0.5) gives vertical.
        Vector2 aMove = theLast.itsPosition - theFirst.itsPosition;
        if (Quaternion.Angle(theFirst.itsRotation, theLast.itsRotation) > 1f && aMove.magnitude < 0.01f)
        {
            return TTAnimation.eAnimationType.eLinearTransformRotation;
        }
        if (Mathf.Abs(theLast.itsScale - theFirst.itsScale) > 0.01f && aMove.magnitude < 0.01f)
        {
            return TTAnimation.eAnimationType.eLinearTransformScale;
        }
        return Mathf.Abs(aMove.x) >= Mathf.Abs(aMove.y)
            ? TTAnimation.eAnimationType.eLinearTransformHorizontal
            : TTAnimation.eAnimationType.eLinearTransformVertical;
    }

    public void DeleteLastAnimation()
    {
        // One delete per selected root node that has animations; which animation goes is left to
        // the command.
        foreach (TTSceneGraphNode aNode in itsSceneGraph.GetSceneGraphRootNodesSelected())
        {
            TTSceneGraphAnimations aAnimations = aNode.GetNodeAnimations();
            if (aAnimations != null && aAnimations.GetAnimations().Count > 0)
            {
                IssueDelete(aNode);
            }
        }
    }

    /// <summary>
    /// Deletes every animation of the given nodes (or of the nodes that own the given animations),
    /// then hands the nodes to theOnReady. The deletes run at once, so the timeout is never reached.
    /// </summary>
    public void ClearAnimationsAll(List<TTSceneGraphNode> theNodes, Action<List<TTSceneGraphNode>> theOnReady = null, int theTimeoutMs = 0)
    {
        HashSet<TTSceneGraphNode> aOwners = new HashSet<TTSceneGraphNode>();
        foreach (TTSceneGraphNode aNode in theNodes)
        {
            // An animation entry stands for its owner node; the set lets a node and its own
            // animation in the same list count once.
            TTSceneGraphNode aOwner = aNode is TTSceneGraphAnimation aAnimation ? itsSceneGraph.GetSceneGraphNode(aAnimation.GetNodeID()) : aNode;
            if (aOwner != null && aOwners.Add(aOwner) && aOwner.GetNodeAnimations() != null)
            {
                // The count is read once before any delete runs, giving one delete per animation
                // the node had.
                for (int i = aOwner.GetNodeAnimations().GetAnimations().Count; i > 0; i--)
                {
                    IssueDelete(aOwner);
                }
            }
        }
        theOnReady?.Invoke(theNodes);
    }

    void IssueDelete(TTSceneGraphNode theNode)
    {
        TTDrawCommandAnimationDelete aCommand = new TTDrawCommandAnimationDelete();
        aCommand.SetNodeID(theNode.GetID());
        // Empty nodes are sent as groups.
        aCommand.IsGroup = theNode is TTSceneGraphEmpty;
        itsDataStore.AddDrawCommand(aCommand);
    }
}
