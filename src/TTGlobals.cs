/*
 * Reads and writes the app's settings through TTSettingsStore and tells subscribers about each
 * change. Most setters call Write, which stores the value and reports whether it differs from the
 * stored one, and then Commit, which saves the store and fires the setting's channel only if
 * something changed. The channel is found from the SettingCategoryAttribute on the setting's field
 * in TTSetting, which is read by reflection once, when the type is first used. The two Pro
 * settings are gated by TTProductIdentity's purchase state. Command-line arguments are kept only
 * in memory. A few values use raw string keys and are never announced on a channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

/// <summary>
/// Settings facade: values live in settings.json through TTSettingsStore (keyed by the TTSetting
/// name), and each change is told to the channel of the setting's category.
/// </summary>
public static class TTGlobals
{
    /// <summary>
    /// Each channel is fired with the TTSetting that changed, so a subscriber hears every change in
    /// its category and must filter for the settings it cares about.
    /// </summary>
    public static readonly TTSettingChannel Graphics = new TTSettingChannel();
    public static readonly TTSettingChannel Display = new TTSettingChannel();
    public static readonly TTSettingChannel UI = new TTSettingChannel();
    public static readonly TTSettingChannel Network = new TTSettingChannel();
    public static readonly TTSettingChannel Recording = new TTSettingChannel();
    public static readonly TTSettingChannel Animation = new TTSettingChannel();
    public static readonly TTSettingChannel Identity = new TTSettingChannel();
    public static readonly TTSettingChannel Debug = new TTSettingChannel();

    /// <summary>
    /// SetLanguage raises EventLanguageChanged after the change is committed, and then raises
    /// EventLocaleChanged through OnLocaleChanged with whatever locale is selected at that point.
    /// </summary>
    public static Action<Locale> EventLocaleChanged;
    public static Action<SystemLanguage> EventLanguageChanged;

    // Raw keys for values that have no TTSetting member.
    const string KeyNetworkNickname = "VelrenoNetworkID";
    /// <summary>
    /// Writes under these keys go through SetRaw, ClearRaw or TTSettingsStore directly, so they are
    /// saved but never reach a channel.
    /// </summary>
    const string KeyGeneratedNickname = "VelrenoGeneratedNickname";
    const string KeyTargetFrameRate = "TargetFrameRate";
    const string KeyLineFilter = "LineFilter";
    const string KeyCanvasDefaultFormat = "CanvasDefaultFormat";
    /// <summary>
    /// With DefaultCanvasAspect, this gives a default height of 1280 / (16 / 9) = 720.
    /// </summary>
    const int DefaultCanvasWidth = 1280;
    const float DefaultCanvasAspect = 16f / 9f;

    /// <summary>
    /// GetRegionAsString uses the name at index n for the ServerRegion whose int value is n, so the
    /// order of this list decides the mapping.
    /// </summary>
    static readonly string[] itsRegionNames =
    {
        "Asia", "Australia", "Canada, East", "Europe", "India", "Japan", "Russia", "Russia, East",
        "South America", "South Korea", "USA, East", "USA, West"
    };

    /// <summary>
    /// Built during type initialization. If a field of TTSetting lacks SettingCategoryAttribute,
    /// ReadCategories dereferences null and TTGlobals fails to initialize.
    /// </summary>
    static readonly Dictionary<TTSetting, TTSettingCategory> itsCategories = ReadCategories();
    /// <summary>
    /// Filled only by SetCommandLineArg. It is never saved, so it starts empty on each run.
    /// </summary>
    static readonly Dictionary<eCommandLineArgs, object> itsCommandLineArgs = new Dictionary<eCommandLineArgs, object>();

    static Dictionary<TTSetting, TTSettingCategory> ReadCategories()
    {
        Dictionary<TTSetting, TTSettingCategory> aCategories = new Dictionary<TTSetting, TTSettingCategory>();
        foreach (FieldInfo aField in typeof(TTSetting).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            aCategories[(TTSetting)aField.GetValue(null)] = aField.GetCustomAttribute<SettingCategoryAttribute>().itsCategory;
        }
        return aCategories;
    }

    static TTSettingChannel ChannelOf(TTSetting theSetting)
    {
        // A setting that is missing from itsCategories throws KeyNotFoundException here. Commit
        // calls this only when a value has changed.
        switch (itsCategories[theSetting])
        {
            case TTSettingCategory.Graphics: return Graphics;
            case TTSettingCategory.Display: return Display;
            case TTSettingCategory.UI: return UI;
            case TTSettingCategory.Network: return Network;
            case TTSettingCategory.Recording: return Recording;
            case TTSettingCategory.Animation: return Animation;
            case TTSettingCategory.Identity: return Identity;
            case TTSettingCategory.Debug: return Debug;
            default: return null; // Storage has no subscribers
        }
    }

    #region Generic access

    // The two settings that default to on; every other on/off setting defaults to off.
    static bool DefaultOf(TTSetting theSetting)
    {
        return theSetting == TTSetting.ShowWelcomeScreen || theSetting == TTSetting.UseLagacyUI;
    }

    public static bool HasSetting(TTSetting theSetting)
    {
        return TTSettingsStore.HasKey(theSetting.ToString());
    }

    public static bool GetSetting(TTSetting theSetting)
    {
        // Leaves the default to DefaultOf, which makes only ShowWelcomeScreen and UseLagacyUI
        // true.
        return GetSetting(theSetting, DefaultOf(theSetting));
    }

    public static bool GetSetting(TTSetting theSetting, int theDefault)
    {
        // Any non-zero default counts as on; for example, 2 acts like true.
        return GetSetting(theSetting, theDefault != 0);
    }

    public static bool GetSetting(TTSetting theSetting, bool theDefault)
    {
        // Pro is never read from the plain settings: it follows the purchase.
        if (theSetting == TTSetting.IsPro)
        {
            return GetIsPro();
        }
        if (theSetting == TTSetting.PurchasedPro)
        {
            return TTProductIdentity.HasPurchase;
        }
        // On/off values are stored as 1 or 0, and any non-zero stored int reads as on.
        return TTSettingsStore.GetInt(theSetting.ToString(), theDefault ? 1 : 0) != 0;
    }

    public static T GetSetting<T>(TTSetting theSetting, T theDefault)
    {
        string aKey = theSetting.ToString();
        // The overload is chosen by the runtime type of theDefault. A bool goes through
        // GetSetting, so the Pro overrides still apply. A null string default matches no typed
        // case and is returned without reading the store, and so is any other unsupported type.
        object aValue = theDefault switch
        {
            bool aBool => GetSetting(theSetting, aBool),
            int aInt => TTSettingsStore.GetInt(aKey, aInt),
            float aFloat => TTSettingsStore.GetFloat(aKey, aFloat),
            string aString => TTSettingsStore.GetString(aKey, aString),
            _ => theDefault
        };
        // The cast succeeds because each case returns the same type as theDefault.
        return (T)aValue;
    }

    public static void SetSetting(TTSetting theSetting, bool theValue)
    {
        // Neither Pro setting is written as a plain int; SetProSetting decides whether it may
        // change at all.
        if (theSetting == TTSetting.IsPro || theSetting == TTSetting.PurchasedPro)
        {
            SetProSetting(theSetting, theValue);
            return;
        }
        SetSetting(theSetting, theValue ? 1 : 0);
    }

    public static void SetSetting(TTSetting theSetting, int theValue)
    {
        // Commit saves even when Write reports no change; only the channel notification is
        // skipped.
        Commit(theSetting, Write(theSetting, theValue));
    }

    public static void SetSetting(TTSetting theSetting, float theValue)
    {
        Commit(theSetting, Write(theSetting, theValue));
    }

    public static void SetSetting(TTSetting theSetting, string theValue)
    {
        Commit(theSetting, Write(theSetting, theValue));
    }

    static bool Write(TTSetting theSetting, int theValue)
    {
        string aKey = theSetting.ToString();
        // A key that is absent counts as changed, even if the new value equals the default a
        // getter would have returned. For example, the first write of 0 still fires the channel.
        bool aChanged = !TTSettingsStore.HasKey(aKey) || TTSettingsStore.GetInt(aKey) != theValue;
        TTSettingsStore.SetInt(aKey, theValue);
        return aChanged;
    }

    static bool Write(TTSetting theSetting, float theValue)
    {
        string aKey = theSetting.ToString();
        // Compares floats exactly, so a value that differs only in its last bit is reported as a
        // change.
        bool aChanged = !TTSettingsStore.HasKey(aKey) || TTSettingsStore.GetFloat(aKey) != theValue;
        TTSettingsStore.SetFloat(aKey, theValue);
        return aChanged;
    }

    static bool Write(TTSetting theSetting, string theValue)
    {
        string aKey = theSetting.ToString();
        // A null value is compared as empty, so replacing a stored "" with null reports no change.
        bool aChanged = TTSettingsStore.GetString(aKey, null) != (theValue ?? "");
        TTSettingsStore.SetString(aKey, theValue);
        return aChanged;
    }

    // Saved at once, so a setting survives even an unclean exit.
    static void Commit(TTSetting theSetting, bool theChanged)
    {
        // The save runs before Fire, so a subscriber that throws cannot stop the value reaching
        // disk.
        TTSettingsStore.Save();
        if (theChanged)
        {
            // The null-conditional skips settings whose category has no channel.
            ChannelOf(theSetting)?.Fire(theSetting);
        }
    }

    static void SetRaw(string theKey, string theValue)
    {
        TTSettingsStore.SetString(theKey, theValue);
        // Saved immediately, like Commit, but without any notification.
        TTSettingsStore.Save();
    }

    static void ClearRaw(string theKey)
    {
        TTSettingsStore.DeleteKey(theKey);
        TTSettingsStore.Save();
    }

    #endregion

    #region Pro

    /// <summary>
    /// Pro needs the store's purchase and the IsPro switch, which only a buyer can turn on.
    /// </summary>
    public static bool GetIsPro()
    {
        // Both conditions are needed. A stored IsPro switch without a purchase reads false, and a
        // purchase alone reads false until the switch is on.
        return TTProductIdentity.HasPurchase && TTSettingsStore.GetIsPro();
    }

    static void SetProSetting(TTSetting theSetting, bool theValue)
    {
        // PurchasedPro is never written here. IsPro may always be switched off, but it can be
        // switched on only while a purchase exists; every other request is logged and ignored.
        if (theSetting == TTSetting.PurchasedPro || (theValue && !TTProductIdentity.HasPurchase))
        {
            UnityEngine.Debug.LogWarning("[TTGlobals] " + theSetting + " stays as the store has it; only a purchase turns Pro on.");
            return;
        }
        // The change check compares against the stored switch, not GetIsPro, so switching off
        // without a purchase still counts as a change when the switch was on.
        bool aChanged = TTSettingsStore.GetIsPro() != theValue;
        TTSettingsStore.SetIsPro(theValue);
        Commit(theSetting, aChanged);
    }

    #endregion

    #region Command line

    public static void SetCommandLineArg(eCommandLineArgs theArg, object theValue)
    {
        // A later call for the same argument replaces the earlier value. The value's type is not
        // checked.
        itsCommandLineArgs[theArg] = theValue;
    }

    // Callers cast the result, so an unset switch answers false, and an unset name "".
    public static object GetCommandLineArg(eCommandLineArgs theArg)
    {
        if (itsCommandLineArgs.TryGetValue(theArg, out object aValue))
        {
            return aValue;
        }
        // Only eHostName defaults to a string. Every other unset argument is a boxed false, so a
        // caller that casts it to anything but bool gets an InvalidCastException.
        return theArg == eCommandLineArgs.eHostName ? (object)string.Empty : false;
    }

    #endregion

    #region Canvas

    public static int GetSettingCanvasResolution()
    {
        return TTSettingsStore.GetInt(TTSetting.CanvasResolution.ToString(), DefaultCanvasWidth);
    }

    public static void SetSettingCanvasResolution(int theWidth)
    {
        SetSetting(TTSetting.CanvasResolution, theWidth);
    }

    public static float GetSettingCanvasAspect()
    {
        return TTSettingsStore.GetFloat(TTSetting.CanvasAspect.ToString(), DefaultCanvasAspect);
    }

    public static void SetSettingCanvasAspect(float theAspect)
    {
        SetSetting(TTSetting.CanvasAspect, theAspect);
    }

    public static bool GetSettingCanvasResolutionAuto()
    {
        return GetSetting(TTSetting.CanvasResolutionAuto);
    }

    public static void SetSettingCanvasResolutionAuto(bool theAuto)
    {
        SetSetting(TTSetting.CanvasResolutionAuto, theAuto);
    }

    public static int GetCanvasResolutionCustomWidth()
    {
        return TTSettingsStore.GetInt(TTSetting.CanvasResolutionCustomWidth.ToString(), DefaultCanvasWidth);
    }

    public static void SetCanvasResolutionCustomWidth(int theWidth)
    {
        SetSetting(TTSetting.CanvasResolutionCustomWidth, theWidth);
    }

    public static int GetCanvasResolutionCustomHeight()
    {
        // With the defaults, Mathf.RoundToInt(1280 / 1.777…) gives 720.
        return TTSettingsStore.GetInt(TTSetting.CanvasResolutionCustomHeight.ToString(), Mathf.RoundToInt(DefaultCanvasWidth / DefaultCanvasAspect));
    }

    public static void SetCanvasResolutionCustomHeight(int theHeight)
    {
        SetSetting(TTSetting.CanvasResolutionCustomHeight, theHeight);
    }

    /// <summary>
    /// A fixed canvas: leaves auto mode. Every value is written before any subscriber hears of it,
    /// and the resolution comes last, so subscribers never see half a change.
    /// </summary>
    public static void SetSettingCanvas(int theWidth, float theAspect)
    {
        // Auto is stored as 0, which means off. Because Commit is called once per setting, an
        // unchanged value is saved but not announced. For example, if only the aspect differs,
        // only the CanvasAspect channel fires.
        bool aAutoChanged = Write(TTSetting.CanvasResolutionAuto, 0);
        bool aAspectChanged = Write(TTSetting.CanvasAspect, theAspect);
        bool aWidthChanged = Write(TTSetting.CanvasResolution, theWidth);
        Commit(TTSetting.CanvasResolutionAuto, aAutoChanged);
        Commit(TTSetting.CanvasAspect, aAspectChanged);
        Commit(TTSetting.CanvasResolution, aWidthChanged);
    }

    // A session host's canvas; the user's own format comes back with RestoreCanvasAfterSession.
    public static void SetSettingCanvasFromNetwork(int theWidth, float theAspect)
    {
        // This overwrites the user's own canvas values in the store. KeyCanvasDefaultFormat is
        // what lets RestoreCanvasAfterSession rebuild them.
        SetSettingCanvas(theWidth, theAspect);
    }

    public static void SetCanvasDefaultFormat(CanvasFormat theFormat)
    {
        SetCanvasDefaultFormat((int)theFormat);
    }

    /// <summary>
    /// Records the format the user chose (-1 for a custom size); auto mode follows it.
    /// </summary>
    public static void SetCanvasDefaultFormat(int theFormat)
    {
        // This raw write has no save of its own; the save comes from the Commit inside
        // SetSettingCanvasResolutionAuto on the next line. Choosing a format here does not change
        // the canvas size itself.
        TTSettingsStore.SetInt(KeyCanvasDefaultFormat, theFormat);
        SetSettingCanvasResolutionAuto(theFormat == (int)CanvasFormat.Auto);
    }

    public static void RestoreCanvasAfterSession()
    {
        // If no format has been recorded, the 1280 preset is restored.
        int aFormat = TTSettingsStore.GetInt(KeyCanvasDefaultFormat, (int)CanvasFormat._1280);
        switch ((CanvasFormat)aFormat)
        {
            // Auto only turns the flag back on; the width and aspect the host set stay in the
            // store.
            case CanvasFormat.Auto:
                SetSettingCanvasResolutionAuto(true);
                break;
            case CanvasFormat._1024:
                SetSettingCanvas(1024, 4f / 3);
                break;
            case CanvasFormat._1280:
                SetSettingCanvas(1280, 16f / 9);
                break;
            case CanvasFormat._1920:
                SetSettingCanvas(1920, 16f / 9);
                break;
            case CanvasFormat._3840:
                SetSettingCanvas(3840, 16f / 9);
                break;
            default:
                // Covers custom (-1) and any value without a case. The aspect comes from the
                // stored custom size; for example, 1280 × 720 gives 1280 / 720 ≈ 1.78.
                SetSettingCanvas(GetCanvasResolutionCustomWidth(), (float)GetCanvasResolutionCustomWidth() / GetCanvasResolutionCustomHeight());
                break;
        }
    }

    // Auto mode renders the canvas at the size of the main screen.
    public static Vector2 CalculateAutoCanvasResolution()
    {
        // While the screen has no size yet, the default 1280 × 720 is returned instead.
        if (Screen.width <= 0 || Screen.height <= 0)
        {
            return new Vector2(DefaultCanvasWidth, Mathf.Round(DefaultCanvasWidth / DefaultCanvasAspect));
        }
        return new Vector2(Screen.width, Screen.height);
    }

    #endregion

    #region Graphics and display

    public static bool GetSettingTransparentBackground()
    {
        return GetSetting(TTSetting.TransparentBackground);
    }

    public static AAType GetSettingAAType()
    {
        // The type is stored by its enum name. A value that does not parse falls back to MSAA;
        // note that Enum.TryParse also accepts a numeric string.
        return Enum.TryParse(TTSettingsStore.GetString(TTSetting.AAType.ToString()), out AAType aType) ? aType : AAType.MSAA;
    }

    public static void SetSettingAAType(AAType theType)
    {
        SetSetting(TTSetting.AAType, theType.ToString());
    }

    public static MSAAQuality GetSettingMSAAQuality()
    {
        return Enum.TryParse(TTSettingsStore.GetString(TTSetting.MSAAQuality.ToString()), out MSAAQuality aQuality) ? aQuality : MSAAQuality.x4;
    }

    public static void SetSettingMSAAQuality(MSAAQuality theQuality)
    {
        SetSetting(TTSetting.MSAAQuality, theQuality.ToString());
    }

    // The graphics device's largest sample count for a render texture of the screen's size.
    public static int GetMaxSupportedMSAA()
    {
        // The descriptor uses the screen's current size, so the answer can change when the window
        // is resized.
        return SystemInfo.GetRenderTextureSupportedMSAASampleCount(new RenderTextureDescriptor(Screen.width, Screen.height));
    }

    public static string GetSettingBackgroundColor()
    {
        return TTSettingsStore.GetString(TTSetting.BackgroundColor.ToString());
    }

    public static void SetSettingBackgroundColor(string theHexColor)
    {
        SetSetting(TTSetting.BackgroundColor, theHexColor);
    }

    public static int GetSettingExternalDisplayMode()
    {
        // -1 is returned while no mode has been stored.
        return TTSettingsStore.GetInt(TTSetting.ExternalDisplayMode.ToString(), -1);
    }

    public static void SetSettingExternalDisplayMode(int theMode)
    {
        SetSetting(TTSetting.ExternalDisplayMode, theMode);
    }

    public static string GetSettingExternalDisplayIdentity()
    {
        return TTSettingsStore.GetString(TTSetting.ExternalDisplayIdentity.ToString());
    }

    public static void SetSettingExternalDisplayIdentity(string theIdentity)
    {
        SetSetting(TTSetting.ExternalDisplayIdentity, theIdentity);
    }

    public static int GetSettingTargetFramerate()
    {
        return TTSettingsStore.GetInt(KeyTargetFrameRate, 60);
    }

    public static void SetSettingTargetFrameRate(int theFrameRate)
    {
        // Saved directly under a raw key, so no channel hears about a new frame rate.
        TTSettingsStore.SetInt(KeyTargetFrameRate, theFrameRate);
        TTSettingsStore.Save();
    }

    #endregion

    #region UI and input

    public static bool GetSettingLeftHanded()
    {
        return GetSetting(TTSetting.LeftHanded);
    }

    // Alpha of the pointer smoothing filter for drawn lines; 1 draws the raw input.
    public static float GetSettingLineFilter()
    {
        return TTSettingsStore.GetFloat(KeyLineFilter, 0.5f);
    }

    public static Dictionary<string, string> GetInputOverrides()
    {
        return TTSettingsStore.GetDict(TTSetting.InputOverrides.ToString());
    }

    #endregion

    #region Language

    // Stored as the ISO 639-1 code that LocalizationManager maps.
    public static SystemLanguage GetSettingLanguage()
    {
        return LocalizationManager.ISO639_1ToSystemLanguage(TTSettingsStore.GetString(TTSetting.Language.ToString(), "en"));
    }

    public static void SetLanguage(SystemLanguage theLanguage)
    {
        // The locale is selected before Commit, so subscribers to the channel already see the new
        // locale when it fires.
        bool aChanged = Write(TTSetting.Language, LocalizationManager.SystemLanguageToISO639_1(theLanguage));
        SelectLocale(theLanguage);
        Commit(TTSetting.Language, aChanged);
        EventLanguageChanged?.Invoke(theLanguage);
        // The language menu, told through the UI channel, may have chosen another locale.
        OnLocaleChanged(LocalizationSettings.SelectedLocale);
    }

    /// <summary>
    /// Makes the language's locale the selected one; a language without a locale gets English.
    /// </summary>
    internal static void SelectLocale(SystemLanguage theLanguage)
    {
        LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.GetLocale(new LocaleIdentifier(LocalizationManager.SystemLanguageToISO639_1(theLanguage)))
            ?? LocalizationSettings.AvailableLocales.GetLocale(new LocaleIdentifier("en"));
    }

    public static void OnLocaleChanged(Locale theLocale)
    {
        EventLocaleChanged?.Invoke(theLocale);
    }

    #endregion

    #region Network

    public static void SetSettingIsServer(bool theIsServer)
    {
        SetSetting(TTSetting.IsServer, theIsServer);
    }

    public static ServerRegion GetRegion()
    {
        // The stored int is cast without a range check; GetRegionAsString handles values outside
        // the list.
        return (ServerRegion)TTSettingsStore.GetInt(TTSetting.Region.ToString(), (int)ServerRegion.Europe);
    }

    // The region's name as PhotonManager keys its region codes.
    public static string GetRegionAsString()
    {
        int aRegion = (int)GetRegion();
        // For example, a stored 99 falls outside the list and gives the Europe name.
        return aRegion >= 0 && aRegion < itsRegionNames.Length ? itsRegionNames[aRegion] : itsRegionNames[(int)ServerRegion.Europe];
    }

    /// <summary>
    /// Smaller transfers show no banner: online, what is big enough for the cloud relay; on the
    /// LAN, a megabyte.
    /// </summary>
    public static int GetByteCountToShowTransferMessage(bool theUsingPhoton)
    {
        // On the LAN the threshold is 1024 × 1024 = 1,048,576 bytes.
        return theUsingPhoton ? TTCloudTransfer.MIN_CLOUD_TRANSFER_BYTES : 1024 * 1024;
    }

    // Empty means TTCloudTransfer's own default.
    public static string GetSettingCloudTransferWorkerUrl()
    {
        return TTSettingsStore.GetString(TTSetting.CloudTransferWorkerUrl.ToString());
    }

    public static bool GetSettingNetworkCaching()
    {
        return GetSetting(TTSetting.NetworkCaching);
    }

    public static void SetSettingNetworkCaching(bool theCaching)
    {
        SetSetting(TTSetting.NetworkCaching, theCaching);
    }

    public static float GetSettingNetworkSmoothingMinCutoff()
    {
        return TTSettingsStore.GetFloat(TTSetting.NetworkSmoothingMinCutoff.ToString(), 1f);
    }

    public static float GetSettingNetworkSmoothingBeta()
    {
        return TTSettingsStore.GetFloat(TTSetting.NetworkSmoothingBeta.ToString(), 0.007f);
    }

    // In milliseconds.
    public static float GetSettingNetworkSmoothingLookahead()
    {
        return TTSettingsStore.GetFloat(TTSetting.NetworkSmoothingLookahead.ToString(), 80f);
    }

    public static string GetSettingNetworkNickname()
    {
        return TTSettingsStore.GetString(KeyNetworkNickname);
    }

    public static void SetSettingNetworkNickname(string theName)
    {
        // Saved under a raw key with no notification; ClearSettingNetworkNickname deletes the key.
        SetRaw(KeyNetworkNickname, theName);
    }

    public static void ClearSettingNetworkNickname()
    {
        ClearRaw(KeyNetworkNickname);
    }

    public static string GetSettingGeneratedNickname()
    {
        return TTSettingsStore.GetString(KeyGeneratedNickname);
    }

    public static void SetSettingGeneratedNickname(string theName)
    {
        SetRaw(KeyGeneratedNickname, theName);
    }

    public static void ClearSettingGeneratedNickname()
    {
        ClearRaw(KeyGeneratedNickname);
    }

    #endregion

    #region Recording, animation and storage

    public static bool GetSettingIncludeAnimationPauses()
    {
        return GetSetting(TTSetting.IncludeAnimationPauses);
    }

    public static eVideoFramerate GetSettingVideoRecordingFramerate()
    {
        // Stored as the enum's int value; when nothing is stored, e30 is returned.
        return (eVideoFramerate)TTSettingsStore.GetInt(TTSetting.VideoRecordingFramerate.ToString(), (int)eVideoFramerate.e30);
    }

    public static void SetSettingVideoRecordingFramerate(eVideoFramerate theFramerate)
    {
        SetSetting(TTSetting.VideoRecordingFramerate, (int)theFramerate);
    }

    // In seconds.
    public static float GetSettingFixedRecordingLength()
    {
        return TTSettingsStore.GetFloat(TTSetting.FixedRecordingLength.ToString(), 60f);
    }

    public static void SetSettingFixedRecordingLength(float theSeconds)
    {
        SetSetting(TTSetting.FixedRecordingLength, theSeconds);
    }

    public static string GetSettingVideoCodec()
    {
        return TTSettingsStore.GetString(TTSetting.VideoCodec.ToString(), "H264");
    }

    public static void SetSettingVideoCodec(string theCodec)
    {
        SetSetting(TTSetting.VideoCodec, theCodec);
    }

    // Screenshots are written straight into it, so it is made on first use.
    public static string GetSettingSaveMediaLocation()
    {
        string aPath = TTSettingsStore.GetString(TTSetting.SaveMediaLocation.ToString(), Path.Combine(Application.persistentDataPath, "media"));
        // Runs on every read. CreateDirectory does nothing if the folder exists, and throws if the
        // stored path is not valid.
        Directory.CreateDirectory(aPath);
        return aPath;
    }

    public static void SetSettingSaveMediaLocation(string thePath)
    {
        SetSetting(TTSetting.SaveMediaLocation, thePath);
    }

    public static string GetSettingDeckSavePath()
    {
        // Unlike the media location, this folder is not created here.
        return TTSettingsStore.GetString(TTSetting.DeckSavePath.ToString(), Path.Combine(Application.persistentDataPath, "decks"));
    }

    public static void SetSettingDeckSavePath(string thePath)
    {
        SetSetting(TTSetting.DeckSavePath, thePath);
    }

    #endregion
}
