using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The workspace surface: the raycast target that takes the fingers and passes them on to the
/// workspace tools (itsPropagateEventsToOthers). It also tells where the fingers are in the world.
/// </summary>
public class TTGuiWorkspace : TTGuiGestureHandler
{
    /// <summary>The centre of the fingers on the workspace, in world space.</summary>
    public Vector3 GetCursorPosition()
    {
        Vector2 aSum = Vector2.zero;
        foreach (int anID in itsPointerIDs)
        {
            aSum += itsPointerPositions[anID];
        }
        return TTGuiWorkspaceTransform.ScreenToWorld(itsPointerIDs.Count > 0 ? aSum / itsPointerIDs.Count : Vector2.zero);
    }

    /// <summary>The world direction from the first finger to the second; up without two fingers.</summary>
    public Vector3 GetDirectionBetweenTwoPointers()
    {
        if (itsPointerIDs.Count < 2)
            return Vector3.up;
        Vector3 aDirection = TTGuiWorkspaceTransform.ScreenToWorld(itsPointerPositions[itsPointerIDs[1]]) - TTGuiWorkspaceTransform.ScreenToWorld(itsPointerPositions[itsPointerIDs[0]]);
        aDirection.z = 0f;
        return aDirection.sqrMagnitude > 0f ? aDirection.normalized : Vector3.up;
    }
}

/// <summary>
/// Moves, rotates and scales the selected root nodes with the fingers in animation mode: one finger
/// moves them, two also turn and scale them about the fingers' centre. While an animation is
/// recorded, the recording nodes move, as the recorder samples those.
/// </summary>
public class TTGuiWorkspaceTransform : TTGuiGestureHandler
{
    // The pose of each moved node when the gesture (or its last change of fingers) began.
    struct DummyTransform
    {
        public TTSceneGraphNode itsNode;
        public Vector2 itsPosition;
        public Quaternion itsRotation;
        public float itsScale;
    }

    private readonly List<DummyTransform> itsDummies = new List<DummyTransform>();
    private Vector2 itsStartCentre;
    private float itsStartDistance;
    private float itsStartAngle;
    private TTData itsData;
    private TTSceneGraph itsSceneGraph;
    private TTNetworkClient itsNetworkClient;

    void Start()
    {
        itsData = KGFAccessor.GetObject<TTData>();
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
    }

    public static Vector3 ScreenToWorld(Vector2 theScreenPosition)
    {
        ICameraManager aCameras = Locator.Resolve<ICameraManager>();
        TTCameraGraphics aGraphics = aCameras != null ? aCameras.GetCameraGraphics() : null;
        return aGraphics != null ? aGraphics.ScreenPointToWorld(new Vector3(theScreenPosition.x, theScreenPosition.y, 10f)) : (Vector3)theScreenPosition;
    }

    bool CheckPrerequisites()
    {
        return itsData.GetGuiMode() == TTData.eGuiMode.eAnimation && !itsData.GetSelectActive() && !itsData.GetZoomActive()
            && !itsData.GetAimingActive() && !itsData.GetColorPickingActive();
    }

    public override void OnPointerDown(PointerEventData theData)
    {
        base.OnPointerDown(theData);
        RecreateDummyTransforms();
    }

    public override void OnPointerUp(PointerEventData theData)
    {
        base.OnPointerUp(theData);
        RecreateDummyTransforms();
    }

    /// <summary>Takes the nodes' current poses and the fingers' current places as the new start.</summary>
    public void RecreateDummyTransforms()
    {
        itsDummies.Clear();
        if (itsPointerIDs.Count == 0 || itsLockControl != null || !CheckPrerequisites())
            return;
        bool aRecording = IsRecording();
        foreach (TTSceneGraphNode aNode in GetNodesToMove())
        {
            TTSceneGraphNode aPose = aRecording ? aNode.GetNodeRecording() : aNode;
            itsDummies.Add(new DummyTransform { itsNode = aNode, itsPosition = aPose.GetPositionGlobal(), itsRotation = aPose.GetRotationGlobal(), itsScale = aPose.GetScaleGlobal() });
        }
        GetFingers(out itsStartCentre, out itsStartDistance, out itsStartAngle);
    }

