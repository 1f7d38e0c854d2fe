/*
 * Turns touch and mouse pointers on the workspace into line draw commands, one line per pointer,
 * sent to the data store as a start command, then point commands, then a finish command. Pointer
 * down pins the current layer to the pointer, starts a line and seeds its filter and thickness
 * ramp. Drag and pointer up convert the screen position to world space, unwrap it across the
 * universe border and map it into the pinned layer's frame. The point is then throttled by a
 * minimum distance and smoothed before it is added. Per-pointer dictionaries keyed by pointer ID
 * carry this state between calls and are cleared on pointer up or when a stroke dies, while
 * UpdateMethod runs each tick to show a deferred pencil-mode hint, adopt touches the event system
 * missed and keep the inherited per-pointer deltas current.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Per-pointer drawing state lives in this class's dictionaries, while the pointer ID set,
/// positions and deltas come from the base gesture handler.
/// </summary>
public class TTGuiWorkspaceDraw : TTGuiGestureHandler, ITickable
{
    /// <summary>
    /// Scales the minimum distance between stored points; see the throttle in AddPoint for a worked
    /// value.
    /// </summary>
    public float itsMinDistMulti = 0.4f;
    /// <summary>
    /// Entries are reset on pointer up but not removed, so a pointer ID reuses its filter on later
    /// strokes and the alpha from the line filter setting is read only when the entry is first
    /// created.
    /// </summary>
    public Dictionary<int, DoubleExponentialFilterVector2> itsPointerToFilterMapping = new(); //pointer id to filter

    /// <summary>
    /// Raised with the size of the pointer ID set after the base handler has processed a down or
    /// up, and when UpdateMethod adopts a missed touch.
    /// </summary>
    public Action<int> EventTouchCountChanged;

    private TTData itsData;
    private TTCameraGraphics itsCameraGraphics;
    private TTDataStore itsDataStore;
    private TTSceneGraph itsSceneGraph;
    private TTInputPressure itsInputPressure;
    public TTNetworkClient itsNetworkClient;
    private TTGuiLayerArea itsLayerArea;
    private TTUniverse itsUniverse;

    private TTSceneGraphLayerManager itsLayerManager;

    /// <summary>
    /// A key here means a line is in progress for that pointer; most steps check it before acting.
    /// </summary>
    private Dictionary<int, Guid> itsPointerToLineMapping = new(); //pointer id to line id
    private Dictionary<int, Vector3> itsPointerToLastPositionMapping = new(); //pointer id to last position
    // Un-wrapped world-space position, kept continuous across universe border crossings.
    private Dictionary<int, Vector3> itsPointerToLastWorldMapping = new(); //pointer id to last raw world position
    /// <summary>
    /// Ramp value in 0..1 that grows by 0.1 per added point; AddPoint multiplies the thickness by
    /// its square root.
    /// </summary>
    private Dictionary<int, float> itsPointerToThicknessMapping = new(); //pointer id to thickness
    /// <summary>
    /// Layer chosen when the stroke began, so a later change of the current layer does not move an
    /// ongoing stroke to another layer.
    /// </summary>
    private Dictionary<int, Guid> itsPointerToLayerMapping = new(); //pointer id to layer id

    /// <summary>
    /// Far in the past so the cooldown never blocks the first hint.
    /// </summary>
    private float itsLastPencilModeHintTime = -999f;
    /// <summary>
    /// Time the pending hint was scheduled, or -1 when none is pending.
    /// </summary>
    private float itsPencilModeHintScheduledTime = -1f;
    private const float kPencilModeHintCooldownSeconds = 4f;
    private const float kPencilModeHintDeferSeconds = 0.5f;
    /// <summary>
    /// Fingers still on screen when aiming or zoom ended; in the shown code they only suppress the
    /// pencil-mode hint.
    /// </summary>
    private readonly HashSet<int> itsModalGestureFingerIDs = new();

    /// <summary>
    /// Aiming start and color picking start end all strokes, while aiming end restarts them for
    /// held pointers and records the fingers still down.
    /// </summary>
    void Start()
    {
        itsData = KGFAccessor.GetObject<TTData>();
        itsData.EventAimingStart += AllPointersUp;
        itsData.EventAimingEnd += AllPointersDown;
        itsData.EventAimingEnd += SnapshotModalGestureFingers;
        itsData.EventZoomEnd += HandleEventZoomEnd;
        itsData.EventEraserStart += HandleEventEraserStart;
        itsData.EventEraserEnd += HandleEventEraserEnd;
        itsData.EventColorPickingStart += AllPointersUp;
        itsData.EventNodeScaleUp += HandleEventNodeScaleUp;
        itsData.EventNodeScaleDown += HandleEventNodeScaleDown;

        itsCameraManager = Locator.Resolve<ICameraManager>();
        itsCameraGraphics = itsCameraManager.GetCameraGraphics();
        itsDataStore = KGFAccessor.GetObject<TTDataStore>();
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsSceneGraph.EventSelectionChanged += HandleEventSelectionChanged;
        itsInputPressure = KGFAccessor.GetObject<TTInputPressure>();
        itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
        itsLayerManager = KGFAccessor.GetObject<TTSceneGraphLayerManager>();
        itsLayerArea = KGFAccessor.GetObject<TTGuiLayerArea>();
        itsUniverse = KGFAccessor.GetObject<TTUniverse>();
        itsSceneGraph.EventNodeDestroyedLayer += HandleEventNodeDestroyedLayer;
    }

    /// <summary>
    /// The brush type is fixed when a line is initialised, so strokes in progress are finished and
    /// restarted to continue with the eraser brush.
    /// </summary>
    private void HandleEventEraserStart()
    {
        if (itsPointerIDs.Count != 0)
        {
            AllPointersUp();
            AllPointersDown();
        }
    }

    /// <summary>
    /// Same restart as on eraser start, so ongoing strokes switch back to the line brush.
    /// </summary>
    private void HandleEventEraserEnd()
    {
        if (itsPointerIDs.Count != 0)
        {
            AllPointersUp();
            AllPointersDown();
        }
    }

    /// <summary>
    /// Passes null event data so no final point is added; only pointers with a line get a finish
    /// command, while filters and last positions are cleared for every pointer.
    /// </summary>
    public void AllPointersUp()
    {
        foreach (var pointerID in itsPointerIDs)
        {
            DoOnPointerUp(null, pointerID);
        }
    }
    /// <summary>
    /// Starts a fresh line for every pointer still held; DoOnPointerDown does nothing while the
    /// drawing prerequisites fail.
    /// </summary>
    public void AllPointersDown()
    {
        foreach (var pointerID in itsPointerIDs)
        {
            DoOnPointerDown(pointerID);
        }
    }

    /// <summary>
    /// Makes the first selected root node the current layer; with an empty selection the current
    /// layer stays as it was.
    /// </summary>
    private void HandleEventSelectionChanged(int theCountOfSelectedLayers)
    {
        var layer = itsSceneGraph.GetSceneGraphRootNodesSelected();
        if (layer.Count != 0)
        {
            SetCurrentLayerID(layer[0].GetID());
        }
    }

    /// <summary>
    /// Multiplies each selected root node's scale by 1.2.
    /// </summary>
    private void HandleEventNodeScaleUp()
    {
        foreach (var node in itsSceneGraph.GetSceneGraphRootNodesSelected())
        {
            var currentScale = node.GetScaleGlobal();
            node.SetScaleLocal(currentScale * 1.2f);
        }
    }

    /// <summary>
    /// 0.8333333 is about 1/1.2, so one scale down roughly undoes one scale up, e.g. 1.0 to 1.2 and
    /// back to 1.0.
    /// </summary>
    private void HandleEventNodeScaleDown()
    {
        foreach (var node in itsSceneGraph.GetSceneGraphRootNodesSelected())
        {
            var currentScale = node.GetScaleGlobal();
            node.SetScaleLocal(currentScale * 0.8333333f);
        }
    }

    public void SetCurrentLayerID(Guid theLayerID)
    {
        itsData.SetCurrentLayerID(theLayerID);
    }

    /// <summary>
    /// Drawing is allowed only in paint mode while zoom, aiming and color picking are all inactive.
    /// </summary>
    private bool CheckPrerequisites()
    {
        bool result = !itsData.GetZoomActive() && itsData.GetGuiMode() == TTData.eGuiMode.ePaint && !itsData.GetAimingActive() && !itsData.GetColorPickingActive();
        return result;
    }

    /// <summary>
    /// Schedules rather than shows the hint; TickPendingPencilModeHint shows it later. Example: a
    /// finger at t=10 schedules at 10 and the hint shows at 10.5 if no stylus appears; a finger at
    /// 13 is skipped by the 4 second cooldown, one at 14.6 schedules again.
    /// </summary>
    private void ShowPencilModeFingerHint(int thePointerID) {
        if (itsModalGestureFingerIDs.Contains(thePointerID)) return;
        if (itsData.GetGuiMode() != TTData.eGuiMode.ePaint) return;
        if (itsData.GetZoomActive() || itsData.GetAimingActive() || itsData.GetColorPickingActive()) return;
        // A stylus is already on screen, so no hint is needed.
        if (HasActiveStylusTouch()) return;
        if (Time.unscaledTime - itsLastPencilModeHintTime < kPencilModeHintCooldownSeconds) return;
        // A pending hint is not rescheduled, so the defer delay counts from the first finger.
        if (itsPencilModeHintScheduledTime >= 0f) return;
        itsPencilModeHintScheduledTime = Time.unscaledTime;
    }

    // True while any touch is a stylus.
    private bool HasActiveStylusTouch()
    {
        for (int i = 0; i < Input.touchCount; i++)
        {
            if (Input.GetTouch(i).type == TouchType.Stylus) return true;
        }
        return false;
    }

    // Records finger IDs of remaining touches so they stay ignored for the rest of this
    // interaction. Cleared in UpdateMethod once the stored fingers actually lift.
    private void SnapshotModalGestureFingers()
    {
        for (int i = 0; i < Input.touchCount; i++)
        {
            itsModalGestureFingerIDs.Add(Input.GetTouch(i).fingerId);
        }
    }

    private void HandleEventZoomEnd(PointerEventData theData)
    {
        SnapshotModalGestureFingers();
    }

    /// <summary>
    /// Checks the live touch list; used to drop modal-gesture fingers once they lift.
    /// </summary>
    private bool IsFingerPresent(int theFingerID)
    {
        for (int i = 0; i < Input.touchCount; i++)
        {
            if (Input.GetTouch(i).fingerId == theFingerID) return true;
        }
        return false;
    }

    private void TickPendingPencilModeHint()
    {
        if (itsPencilModeHintScheduledTime < 0f) return;
        // A stylus arriving within the defer window cancels the pending hint without starting the
        // cooldown.
        if (HasActiveStylusTouch())
        {
            itsPencilModeHintScheduledTime = -1f;
            return;
        }
        // Showing the hint starts the cooldown and clears the pending state.
        if (Time.unscaledTime - itsPencilModeHintScheduledTime >= kPencilModeHintDeferSeconds)
        {
            itsLastPencilModeHintTime = Time.unscaledTime;
            itsPencilModeHintScheduledTime = -1f;
            TTGuiMessageSystem.AddMessageStatic("MSG_PencilModeFingerHint", false);
        }
    }

    // Tries the current touch snapshot first, then falls back to the cached touch type
    // for fingers that are no longer in Input.touches.
    private TouchType ResolveTouchType(int thePointerID) {
        for (int i = 0; i < Input.touchCount; i++) {
            Touch touch = Input.GetTouch(i);
            if (touch.fingerId == thePointerID) return touch.type;
        }
        return itsInputPressure.GetTouchTypeForFinger(thePointerID);
    }

    /// <summary>
    /// Unity's event system gives mouse pointers negative IDs, so the pencil-mode filter applies
    /// only to touches.
    /// </summary>
    public override void OnPointerDown(PointerEventData theData)
    {
        // Pencil Mode: drop non-stylus touches on the workspace and schedule a hint instead.
        if (TTGlobals.GetSetting(TTSetting.PencilMode) && theData.pointerId >= 0
            && ResolveTouchType(theData.pointerId) != TouchType.Stylus) {
            ShowPencilModeFingerHint(theData.pointerId);
            return;
        }
        // The base call runs first so the pointer set and its screen position exist before the
        // count event and DoOnPointerDown read them.
        base.OnPointerDown(theData);
        // While another control holds the lock, the pointer is tracked by the base but no stroke
        // starts.
        if (GetLockControl() != null) return;
        EventTouchCountChanged?.Invoke(itsPointerIDs.Count);
        DoOnPointerDown(theData.pointerId);
    }

    /// <summary>
    /// Chooses the first root layer without content, selects it and makes it current; if every
    /// layer has content nothing changes.
    /// </summary>
    private void SelectEmptyLayersIfAvailable()
    {
        var layers = itsSceneGraph.GetSceneGraphRootLayers();
        TTSceneGraphLayer emptyLayer = null;
        foreach (var layer in layers)
        {
            if (!layer.GetHasContent())
            {
                emptyLayer = layer;
                break;
            }
        }
        if (emptyLayer != null)
        {
            itsSceneGraph.SetNodeSelected(emptyLayer, true);
            itsSceneGraph.SelectionChanged();
            itsData.SetCurrentLayerID(emptyLayer.GetID());
        }
    }

    /// <summary>
    /// Precondition: itsPointerPositions holds the pointer, set by the base down handler or by
    /// UpdateMethod. A pointer that already has a line keeps it, but its thickness ramp is
    /// restarted.
    /// </summary>
    private void DoOnPointerDown(int thePointerID)
    {
        if (CheckPrerequisites())
        {
            Vector2 screenPos = itsPointerPositions[thePointerID];
            Vector3 worldPos = itsCameraGraphics.ScreenPointToWorld(screenPos);
            if (itsSceneGraph.GetSceneGraphLayersSelected().Count == 0)
            {
                SelectEmptyLayersIfAvailable();
            }
            // A new layer is made only when no layer is being edited and none has been created
            // yet.
            if (!itsLayerManager.GetIsEditingLayer() && !itsLayerManager.GetLayerCreated())
            {
                itsLayerArea.CreateNewLayer();
            }

            if (!itsPointerToLineMapping.ContainsKey(thePointerID)) //no line currently being drawn at this pointer ID
            {
                Guid theLineID = Guid.NewGuid();
                Color theBrushColor = itsData.GetBrushColorHSLA(true);
                float theThickness = this.GetThickness(thePointerID, true);
                TTData.eBrush theBrush = TTData.eBrush.eLine;
                if (itsData.GetEraserActive())
                {
                    theBrush = TTData.eBrush.eEraser;
                }

                // Pinned before the lookup; if the layer is missing the pin is removed and no line
                // starts, so later drags for this pointer add nothing.
                itsPointerToLayerMapping[thePointerID] = itsData.GetCurrentLayerID();
                var theLayer = itsSceneGraph.GetSceneGraphLayer(itsData.GetCurrentLayerID());
                if (theLayer == null)
                {
                    itsPointerToLayerMapping.Remove(thePointerID);
                    return;
                }
                // An empty layer is moved so its origin sits at the first touch in world space and
                // the move is sent over the network, so the first stroke's points are stored
                // relative to that spot.
                if (!theLayer.GetHasContent())
                {
                    theLayer.SetPositionLocal(new Vector2(worldPos.x, worldPos.y), true);
                    itsNetworkClient.SendNodeSyncTransform(theLayer, false);
                }

                TTDrawCommandLineInit drawCommandInit = new TTDrawCommandLineInit();
                drawCommandInit.Init(theLineID, itsData.GetCurrentLayerID(), theBrush, theBrushColor, theThickness, false);
                itsDataStore.AddDrawCommand(drawCommandInit, false, true, false);

                itsPointerToLineMapping.Add(thePointerID, theLineID);
            }
            if (!itsPointerToFilterMapping.ContainsKey(thePointerID))
            {
                // The filter is created once per pointer ID, with its alpha taken from the line
                // filter setting.
                itsPointerToFilterMapping.Add(thePointerID, new(1f));
                itsPointerToFilterMapping[thePointerID].alpha = TTGlobals.GetSettingLineFilter();
            }

            // Restarting thin makes the first point about sqrt(0.001) = 0.03 of full thickness.
            itsPointerToThicknessMapping[thePointerID] = 0.001f; //start very thin
            // Forces TryCoordinateTransformToLayer to reread the layer transform for the new
            // stroke, since the layer may have moved or scaled since the last one.
            itsCachedLayerTransformValid = false;
        }
    }

    /// <summary>
    /// Asks itsData for a new layer only when no root scene graph nodes are selected.
    /// </summary>
    private void CreateNewLayerIfNeccessary(Vector3 thePositionWorld)
    {
        if (itsSceneGraph.GetSceneGraphRootNodesSelected().Count != 0) //only if there are sceneGraphNodes
        {
            var currentLayerID = itsData.GetCurrentLayerID();
            var sceneGraphNode = itsSceneGraph.GetSceneGraphLayer(currentLayerID);
        }

        if (itsSceneGraph.GetSceneGraphRootNodesSelected().Count == 0)
        {
            itsData.CreateNewLayer();
        }
    }

    /// <summary>
    /// The base runs first so the count event reports the pointer set after this pointer is
    /// handled.
    /// </summary>
    public override void OnPointerUp(PointerEventData theData) {
        base.OnPointerUp(theData);

        if (GetLockControl() != null) return;
        EventTouchCountChanged?.Invoke(itsPointerIDs.Count);
        DoOnPointerUp(theData, theData.pointerId);
    }

    /// <summary>
    /// Filters are reset for reuse while last positions are removed, so the next stroke on this
    /// pointer starts with a first point again.
    /// </summary>
    private void DoOnPointerUp(PointerEventData theData, int thePointerID)
    {
        if (itsPointerToLineMapping.ContainsKey(thePointerID))
        {
            //end past points such that the new line coming does not inherit
            if (theData != null)
            {
                // Adds a point only if the stroke has none yet, so a tap leaves a single
                // full-thickness dot; otherwise AddPoint returns without adding.
                AddPoint(theData, true);
            }

            Guid theLineID = itsPointerToLineMapping[thePointerID];

            // The finish command closes the line; removing the line and layer entries afterwards
            // makes the next down on this pointer start a new line.
            TTDrawCommandLineFinish drawCommand = new TTDrawCommandLineFinish();
            drawCommand.Init(theLineID);
            itsDataStore.AddDrawCommand(drawCommand, false, true, false);

            itsPointerToLineMapping.Remove(thePointerID);
            itsPointerToLayerMapping.Remove(thePointerID);
        }

        if (itsPointerToFilterMapping.ContainsKey(thePointerID))
        {
            itsPointerToFilterMapping[thePointerID].reset();
        }
        if (itsPointerToLastPositionMapping.ContainsKey(thePointerID))
        {
            itsPointerToLastPositionMapping.Remove(thePointerID);
        }
        if (itsPointerToLastWorldMapping.ContainsKey(thePointerID))
        {
            itsPointerToLastWorldMapping.Remove(thePointerID);
        }
    }

    public override void OnDrag(PointerEventData theData) {
        base.OnDrag(theData);

        if (GetLockControl() != null) return;
        AddPoint(theData, false);
    }

    /// <summary>
    /// Maps the pointer through world, unwrapped world and layer space, drops points closer than
    /// the minimum step to the last stored one, ramps the thickness and smooths the position before
    /// sending an add-point command. With thePointerUp set it adds a point only when the stroke has
    /// none yet.
    /// </summary>
    private void AddPoint(PointerEventData theData, bool thePointerUp)
    {
        int thePointerID = theData.pointerId;
        if (CheckPrerequisites())
        {
            if (itsPointerToLineMapping.ContainsKey(theData.pointerId))
            {
                Guid lineID = itsPointerToLineMapping[thePointerID];

                Vector2 theScreenPosition = theData.position;
                Vector3 screenPos = new Vector3(theScreenPosition.x, theScreenPosition.y, 10f);
                Vector3 actualWorldPos = itsCameraGraphics.ScreenPointToWorld(screenPos);

                Guid pinnedLayerID;
                // A missing pin leaves Guid.Empty, which the later lookups treat as the current
                // layer.
                itsPointerToLayerMapping.TryGetValue(thePointerID, out pinnedLayerID);

                // Track a continuous unwrapped world position so layer math never sees a wrap step.
                Vector3 worldPos = actualWorldPos;
                // Once tracking has begun, each point is wrapped toward the previous one so
                // consecutive points never jump by a world width.
                if (itsPointerToLastWorldMapping.TryGetValue(thePointerID, out var prevWorld))
                {
                    worldPos = WrapWorldToward(actualWorldPos, prevWorld);
                    itsPointerToLastWorldMapping[thePointerID] = worldPos;
                }
                else if (!itsPointerToLastPositionMapping.ContainsKey(thePointerID))
                {
                    // First point: if the pinned layer crosses the universe border, wrap toward the layer center.
                    var pinnedLayer = itsSceneGraph.GetSceneGraphLayer(pinnedLayerID != Guid.Empty ? pinnedLayerID : itsData.GetCurrentLayerID());
                    var layerBounds = pinnedLayer?.GetBounds();
                    // Only when the layer's bounds cross the border is the first point wrapped and
                    // tracking started; otherwise points stay as converted for the whole stroke.
                    if (layerBounds.HasValue && LayerCrossesUniverseBorder(layerBounds.Value))
                    {
                        worldPos = WrapWorldToward(actualWorldPos, layerBounds.Value.center);
                        itsPointerToLastWorldMapping[thePointerID] = worldPos;
                    }
                }

                // If the layer is gone the stroke's local state is dropped, so later drags for
                // this pointer add nothing.
                if (!TryCoordinateTransformToLayer(worldPos, pinnedLayerID, out var localToLayerPos))
                {
                    CleanupDeadStroke(thePointerID);
                    return;
                }
                bool isFirstPoint = false;
                if (!itsPointerToLastPositionMapping.ContainsKey(thePointerID))
                {
                    // The first point skips the distance check, so it is always added.
                    itsPointerToLastPositionMapping[thePointerID] = localToLayerPos;
                    isFirstPoint = true;
                }
                else
                {
                    // On pointer up a stroke that already has points gets no extra point.
                    if (thePointerUp) //dont check distance when pointerUp
                    {
                        return;
                    }
                    Vector3 lastPos = itsPointerToLastPositionMapping[thePointerID];
                    float dist = Vector3.Distance(localToLayerPos, lastPos);

                    //1f = max zoom out ; 100f = max zoom in
                    float distMin = itsData.GetBrushSize() * (itsCameraManager.GetOrthographicSize() / 2f) * itsMinDistMulti;
                    if (dist < distMin) //move only if min dist is reached
                    {
                        return;
                    }
                    // The stored point moves only when a point is accepted, so slow movement
                    // accumulates until it passes the minimum.
                    itsPointerToLastPositionMapping[thePointerID] = localToLayerPos;
                }

                Color theBrushColor = itsData.GetBrushColorHSLA(true);
                float thickness = this.GetThickness(thePointerID, true);

                //used to not make the stroke so thick right at the beginning
                itsPointerToThicknessMapping[thePointerID] = Mathf.Clamp(itsPointerToThicknessMapping[thePointerID], 0f, 1f);
                var currentRampTimeFactor = Mathf.Sqrt(itsPointerToThicknessMapping[thePointerID]);

                // A stroke that is only a tap gets full thickness instead of the thin start.
                if (thePointerUp && isFirstPoint)
                {
                    currentRampTimeFactor = 1f;
                }

                thickness *= currentRampTimeFactor;
                itsPointerToThicknessMapping[thePointerID] += 0.1f;

                itsPointerToFilterMapping[thePointerID].observe(localToLayerPos);
                // The filter works in 2D, so z is copied back from the unsmoothed layer position.
                Vector3 localToLayerPosSmoothed = (Vector3)itsPointerToFilterMapping[thePointerID].predict(0.5f);
                localToLayerPosSmoothed.z = localToLayerPos.z;

                TTDrawCommandLineAddPoint drawCommand = new TTDrawCommandLineAddPoint();
                drawCommand.Init(lineID, localToLayerPosSmoothed, thickness, theBrushColor, Time.time, !TTProductIdentity.HasProEntitlement);
                itsDataStore.AddDrawCommand(drawCommand, false, true, false);
            }
        }
    }

    /// <summary>
    /// Layer transform cache shared by TryCoordinateTransformToLayer and GetThickness; invalidated
    /// on pointer down, on dead-stroke cleanup and when the cached layer is destroyed.
    /// </summary>
    private bool itsCachedLayerTransformValid;
    private Matrix4x4 itsCachedLayerInverseMatrix;
    private float itsCachedLayerScale;
    private Guid itsCachedLayerID;

    // Layer-frame transform. `out theResult` is zero if this returns false;
    // the inverse layer matrix is cached to avoid repeated lookups during a stroke.
    public bool TryCoordinateTransformToLayer(Vector3 theV, Guid thePinnedLayerID, out Vector3 theResult)
    {
        // Guid.Empty falls back to the current layer.
        var layerID = thePinnedLayerID != Guid.Empty ? thePinnedLayerID : itsData.GetCurrentLayerID();

        // Rebuilt only when invalid or when another layer is asked for, so within a stroke the
        // layer transform is read once.
        if (!itsCachedLayerTransformValid || itsCachedLayerID != layerID)
        {
            var node = itsSceneGraph.GetSceneGraphNode(layerID);
            if (node == null)
            {
                theResult = Vector3.zero;
                return false;
            }
            var animations = node.GetNodeAnimations();
            if (animations == null)
            {
                theResult = Vector3.zero;
                return false;
            }

            var globalScale = animations.GetScaleGlobal();

            // Scale applies to x and y only; the inverse maps world points into the layer's local
            // frame. Example: a layer at (5,0), scale 2, no rotation maps world (9,4) to ((9-5)/2,
            // 4/2) = (2,2).
            var matrix = Matrix4x4.TRS(animations.GetPositionGlobal(), animations.GetRotationGlobal(), new Vector3(globalScale, globalScale, 1f));
            itsCachedLayerInverseMatrix = matrix.inverse;
            itsCachedLayerScale = globalScale;
            itsCachedLayerID = layerID;
            itsCachedLayerTransformValid = true;
        }

        theResult = itsCachedLayerInverseMatrix.MultiplyPoint(theV);
        return true;
    }

    // Convenience wrapper that ignores whether the transform succeeded.
    public Vector3 CoordinateTransformToLayer(Vector3 theV, Guid thePinnedLayerID = default)
    {
        TryCoordinateTransformToLayer(theV, thePinnedLayerID, out var localToLayerPos);
        return localToLayerPos;
    }

    /// <summary>
    /// Drops every per-pointer entry except the filter, which is reset and kept.
    /// </summary>
    private void CleanupDeadStroke(int thePointerID)
    {
        itsPointerToLineMapping.Remove(thePointerID);
        itsPointerToLayerMapping.Remove(thePointerID);
        if (itsPointerToFilterMapping.ContainsKey(thePointerID))
        {
            itsPointerToFilterMapping[thePointerID].reset();
        }
        itsPointerToLastPositionMapping.Remove(thePointerID);
        itsPointerToLastWorldMapping.Remove(thePointerID);
        itsPointerToThicknessMapping.Remove(thePointerID);
        itsCachedLayerTransformValid = false;
    }

    /// <summary>
    /// Pointer IDs are collected first because CleanupDeadStroke removes from the dictionary being
    /// enumerated.
    /// </summary>
    private void HandleEventNodeDestroyedLayer(Guid theDestroyedLayerID)
    {
        List<int> stale = null;
        foreach (var kv in itsPointerToLayerMapping)
        {
            if (kv.Value == theDestroyedLayerID)
            {
                stale ??= new List<int>();
                stale.Add(kv.Key);
            }
        }
        if (stale != null)
        {
            foreach (var pointerID in stale) CleanupDeadStroke(pointerID);
        }

        // Also invalidates the cache when no stroke used the destroyed layer.
        if (itsCachedLayerID == theDestroyedLayerID) itsCachedLayerTransformValid = false;
    }

    /// <summary>
    /// Only x and y take part in the wrap; z is kept from the input point.
    /// </summary>
    private Vector3 WrapWorldToward(Vector3 thePoint, Vector3 theReference)
    {
        var wrapped = TTToroidal.WrapToward((Vector2)thePoint, (Vector2)theReference, itsUniverse.WorldSize);
        return new Vector3(wrapped.x, wrapped.y, thePoint.z);
    }

    private bool LayerCrossesUniverseBorder(Bounds theWorldBounds)
    {
        return TTToroidal.CrossesBorder(theWorldBounds, itsUniverse.WorldSize * 0.5f);
    }

    /// <summary>
    /// Example: pressure 1, brush size 0.02, orthographic size 10 and layer scale 2 give 1 * 0.02 *
    /// 5 / 2 = 0.05. The cached scale is used while valid, otherwise the current layer's global
    /// scale, or 1 when that layer is missing.
    /// </summary>
    public float GetThickness(int thePointerID, bool theIncludeLayerScale)
    {
        float pressure = itsInputPressure.GetPreassureForFinger(thePointerID);
        float layerScale = 1f;
        if (theIncludeLayerScale && itsCachedLayerTransformValid)
        {
            layerScale = itsCachedLayerScale;
        }
        else if (theIncludeLayerScale)
        {
            layerScale = itsSceneGraph.GetSceneGraphNode(itsData.GetCurrentLayerID())?.GetScaleGlobal() ?? 1f;
        }
        float thickness = pressure * itsData.GetBrushSize() * (itsCameraManager.GetOrthographicSize() / 2f) / layerScale;
        return thickness;
    }

    /// <summary>
    /// The hint tick and the modal-finger cleanup run before the lock check, so they continue while
    /// another control holds the lock.
    /// </summary>
    public void UpdateMethod()
    {
        TickPendingPencilModeHint();

        // Drop stored modal-gesture fingers as soon as they actually lift.
        if (itsModalGestureFingerIDs.Count > 0)
        {
            // Removes fingers no longer in the touch list, so a finger ID reused later is not
            // blocked.
            itsModalGestureFingerIDs.RemoveWhere(id => !IsFingerPresent(id));
        }

        if (GetLockControl() != null) return;
        for (int i = 0; i < Input.touchCount; i++)
        {
            Touch touch = Input.GetTouch(i);
            int fingerId = touch.fingerId;

            if (touch.phase == TouchPhase.Began || touch.phase == TouchPhase.Moved || touch.phase == TouchPhase.Stationary)
            {
                // Unknown fingerId that was not reported via OnPointerDown — initialize it now
                // if the touch lies inside this workspace.
                if (!itsPointerIDs.Contains(fingerId))
                {
                    // Adopts a touch inside the workspace rectangle that the event handlers never
                    // reported, filling the per-pointer entries a down event would and starting a
                    // stroke; touches outside are skipped.
                    if (itsRectTransform != null && RectTransformUtility.RectangleContainsScreenPoint(itsRectTransform, touch.position))
                    {
                        // Pencil Mode applies to this path too.
                        if (TTGlobals.GetSetting(TTSetting.PencilMode) && touch.type != TouchType.Stylus) {
                            ShowPencilModeFingerHint(fingerId);
                            // Non-stylus touches are never added, so they reach the hint on every
                            // tick, where the pending state and cooldown limit it.
                            continue;
                        }
                        Debug.Log($"[WorkspaceDraw] UpdateMethod catching missed touch id={fingerId} phase={touch.phase}");
                        itsPointerIDs.Add(fingerId);
                        itsPointerPositions[fingerId] = touch.position;
                        itsPointerPositionsStart[fingerId] = touch.position;
                        itsPointerTotalDeltas[fingerId] = Vector2.zero;
                        itsPointerTotalAbsoluteDeltas[fingerId] = Vector2.zero;
                        itsPointerDeltas[fingerId] = Vector2.zero;
                        itsPointerDownTimes[fingerId] = Time.time;
                        EventTouchCountChanged?.Invoke(itsPointerIDs.Count);
                        DoOnPointerDown(fingerId);
                    }
                    continue;
                }

                // Falls back to the current position, giving a zero delta when none is stored.
                var oldPos = itsPointerPositions.ContainsKey(fingerId) ? itsPointerPositions[fingerId] : touch.position;
                Vector2 delta = touch.position - oldPos;
                itsPointerPositions[fingerId] = touch.position;

                // Accumulate per-frame delta, total delta and total absolute delta.
                if (itsPointerDeltas.ContainsKey(fingerId))
                {
                    itsPointerDeltas[fingerId] = delta;
                }
                if (itsPointerTotalDeltas.ContainsKey(fingerId))
                {
                    itsPointerTotalDeltas[fingerId] += delta;
                }
                if (itsPointerTotalAbsoluteDeltas.ContainsKey(fingerId))
                {
                    // Example: deltas (3,-2) then (-1,4) give a total of (2,2) and an absolute
                    // total of (4,6).
                    itsPointerTotalAbsoluteDeltas[fingerId] += new Vector2(Mathf.Abs(delta.x), Mathf.Abs(delta.y));
                }
            }
            else if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
            {
                // Prune the per-finger dictionaries for any ended finger that has no line in progress.
                if (itsPointerIDs.Contains(fingerId) && !itsPointerToLineMapping.ContainsKey(fingerId))
                {
                    // Fingers with a line in progress are kept here so their stroke is not cut off
                    // before its finish command.
                    itsPointerIDs.Remove(fingerId);
                    itsPointerPositions.Remove(fingerId);
                    itsPointerPositionsStart.Remove(fingerId);
                    itsPointerTotalDeltas.Remove(fingerId);
                    itsPointerTotalAbsoluteDeltas.Remove(fingerId);
                    itsPointerDeltas.Remove(fingerId);
                    itsPointerDownTimes.Remove(fingerId);
                }
            }
        }
    }
}
