/*
 * Declares the interfaces through which code reaches the managers for node depth, snapshots,
 * scene-graph cameras and colours, viewports, the view camera, the display, the network and
 * animation recording, each as a set of method, property and event signatures. Some operations
 * appear on more than one interface: SetBackgroundColor on the snapshot, scene-graph camera and
 * camera interfaces, and GetBackgroundColor on the snapshot and colour interfaces. A caller uses
 * whichever of these interfaces it holds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public interface INodeDepthManager
{
    /// <summary>
    /// Only the two first flags have to be passed; theBunchTight is false when it is left out.
    /// </summary>
    float GetNewCreationDepth(bool theCreatedNodeIsViewport, bool theCreateBehind, bool theBunchTight = false);
    float GetNodeDepth(Guid theObjectID);
    float GetNodeDepthWorld(Guid theObjectID);
    float GetNodeDepthModyfiedByAnimations(Guid theObjectID);
    /// <summary>
    /// theFromRedistribution defaults to false, so a caller that is not redistributing can leave it
    /// out.
    /// </summary>
    void SetNodeDepth(Guid theNodeID, float theDepth, bool theFromRedistribution = false);
    void SetCreationDepthHint(float theDepth);
    void SetNextDuplicateBehind(float theReferenceDepth);
    void ClearNextDuplicateBehind();
    float GetAverageDepthOfNodes(List<TTSceneGraphNode> theNodes);
    List<TTSceneGraphNode> MakeRoomForExpandingGroup(Guid theGroupID);
    /// <summary>
    /// Called without an argument, theAnchorNodeIDs is null; like MakeRoomForExpandingGroup, it
    /// returns a list of nodes.
    /// </summary>
    List<TTSceneGraphNode> Redistribute(HashSet<Guid> theAnchorNodeIDs = null);
}

public interface ISnapshotManager
{
    event Action<Texture2D, Texture2D, Guid> EventSnapshotFinished;
    void UpdateSnapshotForNode(Guid theNodeID);
    void UpdateMissingSnapshots();
    void SeedSnapshotFromTexture(Guid theNodeID, Texture2D theSource);
    Texture2D CaptureIdentificationTexture(Guid theNodeID);
    Texture2D GetSnapshotColorsReal(Guid theNodeID);
    Guid GetSnapshotNodeID();
    TTSnapshotManager.eCaptureMode GetCaptureMode();
    bool GetForceOpaqueLayerAlpha();
    Color GetBackgroundColor();
    void SetBackgroundColor(Color theColor);
}

public interface ISceneGraphCameraManager
{
    void CreateCamera(Guid theID, int theCanvasWidth, float theCanvasAspect, float theDepth);
    void RefreshCanvasOutput();
    TTSceneGraphCamera GetViewportCamera();
    void SetViewportCameraActive(bool active, bool checkIfNecessary = false);
    bool ViewportCameraActive();
    bool IsExternalOutputActive();
    /// <summary>
    /// Begin and End are separate calls rather than one call that returns a scope object, so a
    /// caller that opens a scope has to close it with EndScreenshotConsumerScope itself.
    /// </summary>
    void BeginScreenshotConsumerScope();
    void EndScreenshotConsumerScope();
    void SetBackgroundColor(Color theColor);
}

public interface ISceneGraphColorManager
{
    Color GetBackgroundColor();
    void UpdateColorCodingColors();
}

public interface IViewportManager
{
    event Action<TTSceneGraphViewport> OnViewportCreated;
    event Action<TTSceneGraphViewport> OnViewportDestroy;
    TTSceneGraphViewport GetMainViewport();
    bool HasMainViewport();
    void CreateViewportWithCamera(Guid theNodeID, Guid theRecordingNodeID, Guid theAnimationsNodeID, Vector3 thePosition, float theScale, Quaternion theRotation, float theDepth, float theAlpha, float theAnimationSpeed, int theCanvasWidth, float theCanvasAspect);
}

public interface ICameraManager
{
    TTCameraGraphics GetCameraGraphics();
    float GetOrthographicSize();
    void SetBackgroundColor(Color theColor);
    void CameraSelectionMove(Vector3 thePosition, float theWidth, float theHeight);
    void CameraSelectionRender(TTSceneGraphLayer theLayer);
    /// <summary>
    /// The key is passed by ref, so the implementation works on the caller's builder variable
    /// itself, not on a copy.
    /// </summary>
    void AddCameraSelectionToKey(ref SelectionHitTestCache.KeyBuilder theKey);
    Texture2D GetCameraSelectionTexture();
    Vector3 GetCameraSelectionPosition();
    void SetCameraSelectionPosition(Vector3 thePosition);
}

public interface IDisplayManager
{
    bool HasDisplayConnected { get; }
    Vector2 GetCanvasResolutionForAutoMode();
}

public interface INetwork
{
    event Action<TTNetwork.eNetworkType> EventChangedNetworkType;
    event Action EventNetworkNameChanged;
    TTNetwork.eNetworkType GetNetworkType();
    string GetNetworkName();
}

public interface IAnimationRecorder
{
    void RecordAnimations(bool theContinue);
    void DeleteLastAnimation();
    /// <summary>
    /// theOnReady and theTimeoutMs may be left out, which gives null and 0; the callback is typed
    /// to receive a node list.
    /// </summary>
    void ClearAnimationsAll(List<TTSceneGraphNode> theNodes, Action<List<TTSceneGraphNode>> theOnReady = null, int theTimeoutMs = 0);
}
