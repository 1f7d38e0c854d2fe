/*
 * Advances every scene-graph animation each tick and, on the host, keeps connected clients'
 * animation times aligned over the network. Initialize must run first: it resolves the scene
 * graph, data, network and network client, then subscribes to local data events (pause, continue,
 * manual control, node edit) and to incoming network messages. UpdateMethod steps all animations
 * by one delta time. At most once per sync interval, the host sends either a full time sync, every
 * 30th cycle, or only the animations whose phase has drifted from a prediction based on their last
 * sync. Three dictionaries keyed by animation ID (last synced time, game time of that sync,
 * hysteresis count) are shared by the sync helpers, and incoming messages apply times, offsets,
 * pause and manual-control flags to animations looked up by ID.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public class TTSceneGraphAnimationManager : KGFObject, IInitializable, ITickable
{
  /// <summary>
  /// Raised with the node ID, not the animation ID, after AddAnimation registers an animation.
  /// </summary>
  public System.Action<Guid> EventAnimationAdded;
  /// <summary>
  /// Raised with the node ID after DeleteAnimation has removed the node's animation.
  /// </summary>
  public System.Action<Guid> EventAnimationDeleted;
  /// <summary>
  /// Static, so it is shared by all instances; GetNextAnimationID returns the current value and
  /// then increments it, giving 10000, 10001 and so on.
  /// </summary>
  private static int itsAnimationIDCounter = 10000;
  private INetwork itsNetwork;
  private TTNetworkClient itsNetworkClient;
  /// <summary>
  /// Seconds between sync checks, compared against Time.time in UpdateMethod.
  /// </summary>
  private int itsSyncInterval = 1;
  private float itsLastSyncTime;
  private TTSceneGraph itsSceneGraph;
  private TTData itsData;
  /// <summary>
  /// Animation time recorded at the last send, keyed by animation ID; UpdateSyncTracking writes it
  /// together with the matching game-time entry.
  /// </summary>
  private Dictionary<System.Guid, float> itsLastSyncedTimes = new Dictionary<System.Guid, float>();
  private Dictionary<System.Guid, double> itsLastSyncGameTimes = new Dictionary<System.Guid, double>();
  /// <summary>
  /// Remaining sync cycles during which an animation is resent without a drift check.
  /// </summary>
  private Dictionary<System.Guid, int> itsSyncHysteresis = new Dictionary<System.Guid, int>();
  /// <summary>
  /// Upper bound on tolerated phase drift; SendDriftedAnimations lowers it to 10% of the length for
  /// short animations.
  /// </summary>
  private const float DRIFT_THRESHOLD = 0.05f;
  private const int HYSTERESIS_CYCLES = 3;
  /// <summary>
  /// With a one-second interval, a full sync happens roughly every 30 sync intervals.
  /// </summary>
  private const int FULL_SYNC_INTERVAL = 30;
  /// <summary>
  /// Incremented only on sync cycles where this instance is a connected host and not recording
  /// offline.
  /// </summary>
  private int itsSyncCycleCount = 0;

  public void Initialize()
  {
    itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
    itsData = KGFAccessor.GetObject<TTData>();
    itsData.EventAnimationPause += HandleEventAnimationPause;
    itsData.EventAnimationContinue += HandleEventAnimationContinue;
    itsData.EventAnimationManualControlEnable += HandleEventAnimationManualControlEnable;
    itsData.EventAnimationManualControlDisable += HandleEventAnimationManualControlDisable;
    itsData.EventNodeEdit += HandleEventNodeEdit;
    itsNetwork = Locator.Resolve<INetwork>();
    itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
    itsNetworkClient.EventReceivedMessageAnimationsTimeSync += HandleEventReceivedAnimationsTimeSync;
    itsNetworkClient.EventReceivedMessageAnimationsPlayPause += HandleEventReceivedAnimationsPlayPause;
    itsNetworkClient.EventReceivedMessageAnimationsOffset += EventReceivedMessageAnimationsOffset;
    itsNetworkClient.EventReceivedMessageAnimationManualControl += EventReceivedMessageAnimationManualControl;
  }

  public static int GetNextAnimationID()
  {
    return itsAnimationIDCounter++;
  }

  /// <summary>
  /// Optionally stores whether the current layer was playing, then pauses it locally and broadcasts
  /// the pause together with its current times, so clients freeze at the same point.
  /// </summary>
  private void HandleEventNodeEdit(bool theSaveAnimationStateOfCurrentNode)
  {
    // Save the playing state for the current layer
    if (theSaveAnimationStateOfCurrentNode)
    {
      TTSceneGraphLayer aLayer = itsSceneGraph.GetSceneGraphLayer(itsData.GetCurrentLayerID());
      if (aLayer != null)
      {
        TTSceneGraphAnimations aAnimations = aLayer.GetNodeAnimations();
        // Stored as the inverse of paused, so true means the layer was playing before this edit
        // paused it.
        itsData.SetCurrentLayerAnimationState(!aAnimations.GetIsPaused());
      }
    }

    HandleEventAnimationPause(itsData.GetCurrentLayerID());

    TTSceneGraphNode aCurrentNode = itsSceneGraph.GetSceneGraphNode(itsData.GetCurrentLayerID());
    TTSceneGraphAnimations aPauseAnimations = aCurrentNode.GetNodeAnimations();
    List<TTSceneGraphAnimations> aAnimationsList = new List<TTSceneGraphAnimations>();
    aAnimationsList.Add(aPauseAnimations);
    // The play/pause receiver in this class calls SetPaused with the inverse of the value, so
    // false here means paused.
    itsNetworkClient.SendAnimationPlayPause(aAnimationsList, false);
    itsNetworkClient.SendAnimationsTimeSync(aPauseAnimations.GetAnimations());
  }

  /// <summary>
  /// Unity gizmo callback; it draws only in play mode and only once Initialize has set the scene
  /// graph.
  /// </summary>
  private void OnDrawGizmos()
  {
    if (Application.isPlaying && itsSceneGraph != null)
    {
      foreach (TTSceneGraphAnimations aTransformationsNode in itsSceneGraph.GetSceneGraphAnimationsNodes().Values)
      {
        aTransformationsNode.DrawGizmos();
      }
    }
  }

  /// <summary>
  /// Returns a new empty list when the node is unknown or has no animations object, so callers
  /// never get null.
  /// </summary>
  public List<TTSceneGraphAnimation> GetAnimationsForNode(Guid theNodeID)
  {
    TTSceneGraphNode aNode = itsSceneGraph.GetSceneGraphNode(theNodeID);
    if (aNode == null)
    {
      return new List<TTSceneGraphAnimation>();
    }
    if (aNode.GetNodeAnimations() == null)
    {
      return new List<TTSceneGraphAnimation>();
    }
    return aNode.GetNodeAnimations().GetAnimations();
  }

  /// <summary>
  /// Logs an error instead of throwing when the node is missing; both manual-control event handlers
  /// route through here.
  /// </summary>
  public void SetAnimationIsControlledManually(Guid theNodeID, bool theManualControl)
  {
    TTSceneGraphNode aSceneGraphNode = itsSceneGraph.GetSceneGraphNode(theNodeID);
    if (aSceneGraphNode != null)
    {
      aSceneGraphNode.GetNodeAnimations().SetManualControlEnabled(theManualControl);
    }
    else
    {
      Debug.LogError("Cannot find node with id: " + theNodeID);
    }
  }

  /// <summary>
  /// Returns silently for an unknown node. Otherwise it creates the animation in the node's
  /// container and registers it with the scene graph, so UpdateMethod's list and the sync
  /// dictionaries include it.
  /// </summary>
  public void AddAnimation(System.Guid theNodeID, System.Guid theAnimationID, TTAnimationKeyFrameBase[] theKeyFrames,
                            List<TTAnimation.eAnimationType> theAnimationTypes, float theSpeed, float theLinearAnimationStrength,
                            float theAnimationCreateTime, float theAnimationTimeOffset, bool theIsPaused)
  {
    TTSceneGraphNode aSceneGraphNode = itsSceneGraph.GetSceneGraphNode(theNodeID);
    if (aSceneGraphNode == null)
    {
      return;
    }

    TTSceneGraphAnimation aTransformations = aSceneGraphNode.GetNodeAnimations()
                                                            .AddAnimation(theAnimationID, aSceneGraphNode, theKeyFrames, theAnimationTypes,
                                                                          theSpeed, theLinearAnimationStrength,
                                                                          theAnimationCreateTime, theAnimationTimeOffset, theIsPaused);

    itsSceneGraph.AddSceneGraphAnimation(aTransformations);

    EventAnimationAdded?.Invoke(theNodeID);
  }

  /// <summary>
  /// True only when realtime recording is off and a recording is running.
  /// </summary>
  private bool IsOfflineRecording()
  {
    // Skip network corrections for offline recordings (file-based, no real-time network participation)
    return !TTGlobals.GetSetting(TTSetting.VideoRealtimeRecording) && itsData.GetRecording();
  }

  /// <summary>
  /// Called every tick: first advances the animations, then runs the host sync logic on interval.
  /// </summary>
  public void UpdateMethod()
  {
    List<TTSceneGraphAnimation> aAnimations = itsSceneGraph.GetSceneGraphAnimationsList();

    if (aAnimations.Count == 0)
    {
      // An empty scene skips sync entirely as well, so itsLastSyncTime is not refreshed.
      return;
    }

    float aDeltaTime = Time.deltaTime;

    // Fixed timestep during offline video recording
    if (!TTGlobals.GetSetting(TTSetting.VideoRealtimeRecording) && itsData.GetRecording() && itsNetwork.GetNetworkType() == TTNetwork.eNetworkType.eNone)
    {
      // For example, a 30 fps recording setting gives 1/30 ≈ 0.0333 s per step regardless of real
      // frame time; this applies only when there is no network.
      aDeltaTime = 1.0f / (int)TTGlobals.GetSettingVideoRecordingFramerate();
    }

    for (int i = 0; i < aAnimations.Count; ++i)
    {
      aAnimations[i].UpdateAnimations(aDeltaTime);
    }

    // Strictly greater, so with an interval of 1 and a last sync at 9.1, the next check runs once
    // Time.time passes 10.1.
    if (Time.time > itsLastSyncTime + itsSyncInterval)
    {
      // Reset on every instance, even when the host branch below is skipped.
      itsLastSyncTime = Time.time;

      // Only server broadcasts animation times; skip during offline recording
      if (itsNetwork.GetNetworkType() == TTNetwork.eNetworkType.eHost && itsNetworkClient.GetIsConnected() && !IsOfflineRecording())
      {
        itsSyncCycleCount++;
        Dictionary<Guid, TTSceneGraphAnimation> aAnimationsDict = itsSceneGraph.GetSceneGraphAnimations();

        // Cycles 30, 60, 90 and so on take this branch; all others only send drifted animations.
        if (itsSyncCycleCount % FULL_SYNC_INTERVAL == 0)
        {
          // Periodic full sync to correct accumulated floating-point drift
          itsNetworkClient.SendAnimationsTimeSync(aAnimationsDict);
          UpdateSyncTracking(aAnimationsDict);
          // Cleared because the full sync has just resent everything that hysteresis would have
          // resent.
          itsSyncHysteresis.Clear();
          // Clean up tracking for removed animations
          CleanUpRemovedAnimations(aAnimationsDict);
        }
        else
        {
          // Detect local drift and send corrections for affected animations only
          SendDriftedAnimations(aAnimationsDict);
        }
      }
    }
  }

  /// <summary>
  /// Compare local animation times against expected times based on last sync.
  /// Send corrections only for animations that drifted beyond threshold.
  /// </summary>
  private void SendDriftedAnimations(Dictionary<Guid, TTSceneGraphAnimation> theAnimations)
  {
    // Collects the animations to resend; only these get their tracking baseline refreshed below.
    Dictionary<Guid, TTSceneGraphAnimation> aDrifted = new Dictionary<Guid, TTSceneGraphAnimation>();
    // Same game clock that UpdateSyncTracking stores, so the subtraction below measures real
    // elapsed game time.
    double aCurrentGameTime = Time.timeAsDouble;

    foreach (KeyValuePair<Guid, TTSceneGraphAnimation> aEntry in theAnimations)
    {
      Guid aID = aEntry.Key;
      TTSceneGraphAnimation aAnimation = aEntry.Value;

      // Skip paused (time intentionally frozen) and manually controlled (local-only) animations
      if (aAnimation.GetIsPaused() || aAnimation.GetManualControlEnabled())
      {
        continue;
      }

      // Hysteresis: after correction, keep sending for N cycles to absorb post-correction oscillation
      int aHysteresisCount;
      // For example, after drift is found the count is 3: the next three cycles send the animation
      // without checking it, going 3→2→1, and the entry is removed when it reaches 0.
      if (itsSyncHysteresis.TryGetValue(aID, out aHysteresisCount) && aHysteresisCount > 0)
      {
        aDrifted[aID] = aAnimation;
        itsSyncHysteresis[aID] = aHysteresisCount - 1;
        if (aHysteresisCount - 1 <= 0)
        {
          itsSyncHysteresis.Remove(aID);
        }
        continue;
      }

      float aActualTime = aAnimation.GetAnimationTimeCurrent();

      // No previous sync data — send as fallback (newly added animation)
      float aLastSyncedTime;
      // An animation with no baseline is sent, and UpdateSyncTracking then records one for it.
      if (!itsLastSyncedTimes.TryGetValue(aID, out aLastSyncedTime))
      {
        aDrifted[aID] = aAnimation;
        continue;
      }

      // How much our clock advanced since last sync
      float aGameTimeDelta = (float)(aCurrentGameTime - itsLastSyncGameTimes[aID]);

      // Expected time if no drift had occurred
      float aExpectedTime = aLastSyncedTime + aGameTimeDelta * aAnimation.GetAnimationSpeedTotal();

      // Compare phase (modulo animation length) to avoid false positives from anchor time differences
      float aAnimationLength = aAnimation.GetAnimationLength();
      // A zero or negative length would make the modulo below meaningless (float % 0 yields NaN),
      // so such animations are never drift-checked.
      if (aAnimationLength <= 0f)
      {
        continue;
      }

      // C# % keeps the sign of the dividend, so a negative time gives a negative remainder; adding
      // the length maps it into [0, length).
      float aPhaseActual = aActualTime % aAnimationLength;
      if (aPhaseActual < 0f)
      {
        aPhaseActual += aAnimationLength;
      }

      float aPhaseExpected = aExpectedTime % aAnimationLength;
      if (aPhaseExpected < 0f)
      {
        aPhaseExpected += aAnimationLength;
      }

      // Wrap delta to [-length/2, length/2]
      float aDrift = aPhaseActual - aPhaseExpected;
      float aHalfLength = aAnimationLength * 0.5f;
      if (aDrift > aHalfLength)
      {
        aDrift -= aAnimationLength;
      }
      else if (aDrift < -aHalfLength)
      {
        aDrift += aAnimationLength;
      }

      // Short animations need a tighter threshold
      float aEffectiveThreshold = Mathf.Min(DRIFT_THRESHOLD, aAnimationLength * 0.1f);

      if (Mathf.Abs(aDrift) > aEffectiveThreshold)
      {
        aDrifted[aID] = aAnimation;
        // Sent in this cycle and, through hysteresis, in the next three as well.
        itsSyncHysteresis[aID] = HYSTERESIS_CYCLES;
      }
    }

    // Nothing is sent in a cycle without drift; animations not sent keep their older baseline.
    if (aDrifted.Count > 0)
    {
      itsNetworkClient.SendAnimationsTimeSync(aDrifted);
      UpdateSyncTracking(aDrifted);
    }
  }

  /// <summary>
  /// Update the tracking state for all animations that were just synced.
  /// </summary>
  private void UpdateSyncTracking(Dictionary<Guid, TTSceneGraphAnimation> theAnimations)
  {
    // Every animation in one send gets the same game-time stamp.
    double aGameTime = Time.timeAsDouble;
    foreach (KeyValuePair<Guid, TTSceneGraphAnimation> aEntry in theAnimations)
    {
      itsLastSyncedTimes[aEntry.Key] = aEntry.Value.GetAnimationTimeCurrent();
      itsLastSyncGameTimes[aEntry.Key] = aGameTime;
    }
  }

  /// <summary>
  /// Remove tracking entries for animations that no longer exist.
  /// Only called on full sync to avoid unnecessary dictionary allocation.
  /// </summary>
  private void CleanUpRemovedAnimations(Dictionary<Guid, TTSceneGraphAnimation> theCurrentAnimations)
  {
    // Removal only happens when more IDs are tracked than currently exist.
    if (itsLastSyncedTimes.Count <= theCurrentAnimations.Count)
    {
      return;
    }

    // Collected first, because removing from a Dictionary while enumerating its Keys throws
    // InvalidOperationException.
    List<Guid> aToRemove = new List<Guid>();
    foreach (Guid aID in itsLastSyncedTimes.Keys)
    {
      if (!theCurrentAnimations.ContainsKey(aID))
      {
        aToRemove.Add(aID);
      }
    }

    foreach (Guid aID in aToRemove)
    {
      itsLastSyncedTimes.Remove(aID);
      itsLastSyncGameTimes.Remove(aID);
      itsSyncHysteresis.Remove(aID);
    }
  }

  /// <summary>
  /// Applies host-sent times by animation ID; IDs not present locally are skipped.
  /// </summary>
  private void HandleEventReceivedAnimationsTimeSync(TTNetworkMessageAnimationsSyncTime theMessage)
  {
    // Clients ignore network corrections during offline recording (recordings are file-based)
    if (IsOfflineRecording())
    {
      return;
    }

    foreach (KeyValuePair<string, float> aAnimationTime in theMessage.itsAnimationTimes)
    {
      // Keys arrive as strings; new Guid throws FormatException on a malformed key.
      TTSceneGraphAnimation aAnimation = itsSceneGraph.GetSceneGraphAnimation(new Guid(aAnimationTime.Key));
      if (aAnimation != null)
      {
        aAnimation.SetAnimationTimeFromNetworkSync(aAnimationTime.Value);
        // Re-apply the synced time for paused animations
        if (aAnimation.GetIsPaused())
        {
          aAnimation.AnimateAuto();
        }
      }
    }
  }

  /// <summary>
  /// A true value means playing, so SetPaused receives its inverse; keys are animations-node IDs.
  /// </summary>
  private void HandleEventReceivedAnimationsPlayPause(TTNetworkMessageAnimationsPlayPause theMessage)
  {
    foreach (KeyValuePair<string, bool> aPlayPauseValue in theMessage.itsPlayPauseValues)
    {
      TTSceneGraphAnimations aAnimations = itsSceneGraph.GetSceneGraphAnimationsNode(new Guid(aPlayPauseValue.Key));
      if (aAnimations != null)
      {
        aAnimations.SetPaused(!aPlayPauseValue.Value);
      }
    }
  }

  /// <summary>
  /// Offset keys are already Guids, unlike the string keys of the other messages.
  /// </summary>
  private void EventReceivedMessageAnimationsOffset(TTNetworkMessageAnimationsOffset theMessage)
  {
    foreach (KeyValuePair<Guid, float> aOffset in theMessage.itsOffsets)
    {
      TTSceneGraphAnimation aAnimation = itsSceneGraph.GetSceneGraphAnimation(aOffset.Key);
      if (aAnimation != null)
      {
        aAnimation.SetAnimationTimeOffsetFromNetworkSync(aOffset.Value);
      }
    }
  }

  /// <summary>
  /// Enables or disables manual control per animations node, skipping unknown IDs.
  /// </summary>
  private void EventReceivedMessageAnimationManualControl(TTNetworkMessageAnimationsManualControl theMessage)
  {
    foreach (KeyValuePair<string, bool> aManualControl in theMessage.itsManualControls)
    {
      TTSceneGraphAnimations aAnimations = itsSceneGraph.GetSceneGraphAnimationsNode(new Guid(aManualControl.Key));
      if (aAnimations != null)
      {
        aAnimations.SetManualControlEnabled(aManualControl.Value);
      }
    }
  }

  /// <summary>
  /// No-op for unknown nodes; HandleEventNodeEdit also calls it directly.
  /// </summary>
  private void HandleEventAnimationPause(System.Guid theNodeID)
  {
    TTSceneGraphNode aSceneGraphNode = itsSceneGraph.GetSceneGraphNode(theNodeID);
    if (aSceneGraphNode != null)
    {
      aSceneGraphNode.GetNodeAnimations().SetPaused(true);
    }
  }

  /// <summary>
  /// No-op for unknown nodes.
  /// </summary>
  private void HandleEventAnimationContinue(System.Guid theNodeID)
  {
    TTSceneGraphNode aSceneGraphNode = itsSceneGraph.GetSceneGraphNode(theNodeID);
    if (aSceneGraphNode != null)
    {
      aSceneGraphNode.GetNodeAnimations().SetPaused(false);
    }
  }

  /// <summary>
  /// isGroup is passed straight to RemoveAnimation; the event fires only after removal.
  /// </summary>
  public void DeleteAnimation(System.Guid theNodeID, bool isGroup)
  {
    itsSceneGraph.GetSceneGraphNode(theNodeID).GetNodeAnimations().RemoveAnimation(isGroup);
    EventAnimationDeleted?.Invoke(theNodeID);
  }

  /// <summary>
  /// Routed through SetAnimationIsControlledManually, so an unknown node logs an error.
  /// </summary>
  private void HandleEventAnimationManualControlEnable(System.Guid theNodeID)
  {
    SetAnimationIsControlledManually(theNodeID, true);
  }

  private void HandleEventAnimationManualControlDisable(System.Guid theNodeID)
  {
    SetAnimationIsControlledManually(theNodeID, false);
  }
}
