/*
 * A scene-graph node for a viewport, linked to a camera by id. Its transform setters only record
 * target position, rotation and scale; UpdateMethod must be called repeatedly to ease the real
 * transform toward those targets. Depending on the flag from SetTransformGlobal, it eases either
 * the recording node's transform or this node's own transform through the base implementations.
 * GetPositionGlobal and GetScaleLocal return the targets, so callers see where the viewport is
 * heading, not where it currently is.
 */
using System;
using UnityEngine;

public class TTSceneGraphViewport : TTSceneGraphNode
{
    Guid itsCameraID;
    bool itsIsMainViewport;
    ICameraManager itsCameraManager;

    private Vector3 itsTargetPosition;
    private Quaternion itsTargetRotation;
    private float itsTargetScale;
    private bool itsModifyRecordingNode;

    /// <summary>
    /// Each update closes the fraction Time.deltaTime × 3 of the remaining gap: at 60 fps that is
    /// 0.05, or 5%.
    /// </summary>
    private float itsSmoothness = 3f;

    public Action<TTSceneGraphViewport> EventDestroyViewport = null;

    public TTSceneGraphViewport(Guid theNodeID, string theName, Guid theCameraID, TTSceneGraph theSceneGraph, TTUniverse theUniverse) : 
        base(theNodeID, false, theName, true, theSceneGraph, theUniverse)
    {
        itsIsImportantForDepth = true;
        itsCameraID = theCameraID;
        itsCameraManager = Locator.Resolve<ICameraManager>();
    }

    public Guid GetCameraID()
    {
        return itsCameraID;
    }

    public TTSceneGraphCamera GetViewportCamera()
    {
        return itsSceneGraph.GetSceneGraphCamera(itsCameraID);
    }
        
    public void SetIsMainViewport(bool theMainviewport)
    {
        itsIsMainViewport = theMainviewport;
    }

    public bool GetIsMainViewport()
    {
        return itsIsMainViewport;
    }

    /// <summary>
    /// EventDestroyViewport listeners run before the base teardown.
    /// </summary>
    protected override void DestroyStuff()
    {
        if (EventDestroyViewport != null)
        {
            EventDestroyViewport(this);
        }

        base.DestroyStuff();
    }

    /// <summary>
    /// The Vector2 widens to a Vector3 target with z set to 0.
    /// </summary>
    public override void SetPositionGlobal(Vector2 thePosition)
    {
        itsTargetPosition = thePosition;
    }

    public override void SetPositionLocal(Vector2 thePosition, bool theUseRestriction = true)
    {
        itsTargetPosition = thePosition;
    }

    public override void SetRotationGlobal(Quaternion theRotation)
    {
        itsTargetRotation = theRotation;
    }

    public override void SetRotationLocal(Quaternion theRotation)
    {
        itsTargetRotation = theRotation;
    }

    public override Vector2 GetPositionGlobal()
    {
        return itsTargetPosition;
    }

    public override float GetScaleLocal()
    {
        return itsTargetScale;
    }

    public override void SetScaleLocal(float theScale)
    {
        itsTargetScale = theScale;
    }

    /// <summary>
    /// This is the only setter that changes itsModifyRecordingNode, so the mode chosen by its last
    /// call stays in force for the other setters.
    /// </summary>
    public override void SetTransformGlobal(Vector2 thePosition, Quaternion theRotation, float theScale, bool theModifyRecordingNode = false)
    {
        itsTargetPosition = thePosition;
        itsTargetRotation = theRotation;
        itsTargetScale = theScale;
        itsModifyRecordingNode = theModifyRecordingNode;
    }

    /// <summary>
    /// Until a scale setter runs, itsTargetScale is 0, so updates ease the scale toward 0. Scale is
    /// written on every call, while position and rotation are written only when the lerped value
    /// differs exactly from the current one.
    /// </summary>
    public void UpdateMethod()
    {
        if (itsModifyRecordingNode)
        {
            TTSceneGraphNode recordingNode = GetNodeRecording();

            var currentPos = recordingNode.GetPositionGlobal();
            Vector2 posDampened = Vector3.Lerp(currentPos, itsTargetPosition, Time.deltaTime * itsSmoothness);
            if (!posDampened.Equals(currentPos))
            {
                recordingNode.SetPositionGlobal(posDampened);
            }

            // Apply scale damping
            var scaleDampened = Mathf.Lerp(recordingNode.GetScaleLocal(), itsTargetScale, Time.deltaTime * itsSmoothness);
            recordingNode.SetScaleLocal(scaleDampened); // Set the scale on the Transform

            var currentRot = recordingNode.GetRotationGlobal();
            var rotDampened = Quaternion.Lerp(currentRot, itsTargetRotation, Time.deltaTime * itsSmoothness);
            if (!rotDampened.Equals(currentRot))
            {
                recordingNode.SetRotationGlobal(rotDampened);
            }
        }
        else
        {
            // The base getters and setters are used because this class's own overrides only touch
            // the targets and would never move the node.
            var currentPos = base.GetPositionGlobal();
            Vector2 posDampened = Vector3.Lerp(currentPos, itsTargetPosition, Time.deltaTime * itsSmoothness);
            if (!posDampened.Equals(currentPos))
            {
                base.SetPositionGlobal(posDampened); // Update only if changed
            }

            // Apply scale damping
            var scaleDampened = Mathf.Lerp(base.GetScaleLocal(), itsTargetScale, Time.deltaTime * itsSmoothness);
            base.SetScaleLocal(scaleDampened); // Set the scale on the Transform
            // The camera's viewport is refreshed after position and scale are applied but before
            // rotation.
            itsSceneGraph.GetSceneGraphCamera(itsCameraID).UpdateViewport();

            // GetRotationGlobal is not overridden here, so it returns the actual rotation, not the
            // target.
            var currentRot = GetRotationGlobal();
            var rotDampened = Quaternion.Lerp(currentRot, itsTargetRotation, Time.deltaTime * itsSmoothness);
            if (!rotDampened.Equals(currentRot))
            {
                base.SetRotationGlobal(rotDampened);
            }
        }
    }
}