    public override void OnDrag(PointerEventData theData)
    {
        base.OnDrag(theData);
        if (itsLockControl != null || itsDummies.Count == 0 || !itsPointerIDs.Contains(theData.pointerId) || !CheckPrerequisites())
            return;
        Vector2 aCentre;
        float aDistance, anAngle;
        GetFingers(out aCentre, out aDistance, out anAngle);
        float aScale = itsPointerIDs.Count > 1 && itsStartDistance > 0f ? aDistance / itsStartDistance : 1f;
        Quaternion aTurn = Quaternion.Euler(0f, 0f, itsPointerIDs.Count > 1 ? anAngle - itsStartAngle : 0f);
        bool aRecording = IsRecording();
        foreach (DummyTransform aDummy in itsDummies)
        {
            Vector2 anOffset = aTurn * (Vector3)((aDummy.itsPosition - itsStartCentre) * aScale);
            aDummy.itsNode.SetTransformGlobal(aCentre + anOffset, aTurn * aDummy.itsRotation, aDummy.itsScale * aScale, aRecording);
            itsNetworkClient.SendNodeSyncTransform(aDummy.itsNode, true);
        }
    }

    bool IsRecording()
    {
        return itsData.GetRecordingAnimationStatus() != TTData.eRecordingAnimationStatus.eNone;
    }

    // Roots of the selection and of the nodes made active for this gesture, less the locked and frozen ones.
    List<TTSceneGraphNode> GetNodesToMove()
    {
        List<TTSceneGraphNode> aNodes = new List<TTSceneGraphNode>();
        List<TTSceneGraphNode> aCandidates = new List<TTSceneGraphNode>(itsSceneGraph.GetSceneGraphRootNodesSelected());
        aCandidates.AddRange(itsSceneGraph.GetSceneGraphNodesActive());
        foreach (TTSceneGraphNode aCandidate in aCandidates)
        {
            TTSceneGraphNode aRoot = itsSceneGraph.GetRootNode(aCandidate);
            if (aRoot != null && !aNodes.Contains(aRoot) && !itsSceneGraph.GetNodeIsLocked(aRoot) && !itsSceneGraph.GetNodeIsFreezed(aRoot))
                aNodes.Add(aRoot);
        }
        return aNodes;
    }

    // The fingers' centre in world space, and for two fingers their distance and angle in degrees.
    void GetFingers(out Vector2 theCentre, out float theDistance, out float theAngle)
    {
        theCentre = Vector2.zero;
        theDistance = 0f;
        theAngle = 0f;
        int aCount = Mathf.Min(2, itsPointerIDs.Count);
        if (aCount == 0)
            return;
        Vector2 aFirst = ScreenToWorld(itsPointerPositions[itsPointerIDs[0]]);
        theCentre = aFirst;
        if (aCount == 2)
        {
            Vector2 aSecond = ScreenToWorld(itsPointerPositions[itsPointerIDs[1]]);
            theCentre = (aFirst + aSecond) / 2f;
            theDistance = Vector2.Distance(aFirst, aSecond);
            theAngle = (float)(Math.Atan2(aSecond.y - aFirst.y, aSecond.x - aFirst.x) * 180.0 / Math.PI);
        }
    }
}

/// <summary>
/// The zoom tool of the workspace; the workspace button passes control locks to it. The zoom keys
/// narrow or widen the workspace camera's view, never wider than the whole view it starts with.
/// </summary>
public class TTGuiWorkspaceZoom : TTGuiGestureHandler
{
    const float kZoomStep = 1.2f;
    private Camera itsCamera;
    private float itsSizeFull;

    void Start()
    {
        TTData aData = KGFAccessor.GetObject<TTData>();
        aData.EventZoomIn += () => Zoom(1f / kZoomStep);
        aData.EventZoomOut += () => Zoom(kZoomStep);
    }

    void Zoom(float theFactor)
    {
        if (itsCamera == null)
        {
            itsCamera = Locator.Resolve<ICameraManager>().GetCameraGraphics().GetCamera();
            itsSizeFull = itsCamera.orthographicSize;
        }
        itsCamera.orthographicSize = Mathf.Min(itsCamera.orthographicSize * theFactor, itsSizeFull);
    }
}

/// <summary>The crosshair tool of the workspace; the workspace button passes control locks to it.</summary>
public class TTGuiWorkspaceCrosshair : TTGuiGestureHandler
{
}
