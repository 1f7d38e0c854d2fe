/*
 * Keeps at least one viewport in the scene and tracks which one is main. CreateViewport builds a
 * viewport with its recording and animations child nodes, makes it main and refreshes camera
 * output, while CreateViewportWithCamera first creates a scene-graph camera and parents it under
 * the animations node. When the last viewport disappears, a standalone or host instance queues a
 * viewport draw command at once. A client instead waits in a coroutine whose idle deadline moves
 * with scene-sync activity and is bounded by a hard cap, then creates a fallback viewport and
 * removes it a frame after a host viewport arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class TTSceneGraphViewportManager : KGFObject, IInitializable, IViewportManager, ITickable
{
    #region Members

    public TTFileIO itsFileIO;
    TTSceneGraph itsSceneGraph;
    TTUniverse itsUniverse;
    ISceneGraphCameraManager itsSceneGraphCameraManager;
    INetwork itsNetwork;
    TTDataStore itsDataStore;

    public event Action<TTSceneGraphViewport> OnViewportCreated;
    public event Action<TTSceneGraphViewport> OnViewportDestroy;

    /// <summary>
    /// Handle of the running wait coroutine; null when no wait is in progress.
    /// </summary>
    Coroutine itsViewportTimeoutCoroutine;
    const float kViewportIdleTimeout = 10f;       // seconds of no sync activity before client falls back
    const float kViewportHardCap = 45f;           // absolute upper bound even if activity keeps trickling
    /// <summary>
    /// Set in Initialize and on each scene-sync event, using unscaled time so time scale does not
    /// stretch the idle timeout.
    /// </summary>
    float itsLastSyncActivityTime;
    /// <summary>
    /// True only during the fallback CreateDrawViewportCommand call, so a CreateViewport that runs
    /// inside that call records its node as the fallback.
    /// </summary>
    bool itsCreatingFallbackViewport;
    /// <summary>
    /// Guid.Empty means no fallback viewport is outstanding.
    /// </summary>
    Guid itsFallbackViewportID = Guid.Empty;
    #endregion


    #region Properties

    /// <summary>
    /// Display ID put into every default viewport draw command.
    /// </summary>
    public static string itsDisplayIDNone = "no_display";

    #endregion

    #region Init Code
    /// <summary>
    /// Starting the sync clock now keeps a later idle check from expiring at once; bulk deletions
    /// run the same empty-viewport check as single viewport deletions.
    /// </summary>
    public void Initialize()
    {
        Locator.Register<IViewportManager>(this);
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsUniverse = KGFAccessor.GetObject<TTUniverse>();
        itsDataStore = KGFAccessor.GetObject<TTDataStore>();
        itsNetwork = Locator.Resolve<INetwork>();
        itsSceneGraphCameraManager = Locator.Resolve<ISceneGraphCameraManager>();
        itsFileIO.EventFinishedReadingAllData += HandleFinishReadingAllData;
        itsSceneGraph.EventNodeCreated += HandleEventNodeCreated;
        itsSceneGraph.EventNodeDestroyedViewport += HandleEventViewportDestroyed;
        itsSceneGraph.EventBulkDeletionComplete += () => HandleEventViewportDestroyed();
        itsLastSyncActivityTime = Time.unscaledTime;
        itsDataStore.EventSceneSyncActivity += HandleSceneSyncActivity;
    }

    void HandleSceneSyncActivity()
    {
        itsLastSyncActivityTime = Time.unscaledTime;
    }


	/// <summary>
	/// Registers the viewport, stops any client wait and makes it main before building the
	/// recording node under it and the animations node. It then applies the transform, refreshes
	/// camera output, subscribes to its destruction and raises OnViewportCreated.
	/// </summary>
	public void CreateViewport(Guid theNodeID, Guid theRecordingNodeID, Guid theAnimationsNodeID, Vector3 thePosition, float theScale, Quaternion theRotation, float theDepth, float theAlpha, float theAnimationSpeed,  Guid theCameraID)
    {

		TTSceneGraphViewport theViewport = new TTSceneGraphViewport(theNodeID, string.Format($"viewport", theNodeID), theCameraID, this.itsSceneGraph, this.itsUniverse);

		itsSceneGraph.AddSceneGraphViewport(theViewport);

        // The arrival of any viewport ends a client's wait for the host.
        CancelViewportTimeout();

        SetMainViewport(theNodeID);

        if (itsCreatingFallbackViewport)
        {
            itsFallbackViewportID = theNodeID;
        }
        else if (itsFallbackViewportID != Guid.Empty && theNodeID != itsFallbackViewportID)
        {
            // Host viewport arrived on the data channel. Defer removal of our stale fallback
            // viewport to the next frame: the host's initial-sync batch is still iterating its
            // nodes via the breadth-first walk, and destroying the fallback synchronously would
            // fire HandleEventViewportDestroyed mid-batch -> CancelViewportTimeout -> tear-down
            // races in the middle of node replication. The frame gap lets in-flight creations
            // and parent hooks settle first. Set ID to none up-front so any subsequent call
            // (e.g. another host viewport create) doesn't re-trigger.
            Guid staleFallbackID = itsFallbackViewportID;
            itsFallbackViewportID = Guid.Empty;
            StartCoroutine(DeleteFallbackViewportDeferred(staleFallbackID));
        }

		TTSceneGraphRecording theRecording = new TTSceneGraphRecording(theRecordingNodeID, "recordingnode", itsSceneGraph, itsUniverse);
		theViewport.SetNodeRecording(theRecording);

		itsSceneGraph.AddSceneGraphRecording(theRecording);
		theRecording.SetParent(theViewport);
		theRecording.SetTransformToIdentity();

		TTSceneGraphAnimations theAnimations = new TTSceneGraphAnimations(theAnimationsNodeID, theNodeID, "animationsnode", itsSceneGraph, itsUniverse);
		theViewport.SetNodeAnimations(theAnimations);
		itsSceneGraph.AddSceneGraphAnimationsNode(theAnimations, theRecording);
		theAnimations.SetTransformToIdentity();

		theViewport.SetPositionLocal(thePosition, true);
		theViewport.SetScaleLocal(theScale);
		theViewport.SetRotationLocal(theRotation);
		theViewport.SetTransformGlobal(thePosition, theRotation, theScale, false);
		theViewport.SetDepth(theDepth, false);
		theViewport.SetAlphaLocal(theAlpha);
		theViewport.SetAnimationSpeedLocal(theAnimationSpeed);
        // CreateViewportWithCamera creates the camera before calling here, so this refresh finds
        // the main viewport's camera.
        itsSceneGraphCameraManager.RefreshCanvasOutput();

        theViewport.EventDestroyViewport += HandleEventViewportDestroy;

        OnViewportCreated?.Invoke(theViewport);
    }

    /// <summary>
    /// Builds a viewport command with new IDs, identity transform, and scale, alpha and speed of 1.
    /// The canvas comes from settings or, in auto mode, from the display (1920 x 1200 gives 1920
    /// and 1.6). A host adds it with different flags than a client or standalone instance.
    /// </summary>
    void CreateDrawViewportCommand()
    {
        Guid theNodeID = Guid.NewGuid();
        Guid theRecordingID = Guid.NewGuid();
        Guid theAnimationsID = Guid.NewGuid();

        int canvasWidth = TTGlobals.GetSettingCanvasResolution();
        float canvasAspect = TTGlobals.GetSettingCanvasAspect();

        if (TTGlobals.GetSetting(TTSetting.CanvasResolutionAuto, 0))
        {
            Vector2 autoModeResolution = Locator.Resolve<IDisplayManager>().GetCanvasResolutionForAutoMode();
            canvasWidth = Mathf.RoundToInt(autoModeResolution.x);
            canvasAspect = canvasWidth / autoModeResolution.y;
        }

        TTDrawCommandNodeCreateViewport theDrawNode = new TTDrawCommandNodeCreateViewport();
        theDrawNode.Init(theNodeID, theRecordingID, theAnimationsID, Vector3.zero, 1f, Quaternion.identity, 0, 1f, 1f, canvasWidth, canvasAspect, 0, 0, itsDisplayIDNone);

        if (itsNetwork.GetNetworkType() == TTNetwork.eNetworkType.eHost)
        {
            itsDataStore.AddDrawCommand(theDrawNode, false, true);
        }
        else if (itsNetwork.GetNetworkType() == TTNetwork.eNetworkType.eNone || itsNetwork.GetNetworkType() == TTNetwork.eNetworkType.eClient)
        {
            itsDataStore.AddDrawCommand(theDrawNode);
        }
    }

    void HandleEventNodeCreated(Guid theNodeID)
    {

    }

    void HandleEventViewportDestroy(TTSceneGraphViewport viewport)
    {
        viewport.EventDestroyViewport -= HandleEventViewportDestroy;
        OnViewportDestroy?.Invoke(viewport);
    }

    void HandleEventViewportDestroyed(Guid theNodeID)
    {
        HandleEventViewportDestroyed();
    }

    /// <summary>
    /// With no viewports left, a client starts or restarts the wait for the host, while any other
    /// network type immediately queues a default viewport; with viewports remaining, any wait is
    /// cancelled.
    /// </summary>
    void HandleEventViewportDestroyed()
    {
        if (itsSceneGraph.GetSceneGraphViewports().Values.ToDynList().Count == 0)
        {
            if (itsNetwork != null && itsNetwork.GetNetworkType() == TTNetwork.eNetworkType.eClient)
            {
                // Don't create a default viewport — the network will assign one.
                // But start a timeout in case it never arrives (wrong room, server without viewport, etc.)
                Debug.Log($"Skipping default viewport creation — expecting host viewport (idle timeout {kViewportIdleTimeout}s)");
                // Stopping the old coroutine first keeps a single wait running.
                if (itsViewportTimeoutCoroutine != null) StopCoroutine(itsViewportTimeoutCoroutine);
                itsViewportTimeoutCoroutine = StartCoroutine(ViewportTimeoutFallback());
            }
            else
            {
                Debug.Log("destroyed all viewports - create default one");
                CreateDrawViewportCommand();
            }
        }
        else
        {
            CancelViewportTimeout();
        }
    }

    /// <summary>
    /// Polls once per second. Example: last sync at 8 s with no sync pending stops at 18 s. Sync
    /// events every 5 s never let the idle time expire, so the 45 s cap stops the wait. Afterward,
    /// a fallback is created only if there are still no viewports.
    /// </summary>
    IEnumerator ViewportTimeoutFallback()
    {
        float startTime = Time.unscaledTime;
        while (true)
        {
            yield return new WaitForSeconds(1f);

            // Host viewport arrived — nothing to do.
            if (itsSceneGraph.GetSceneGraphViewports().Count > 0)
            {
                // Cleared before exiting so CancelViewportTimeout does not stop a coroutine that
                // has already ended.
                itsViewportTimeoutCoroutine = null;
                yield break;
            }

            float now = Time.unscaledTime;
            // Sync activity pushes the idle deadline forward, while the 45 second cap bounds the
            // total time spent waiting.
            bool idleExpired = now - itsLastSyncActivityTime >= kViewportIdleTimeout;
            bool stillSyncing = itsDataStore != null && itsDataStore.GetIsAwaitingSceneSync();
            bool underHardCap = now - startTime < kViewportHardCap;

            // Stop once idle has expired with no sync running, or once the hard cap is reached.
            if ((idleExpired && !stillSyncing) || !underHardCap)
                break;
        }
        itsViewportTimeoutCoroutine = null;

        if (itsSceneGraph.GetSceneGraphViewports().Count == 0)
        {
            Debug.LogWarning($"[ViewportManager] Host viewport not received (idle {kViewportIdleTimeout}s) — creating fallback viewport");
            // The finally block resets the flag even if creation throws, so later viewports are
            // not mistaken for a fallback.
            itsCreatingFallbackViewport = true;
            try
            {
                CreateDrawViewportCommand();
            }
            finally
            {
                itsCreatingFallbackViewport = false;
            }
        }
    }

    /// <summary>
    /// Waits a frame, then queues a delete command for the single fallback ID, unless that viewport
    /// is already gone.
    /// </summary>
    IEnumerator DeleteFallbackViewportDeferred(Guid theFallbackViewportID)
    {
        // Wait one frame so any in-flight host-snapshot batch finishes traversing the scene graph.
        yield return null;
        // Skip if the viewport has already disappeared (e.g. host-sync rehydration removed and replaced it).
        if (itsSceneGraph.GetSceneGraphViewport(theFallbackViewportID) == null)
        {
            yield break;
        }
        TTDrawCommandNodeDelete theDrawNode = new TTDrawCommandNodeDelete();
        theDrawNode.Init(new List<Guid> { theFallbackViewportID }, false);
        itsDataStore.AddDrawCommand(theDrawNode, false, false);
        Debug.Log($"[ViewportManager] Removed stale fallback viewport {theFallbackViewportID} after host viewport arrived");
    }

    void CancelViewportTimeout()
    {
        if (itsViewportTimeoutCoroutine != null)
        {
            StopCoroutine(itsViewportTimeoutCoroutine);
            itsViewportTimeoutCoroutine = null;
        }
    }

    public void MakeSureViewportExists()
    {
    }

    void HandleFinishReadingAllData()
    {
        CreateDrawViewportCommand();
    }

    /// <summary>
    /// Creates the camera under a new ID first, then the viewport that references it, then parents
    /// the camera under the viewport's animations node with an identity local transform before
    /// computing bounds.
    /// </summary>
    public void CreateViewportWithCamera(Guid theNodeID, Guid theRecordingNodeID, Guid theAnimationsNodeID, Vector3 thePosition, float theScale, Quaternion theRotation, float theDepth, float theAlpha, float theAnimationSpeed, int theCanvasWidth, float theCanvasAspect)
    {
        Guid theCameraID = Guid.NewGuid();
        itsSceneGraphCameraManager.CreateCamera(theCameraID, theCanvasWidth, theCanvasAspect, 0);

        TTSceneGraphCamera theCamera = itsSceneGraph.GetSceneGraphCamera(theCameraID);

        CreateViewport(theNodeID, theRecordingNodeID, theAnimationsNodeID, thePosition, theScale, theRotation, theDepth, theAlpha, theAnimationSpeed,  theCamera.GetID());

        TTSceneGraphViewport theViewport = itsSceneGraph.GetSceneGraphViewport(theNodeID);

        theCamera.SetParent(theViewport.GetNodeAnimations());
        theCamera.SetTransformToIdentity();

        theViewport.CalculateBounds();
    }

    /// <summary>
    /// Clears the main flag on every viewport, then sets it on one; the ID has to belong to a
    /// viewport already in the scene graph.
    /// </summary>
    public void SetMainViewport(Guid theViewportID)
    {
        List<TTSceneGraphViewport> theViewports = itsSceneGraph.GetSceneGraphViewports().Values.ToDynList();
        foreach (TTSceneGraphViewport theViewport in theViewports)
        {
            theViewport.SetIsMainViewport(false);
        }
        TTSceneGraphViewport theMainViewport = itsSceneGraph.GetSceneGraphViewport(theViewportID);
        theMainViewport.SetIsMainViewport(true);
    }


    #endregion

    /// <summary>
    /// Returns the first flagged viewport; if none is flagged, it promotes the first in the
    /// dictionary's value order, so this getter can change state.
    /// </summary>
    public TTSceneGraphViewport GetMainViewport()
    {
        if (!itsSceneGraph)
        {
            // Audio manager and CamerManager may have a problem with this
            // because scene graph is destroyed when we start a new scene
            // but this manager hangs around. 
            return null;
        }

        List<TTSceneGraphViewport> theViewports = itsSceneGraph.GetSceneGraphViewports().Values.ToDynList();
        foreach (TTSceneGraphViewport theViewport in theViewports)
        {
            if (theViewport.GetIsMainViewport())
            {
                return theViewport;
            }
        }

        if (theViewports.Count == 0)
        {
            return null;
        }
        else
        {
            //ensure main viewport
            theViewports[0].SetIsMainViewport(true);
        }

        return theViewports[0];
    }

    /// <summary>
    /// Unlike GetMainViewport, this never promotes a viewport.
    /// </summary>
    public bool HasMainViewport()
    {
        if (!itsSceneGraph)
        {
            return false;
        }

        foreach (var viewport in itsSceneGraph.GetSceneGraphViewports().Values)
        {
            if (viewport.GetIsMainViewport())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Ticks every viewport in the scene graph.
    /// </summary>
    public void UpdateMethod()
    {
        foreach (var theViewport in itsSceneGraph.GetSceneGraphViewports())
        {
            theViewport.Value.UpdateMethod();
        }

    }

    void OnDestroy()
    {
        itsSceneGraph.EventNodeCreated -= HandleEventNodeCreated;
        itsSceneGraph.EventNodeDestroyedViewport -= HandleEventViewportDestroyed;
        if (itsDataStore != null)
        {
            itsDataStore.EventSceneSyncActivity -= HandleSceneSyncActivity;
        }
    }
}
