/*
 * Holds build-mode, network and preference state in static fields and keeps part of it in a JSON
 * text file under the project's data path. SwitchBuildMode looks up the scene's TTFileIO and
 * TTData again, stores the chosen mode, runs that mode's handler and then saves. SaveData and
 * LoadData carry the same four values through a BuddySaveData object: PhotonAppID,
 * CurrentBuildMode, ShowCursorInFullscreen and EnableDebugLogs. When no file exists, LoadData
 * writes the current values as a new one instead of reading.
 */
using System;
using UnityEngine;

// ══════════════════════════════════════════════════════════════════════════════
// VelrenoBuddy
//
// Build-mode, network-settings, and build-settings state.
//
// NOTE: This class is intentionally plain C# (not MonoBehaviour / ScriptableObject)
// because _fileIO and _data are VelrenoGame runtime objects that can only live
// in a scene, not in an asset.  Call LoadData()/SaveData() explicitly.
// ══════════════════════════════════════════════════════════════════════════════
public static class VelrenoBuddy
{
    // ── Network ───────────────────────────────────────────────────────────────
    [HideInInspector]
    public static Photon.Pun.ServerSettings PhotonServerSettings;
    /// <summary>
    /// Saved and loaded with the other persisted values, unlike PhotonServerSettings, which is
    /// never written to the file.
    /// </summary>
    [HideInInspector]
    public static string PhotonAppID;
    [HideInInspector]
    public static bool ShowNetworkSettings; // UI state only – not persisted

    // ── Build Mode ────────────────────────────────────────────────────────────
    [HideInInspector]
    public static BuildMode CurrentBuildMode;
    [HideInInspector]
    public static bool ShowBuildSettings; // UI state only
    /// <summary>
    /// Neither SaveData nor LoadData touches BundleVersion or BuildNumber, so both stay at whatever
    /// was last assigned in memory.
    /// </summary>
    [HideInInspector]
    public static string BundleVersion = "";
    [HideInInspector]
    public static string BuildNumber   = "";

    // ── Runtime cross-references (found in the scene) ─────────────────────────
    private static TTFileIO _fileIO;
    /// <summary>
    /// GetAllReferences is the only place that assigns _fileIO and _data, and SwitchBuildMode is
    /// what calls it.
    /// </summary>
    private static TTData   _data;

    // ── Version / Other settings ──────────────────────────────────────────────
    [HideInInspector]
    public static bool ShowVersionSettings;   // UI state only
    [HideInInspector]
    public static bool ShowOtherSettings;     // UI state only

    // Persisted runtime preferences
    [HideInInspector]
    public static bool ShowCursorInFullscreen;
    [HideInInspector]
    public static bool ShowDebuggingSettings; // UI state only
    /// <summary>
    /// On a first launch LoadData finds no file and saves this true default, so logging stays on
    /// until a saved file says otherwise.
    /// </summary>
    [HideInInspector]
    public static bool EnableDebugLogs = true; // Persisted — first-launch default is ON

    // ── App name / bundle ID constants ───────────────────────────────────────
    public static string DefaultAppName => "Velreno";
    public static string BetaAppName    => "Velreno Beta";
    public static string SchoolAppName  => "Velreno SE";

    public static string DefaultBundleID => "com.dratenia.velrenounity";
    public static string BetaBundleID    => "com.dratenia.velreno";
    public static string SchoolBundleID  => "com.dratenia.velreno-se";

    // ══════════════════════════════════════════════════════════════════════════
    // Editor lifecycle hooks
    // ══════════════════════════════════════════════════════════════════════════
    public static void OnEnable()  { }
    public static void OnDisable() { }
    public static void Update()    { }

    // ══════════════════════════════════════════════════════════════════════════
    // Scene reference resolution
    // ══════════════════════════════════════════════════════════════════════════
    private static void GetAllReferences()
    {
        // FindFirstObjectByType returns null when the scene has no such object, so these
        // references can be null after a lookup.
        _fileIO = GameObject.FindFirstObjectByType<TTFileIO>();
        _data   = GameObject.FindFirstObjectByType<TTData>();
    }

    // ══════════════════════════════════════════════════════════════════════════
    // Photon
    // ══════════════════════════════════════════════════════════════════════════

    public static void UpdatePhotonAppId()
    {
    }

