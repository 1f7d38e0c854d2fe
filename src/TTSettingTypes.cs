using System;

/// <summary>
/// Places a TTSetting member in its TTSettingCategory; TTGlobals fires that category's channel.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class SettingCategoryAttribute : Attribute
{
    public readonly TTSettingCategory itsCategory;

    public SettingCategoryAttribute(TTSettingCategory theCategory)
    {
        itsCategory = theCategory;
    }
}

/// <summary>
/// Named by `using static` in SettingsManager.cs and VelrenoRenderPipeline.cs; the settings
/// themselves live in TTGlobals.
/// </summary>
public static class SettingsManager
{
}

/// <summary>
/// Stored as int under TTSetting.Region, so the order must stay.
/// </summary>
public enum ServerRegion
{
    Asia,
    Australia,
    CanadaEast,
    Europe,
    India,
    Japan,
    Russia,
    RussiaEast,
    SouthAmerica,
    SouthKorea,
    USAEast,
    USAWest
}

/// <summary>
/// The canvas format the user chose; -1 (through the int form) is a custom size.
/// </summary>
public enum CanvasFormat
{
    Auto,
    _1024,
    _1280,
    _1920,
    _3840
}

public enum AAType
{
    None,
    FXAA,
    MSAA
}

/// <summary>
/// Values are the sample counts of eAntialiasing.
/// </summary>
public enum MSAAQuality
{
    x2 = 2,
    x4 = 4,
    x8 = 8
}

public enum BuildMode
{
    Default,
    Beta,
    School
}

[Serializable]
public class BuddySaveData
{
    public string PhotonAppID;
    public BuildMode CurrentBuildMode;
    public bool ShowCursorInFullscreen;
    public bool EnableDebugLogs;
}
