/*
 * Declares a component with a capture call taking a RectTransform, a completion callback field,
 * and a captured-texture getter.
 */
using UnityEngine;

public class TTCameraCaptureGuiRect : KGFObject
{
    public System.Action EventFinishedCapturing;

    void Start()
    {
    }

    void Init()
    {
    }

    public void Capture(RectTransform theRecttransformToCapture)
    {
    }

    void OnPostRender()
    {
    }

    public Texture2D GetCapturedTexture()
    {
        return null;
    }
}
