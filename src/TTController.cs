using System;
using System.IO;
using SFB;

/// <summary>
/// Holds the platform hooks: the picture chosen from the library arrives through EventImageChosen.
/// </summary>
public class TTController : KGFObject
{
    public static Action<byte[]> EventImageChosen;

    void Start()
    {
        KGFAccessor.GetObject<TTData>().EventOpenPictureLibrary += HandleEventOpenPictureLibrary;
    }

    // On the desktop the picture library is a file dialog; a cancelled dialog chooses nothing.
    private void HandleEventOpenPictureLibrary()
    {
        string[] aFiles = StandaloneFileBrowser.OpenFilePanel("", "", "png", false);
        if (aFiles.Length > 0 && EventImageChosen != null)
            EventImageChosen(File.ReadAllBytes(aFiles[0]));
    }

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
