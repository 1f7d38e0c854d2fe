using UnityEngine;

/// <summary>
/// Attached to ExternalDisplayCamera GameObject.
/// 
/// Setup in inspector:
///   - External Display Camera: assign in Inspector to the child Camera component.
///
/// Orthographic size matches the shared canvas aspect via TTSceneGraphCameraManager.CalculateOrthographicSize.
/// </summary>
public class TTExternalDisplayController : MonoBehaviour
{
    [SerializeField]
    private Camera _externalDisplayCamera;

    // ============================================
    // Start
    // ============================================

    void Start()
    {
        // Set orthographic size once to match the shared canvas aspect.
        float canvasAspect = TTGlobals.GetSettingCanvasAspect();
        // Set only once at start; later changes to the canvas aspect are not applied to this
        // camera.
        _externalDisplayCamera.orthographicSize = TTSceneGraphCameraManager.CalculateOrthographicSize(canvasAspect);
    }
}
