using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Stores the anti-aliasing choice and applies it to the cameras. The MSAA sample count reaches the
/// canvas textures through RenderTextureManager, which follows the two settings.
/// </summary>
public class TTAASetting : MonoBehaviour
{
    void Start()
    {
        Apply(GetAAType());
    }

    public AAType GetAAType()
    {
        return TTGlobals.GetSettingAAType();
    }

    public void SwitchType(AAType theType)
    {
        TTGlobals.SetSettingAAType(theType);
        Apply(theType);
    }

    public MSAAQuality GetMSAAQuality()
    {
        return TTGlobals.GetSettingMSAAQuality();
    }

    public void SetMSAAQuality(MSAAQuality theQuality)
    {
        // A device that offers fewer samples gets its maximum.
        if ((int)theQuality > TTGlobals.GetMaxSupportedMSAA())
        {
            theQuality = (MSAAQuality)TTGlobals.GetMaxSupportedMSAA();
        }
        TTGlobals.SetSettingMSAAQuality(theQuality);
    }

    void Apply(AAType theType)
    {
        TTSceneGraphCameraManager aCameras = KGFAccessor.GetObject<TTSceneGraphCameraManager>();
        if (aCameras == null)
        {
            return;
        }
        aCameras.UpdateViewportCameraAASettings(theType);
        // The camera manager leaves FXAA to the caller.
        Camera aCamera = aCameras.GetViewportCamera()?.GetCamera();
        if (theType == AAType.FXAA && aCamera != null)
        {
            aCamera.GetUniversalAdditionalCameraData().antialiasing = AntialiasingMode.FastApproximateAntialiasing;
            aCamera.allowMSAA = false;
        }
    }
}