    // ══════════════════════════════════════════════════════════════════════════
    // Build Mode
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Main entry point for switching build modes.
    /// </summary>
    public static void SwitchBuildMode(BuildMode mode)
    {
        // Looks the references up on every switch so they point at objects in the scene that is
        // loaded now.
        GetAllReferences();
        // The mode is stored before the dispatch so that both the handler and SaveData see the new
        // value.
        CurrentBuildMode = mode;

        switch (CurrentBuildMode)
        {
            case BuildMode.Default:
                SwitchToDefaultBuild();
                break;
            case BuildMode.Beta:
                SwitchToBetaBuild();
                break;
            case BuildMode.School:
                SwitchToSchoolBuild();
                break;
            // A value outside Default, Beta and School runs the default handler, but
            // CurrentBuildMode keeps that value and it is saved unchanged.
            default:
                SwitchToDefaultBuild();
                break;
        }

        // Every switch ends with a save, including the fallback case, so the file always holds the
        // last requested mode.
        SaveData();
    }

    private static void SwitchToDefaultBuild()
    {
    }

    private static void SwitchToBetaBuild()
    {
    }

    private static void SwitchToSchoolBuild()
    {
    }

    private static void ApplyProductIdentity(string theBundleId, string theAppName)
    {
    }

    // ══════════════════════════════════════════════════════════════════════════
    // Convenience accessors
    // ══════════════════════════════════════════════════════════════════════════
    public static bool IsDefault() => CurrentBuildMode == BuildMode.Default;
    public static bool IsBeta()    => CurrentBuildMode == BuildMode.Beta;
    public static bool IsSchool()  => CurrentBuildMode == BuildMode.School;

    // ══════════════════════════════════════════════════════════════════════════
    // Dynamic / derived data
    // ══════════════════════════════════════════════════════════════════════════

    public static void LoadBuildModeFromBundleID()
    {
    }

    public static void UpdateDynamicData()
    {
    }

    // ══════════════════════════════════════════════════════════════════════════
    // Persistence  (BuddySaveData.txt)
    // ══════════════════════════════════════════════════════════════════════════

    private static BuddySaveData CreateCurrentSaveData()
    {
        return new BuddySaveData
        {
            PhotonAppID           = PhotonAppID,
            CurrentBuildMode      = CurrentBuildMode,
            ShowCursorInFullscreen = ShowCursorInFullscreen,
            EnableDebugLogs       = EnableDebugLogs,
        };
    }

    public static void SaveData()
    {
        // Captures the four persisted fields at call time; the UI-only Show*Settings flags are not
        // part of the snapshot.
        string json     = JsonUtility.ToJson(CreateCurrentSaveData());
        // File.WriteAllText does not create folders, so this Editor/VelrenoBuddy directory must
        // already exist; LoadData creates it when the file is missing.
        string fullPath = Application.dataPath + "/Editor/VelrenoBuddy/BuddySaveData.txt";
        System.IO.File.WriteAllText(fullPath, json);
    }

    public static void LoadData()
    {
        string fullPath = Application.dataPath + "/Editor/VelrenoBuddy/BuddySaveData.txt";

        // First-run path, taken when the save file has not been written yet.
        if (!System.IO.File.Exists(fullPath))
        {
            Debug.Log("[VelrenoBuddy] BuddySaveData.txt not found — creating default save file.");
            // GetDirectoryName strips the file name, so the Editor/VelrenoBuddy folder is created,
            // along with any missing parents, before SaveData writes into it.
            System.IO.Directory.CreateDirectory(
                System.IO.Path.GetDirectoryName(fullPath));
            // Writes the current in-memory values, which on a first launch are the field
            // initializers, and returns without reading anything back.
            SaveData(); // Write defaults to disk so the file exists going forward
            return;
        }

        string json = System.IO.File.ReadAllText(fullPath);
        var    data = JsonUtility.FromJson<BuddySaveData>(json);

        // Copies back exactly the four fields that CreateCurrentSaveData writes, and leaves every
        // other static as it was.
        PhotonAppID           = data.PhotonAppID;
        CurrentBuildMode      = data.CurrentBuildMode;
        ShowCursorInFullscreen = data.ShowCursorInFullscreen;
        EnableDebugLogs       = data.EnableDebugLogs;
    }
}
