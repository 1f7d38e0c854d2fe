using System;

/// <summary>
/// Holds the platform hooks: the picture chosen from the library arrives through EventImageChosen.
/// </summary>
public class TTController : KGFObject
{
    public static Action<byte[]> EventImageChosen;

    /// <summary>
    /// Called after an external display was set up; the desktop window keeps its own settings.
    /// </summary>
    public void AdaptScreenSettings()
    {
    }

    // The static event outlives the scene; its listeners belong to the scene and go with it.
    void OnDestroy()
    {
        EventImageChosen = null;
    }
}
