using UnityEngine;

/// <summary>
/// A scene camera wrapped by the project: the Camera on the same GameObject, found once.
/// </summary>
public class TTCamera : MonoBehaviour
{
    Camera itsCamera;

    public void Init()
    {
        itsCamera = GetComponent<Camera>();
    }

    public Camera GetCamera()
    {
        if (itsCamera == null)
        {
            Init();
        }
        return itsCamera;
    }

    public void SetDepth(float theDepth)
    {
        GetCamera().depth = theDepth;
    }
}
