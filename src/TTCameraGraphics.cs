using UnityEngine;

/// <summary>
/// The orthographic camera that shows the workspace; turns pointer positions into world positions.
/// </summary>
public class TTCameraGraphics : TTCamera
{
    public float GetOrthographicSize()
    {
        return GetCamera().orthographicSize;
    }

    /// <summary>
    /// The point on the drawing plane z = 0 under the screen point. Callers pass z 0 or 10, so the
    /// depth is taken from the camera, not from the point.
    /// </summary>
    public Vector3 ScreenPointToWorld(Vector3 theScreenPoint)
    {
        Camera aCamera = GetCamera();
        float aDistance = Mathf.Abs(aCamera.transform.position.z);
        return aCamera.ScreenToWorldPoint(new Vector3(theScreenPoint.x, theScreenPoint.y, aDistance));
    }
}
