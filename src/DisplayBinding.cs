using UnityEngine;

/// <summary>
/// One external display bound by TTDisplayManager: the Unity display, its slot, the viewport it shows and its size.
/// </summary>
public class DisplayBinding
{
    public Display Display;
    public int DisplayIndex;
    public string DisplayID;
    public TTSceneGraphViewport Viewport;
    public int Width;
    public int Height;
}

/// <summary>
/// An active external display as offered by the external display menu.
/// </summary>
public class DisplayInfo
{
    public int DisplayIndex;
    public int Width;
    public int Height;
    public int OsDisplayNumber;
}
