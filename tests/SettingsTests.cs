/*
 * Drives settings through TTCommandLine and TTGlobals, then reloads the settings store to check
 * what persists in settings.json and what the program reports afterwards. Each test points the
 * data directory variable at its own temporary directory. The constructor and Dispose both call
 * Fresh, which clears the test purchase flag, PlayerPrefs and the settings files and then reloads.
 * Dispose also restores the variable, resets every command-line argument and selects English,
 * since these are static state shared across the Engine collection. TTSettingsStore is found by
 * name, and its public static methods are called by reflection through Store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Localization.Settings;
using Xunit;

// Settings, command line, language and the Pro check, through TTCommandLine and TTGlobals as the
// program calls them. Each test starts and ends with no settings.json, as a fresh install.
[Collection("Engine")]
public class SettingsTests : IDisposable
{
    /// <summary>
    /// Looked up by name in the assembly that holds TTGlobals.
    /// </summary>
    static readonly Type itsStore = typeof(TTGlobals).Assembly.GetType("TTSettingsStore");

    /// <summary>
    /// Sixteen languages; the language test sets them in this order and expects the last one,
    /// Ukrainian, after a reload.
    /// </summary>
    static readonly SystemLanguage[] itsMenuLanguages =
    {
        SystemLanguage.English, SystemLanguage.French, SystemLanguage.German, SystemLanguage.Italian,
        SystemLanguage.Spanish, SystemLanguage.Portuguese, SystemLanguage.ChineseTraditional, SystemLanguage.Arabic,
        SystemLanguage.Danish, SystemLanguage.Dutch, SystemLanguage.Finnish, SystemLanguage.Japanese,
        SystemLanguage.Korean, SystemLanguage.Russian, SystemLanguage.Turkish, SystemLanguage.Ukrainian
    };

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory name.
    /// </summary>
    readonly string itsDataDir = Path.Combine(Path.GetTempPath(), "velreno-settings-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Kept so Dispose can put the variable back as it was before the test.
    /// </summary>
    readonly string itsOldDataDir = Environment.GetEnvironmentVariable(Application.DataDirVariable);

    /// <summary>
    /// Recomputed on every use, so it follows the data directory in effect at that moment.
    /// </summary>
    static string SettingsPath => Path.Combine(Application.persistentDataPath, "settings.json");

    public SettingsTests()
    {
        // Set before Fresh, so the first cleanup and reload already run against the test's
        // directory.
        Environment.SetEnvironmentVariable(Application.DataDirVariable, itsDataDir);
        Fresh();
    }

    public void Dispose()
    {
        Fresh();
        Environment.SetEnvironmentVariable(Application.DataDirVariable, itsOldDataDir);
        Directory.Delete(itsDataDir, true);
        foreach (eCommandLineArgs aArg in Enum.GetValues(typeof(eCommandLineArgs)))
        {
            // Every command-line argument goes back to its off value: the host name to an empty
            // string, all others to false.
            TTGlobals.SetCommandLineArg(aArg, aArg == eCommandLineArgs.eHostName ? (object)string.Empty : false);
        }
        LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.GetLocale(new UnityEngine.Localization.LocaleIdentifier("en"));
    }

    static void Fresh()
    {
        // Clears the test purchase, then PlayerPrefs, so no earlier test's values can be imported
        // on the reload below.
        StoreStandIn.SetPurchasedForTest(false);
        PlayerPrefs.DeleteAll();
        // The .tmp and .bad siblings go too; File.Delete does not throw when the file is absent.
        foreach (string aFile in new[] { SettingsPath, SettingsPath + ".tmp", SettingsPath + ".bad" })
        {
            File.Delete(aFile);
        }
        Reload();
    }

    // What the next program start sees: the store forgets what it holds and reads the file again.
    static void Reload()
    {
        TestBoot.ForgetSettings();
    }

    static object Store(string theMethod, params object[] theArgs)
    {
        // Invokes a public static store method by name; the result is boxed, so callers cast it.
        return itsStore.GetMethod(theMethod, BindingFlags.Static | BindingFlags.Public).Invoke(null, theArgs);
    }

    static JObject SavedSettings()
    {
        // Returns the "settings" object of the saved file; other top-level entries are
        // "schemaVersion" and "secure".
        return (JObject)JObject.Parse(File.ReadAllText(SettingsPath))["settings"];
    }

    [Fact]
    public void CommandLineResolutionSetsTheCanvasAndIsSaved()
    {
        TTCommandLine.Apply(TTCommandLine.Parse(new[] { "-r", "1280x720" }));

        Assert.Equal(1280, TTGlobals.GetSettingCanvasResolution());
        // Only the aspect is kept, not the height: 1280 / (1280 / 720) gives back 720 after
        // rounding.
        Assert.Equal(720, Mathf.RoundToInt(1280 / TTGlobals.GetSettingCanvasAspect()));
        // An explicit resolution turns automatic resolution off.
        Assert.False(TTGlobals.GetSettingCanvasResolutionAuto());
        JObject aSaved = SavedSettings();
        Assert.Equal(1280, (int)aSaved["CanvasResolution"]);
        Assert.Equal(1280, (int)aSaved["CanvasResolutionCustomWidth"]);
        Assert.Equal(720, (int)aSaved["CanvasResolutionCustomHeight"]);

        Reload();
        Assert.Equal(1280, TTGlobals.GetSettingCanvasResolution());
        Assert.Equal(720, TTGlobals.GetCanvasResolutionCustomHeight());
    }

    [Theory]
    [InlineData("10x10", "out of range")]
    [InlineData("abc", "expects")]
    public void MalformedResolutionIsIgnoredWithItsWarning(string theValue, string theWarning)
    {
        TTCommandLine.ParseResult aResult = TTCommandLine.Parse(new[] { "-r", theValue });
        // Output captures what Apply prints, including the summary line checked below.
        string aOutput = TestBoot.Output(() => TTCommandLine.Apply(aResult));

        Assert.False(aResult.HasCanvasResolution);
        // "10x10" is read but out of range, while "abc" is not in width-by-height form; each gives
        // its own warning text.
        Assert.Contains(aResult.Warnings, theLine => theLine.Contains(theWarning));
        Assert.Contains("[TTCommandLine] -r", aOutput);
        Assert.Contains("r=none", aOutput);
        // The rejected value must not reach the settings.
        Assert.False(TTGlobals.HasSetting(TTSetting.CanvasResolution));
    }

    [Fact]
    public void SwitchesAreRecordedAndSummed()
    {
        // The summary lists the switches in the order v p f h s r, not the order given; "Stage" is
        // the value of -h.
        string aOutput = TestBoot.Output(() => TTCommandLine.Apply(TTCommandLine.Parse(new[] { "-f", "-v", "-s", "-h", "Stage", "-p" })));

        Assert.True((bool)TTGlobals.GetCommandLineArg(eCommandLineArgs.eStartFullscreen));
        Assert.False(TTGlobals.GetSetting(TTSetting.ShowWelcomeScreen));
        Assert.True(TTGlobals.GetSetting(TTSetting.EnableViewports));
        Assert.True((bool)TTGlobals.GetCommandLineArg(eCommandLineArgs.eStartSpout));
        Assert.True((bool)TTGlobals.GetCommandLineArg(eCommandLineArgs.eStartAsHost));
        Assert.Equal("Stage", (string)TTGlobals.GetCommandLineArg(eCommandLineArgs.eHostName));
        Assert.False((bool)TTGlobals.GetCommandLineArg(eCommandLineArgs.eStartOnlineSession));
        Assert.True((bool)TTGlobals.GetCommandLineArg(eCommandLineArgs.eIsPro));
        Assert.Contains("v=True p=True f=True h=True(name='Stage', online=False, public=False) s=True r=none", aOutput);

        // Only the two settings changed by the switches are checked after the reload, since the
        // command-line arguments live outside the store.
        Reload();
        Assert.True(TTGlobals.GetSetting(TTSetting.EnableViewports));
        Assert.False(TTGlobals.GetSetting(TTSetting.ShowWelcomeScreen));
    }

    [Fact]
    public void SettingsPersistAcrossAStart()
    {
        // Fresh-install defaults.
        Assert.False(TTGlobals.GetSetting(TTSetting.LeftHanded));
        Assert.True(TTGlobals.GetSetting(TTSetting.UseLagacyUI));

        TTGlobals.SetSetting(TTSetting.LeftHanded, true);
        TTGlobals.SetSetting(TTSetting.UseLagacyUI, false);
        TTGlobals.SetSettingFixedRecordingLength(95.5f);
        TTGlobals.SetSettingVideoCodec("HEVC");
        TTGlobals.SetSettingVideoRecordingFramerate(eVideoFramerate.e25);
        TTGlobals.SetSettingNetworkNickname("Ann");
        // The worker URL defaults to an empty string until it is set.
        Assert.Equal("", TTGlobals.GetSettingCloudTransferWorkerUrl());
        TTGlobals.SetSetting(TTSetting.CloudTransferWorkerUrl, "http://127.0.0.1:8123");

        Reload();
        Assert.True(TTGlobals.GetSettingLeftHanded());
        Assert.False(TTGlobals.GetSetting(TTSetting.UseLagacyUI, 1));
        Assert.Equal(95.5f, TTGlobals.GetSettingFixedRecordingLength());
        Assert.Equal("HEVC", TTGlobals.GetSettingVideoCodec());
        Assert.Equal(eVideoFramerate.e25, TTGlobals.GetSettingVideoRecordingFramerate());
        Assert.Equal("Ann", TTGlobals.GetSettingNetworkNickname());
        Assert.Equal("http://127.0.0.1:8123", TTGlobals.GetSettingCloudTransferWorkerUrl());
        // Boolean settings are saved as the integers 1 and 0.
        Assert.Equal(1, (int)SavedSettings()["LeftHanded"]);
    }

    [Fact]
    public void ChannelSubscribersAreToldOfChanges()
    {
        List<TTSetting> aUI = new List<TTSetting>();
        List<TTSetting> aGraphics = new List<TTSetting>();
        Action<TTSetting> aHandleUI = aUI.Add;
        Action<TTSetting> aHandleGraphics = aGraphics.Add;
        TTGlobals.UI.Subscribe(aHandleUI);
        // UI hears every setting, while Graphics is limited to CanvasResolution.
        TTGlobals.Graphics.Subscribe(aHandleGraphics, TTSetting.CanvasResolution);
        try
        {
            TTGlobals.SetSetting(TTSetting.LeftHanded, true);
            // Setting the same value again sends no second notice: UI ends up with a single
            // LeftHanded.
            TTGlobals.SetSetting(TTSetting.LeftHanded, true);
            TTGlobals.SetSettingCanvas(1024, 4f / 3);
            // TransparentBackground reaches neither list, and the canvas change reaches only
            // Graphics.
            TTGlobals.SetSetting(TTSetting.TransparentBackground, true);
        }
        finally
        {
            // Unsubscribed in finally, because the channels are static and would otherwise feed
            // later tests.
            TTGlobals.UI.Unsubscribe(aHandleUI);
            TTGlobals.Graphics.Unsubscribe(aHandleGraphics);
        }
        Assert.Equal(new[] { TTSetting.LeftHanded }, aUI);
        Assert.Equal(new[] { TTSetting.CanvasResolution }, aGraphics);
    }

    [Fact]
    public void LanguageSwitchSelectsTheLocaleAndTellsItsListeners()
    {
        List<SystemLanguage> aLanguages = new List<SystemLanguage>();
        List<string> aLocales = new List<string>();
        Action<SystemLanguage> aHandleLanguage = aLanguages.Add;
        Action<UnityEngine.Localization.Locale> aHandleLocale = theLocale => aLocales.Add(theLocale.Identifier.Code);
        TTGlobals.EventLanguageChanged += aHandleLanguage;
        LocalizationManager.BindToLocaleChanged(aHandleLocale);
        try
        {
            TTGlobals.SetLanguage(SystemLanguage.German);
        }
        finally
        {
            TTGlobals.EventLanguageChanged -= aHandleLanguage;
            LocalizationManager.UnbindFromLocaleChanged(aHandleLocale);
        }

        Assert.Equal(SystemLanguage.German, TTGlobals.GetSettingLanguage());
        Assert.Equal("de", LocalizationSettings.SelectedLocale.Identifier.Code);
        Assert.Equal(new[] { SystemLanguage.German }, aLanguages);
        Assert.Equal(new[] { "de" }, aLocales);
        // The table ships in English; other locales fall back to it.
        Assert.Equal("Europe", LocalizationManager.GetLocalizedString(ServerRegion.Europe));

        // Each menu language must be settable and leave a locale selected.
        foreach (SystemLanguage aLanguage in itsMenuLanguages)
        {
            TTGlobals.SetLanguage(aLanguage);
            Assert.Equal(aLanguage, TTGlobals.GetSettingLanguage());
            Assert.NotNull(LocalizationSettings.SelectedLocale);
        }
        Reload();
        // The last language set persists across the reload.
        Assert.Equal(SystemLanguage.Ukrainian, TTGlobals.GetSettingLanguage());
    }

    [Fact]
    public void ProStaysClosedWithoutAPurchase()
    {
        Assert.False(TTGlobals.GetIsPro());
        Assert.False(TTProductIdentity.HasProEntitlement);
        Assert.False(TTProductIdentity.ShowProUI);
        Assert.False(TTProductIdentity.HasDebugConsole);
        Assert.False(TTGlobals.GetSetting(TTSetting.PurchasedPro));

        // Without a purchase, setting IsPro, PurchasedPro and the -p switch all leave Pro closed,
        // and both settings still read back false.
        TTGlobals.SetSetting(TTSetting.IsPro, true);
        TTGlobals.SetSetting(TTSetting.PurchasedPro, true);
        TTCommandLine.Apply(TTCommandLine.Parse(new[] { "-p" }));
        Assert.False(TTGlobals.GetIsPro());
        Assert.False(TTProductIdentity.HasProEntitlement);
        Assert.False(TTGlobals.GetSetting(TTSetting.IsPro, false));
        Assert.False(TTGlobals.GetSetting(TTSetting.PurchasedPro, 0));

        // The test's own purchase: then the buyer's IsPro switch opens Pro, and only while bought.
        StoreStandIn.SetPurchasedForTest(true);
        // The purchase alone does not open Pro; IsPro must also be set.
        Assert.False(TTGlobals.GetIsPro());
        TTGlobals.SetSetting(TTSetting.IsPro, true);
        Assert.True(TTProductIdentity.HasProEntitlement);
        StoreStandIn.SetPurchasedForTest(false);
        // Withdrawing the purchase closes Pro again even though IsPro stays set.
        Assert.False(TTProductIdentity.HasProEntitlement);
    }

    [Fact]
    public void StoreSavesAtomically()
    {
        // A leftover .tmp file must neither block saving nor survive it.
        File.WriteAllText(SettingsPath + ".tmp", "left over from a crash");
        TTGlobals.SetSetting(TTSetting.PencilMode, true);
        TTGlobals.SetSetting(TTSetting.PencilMode, false);

        Assert.False(File.Exists(SettingsPath + ".tmp"));
        JObject aFile = JObject.Parse(File.ReadAllText(SettingsPath));
        Assert.Equal(1, (int)aFile["schemaVersion"]);
        // The file holds the last value written, alongside schema version 1 and a non-empty secure
        // section.
        Assert.Equal(0, (int)aFile["settings"]["PencilMode"]);
        Assert.False(string.IsNullOrEmpty((string)aFile["secure"]));
    }

    [Fact]
    public void PlayerPrefsAreImportedOnce()
    {
        // PlayerPrefs are read on a reload when no settings.json exists yet.
        PlayerPrefs.SetInt("LeftHanded", 1);
        PlayerPrefs.SetString("Language", "de");
        PlayerPrefs.SetInt("IsPro", 1);
        Reload();

        Assert.True(TTGlobals.GetSetting(TTSetting.LeftHanded));
        Assert.Equal(SystemLanguage.German, TTGlobals.GetSettingLanguage());
        // IsPro is carried into the store, yet TTGlobals still reports no Pro without a purchase.
        Assert.True((bool)Store("GetIsPro"));
        Assert.False(TTGlobals.GetIsPro());
        // The import writes settings.json, so later reloads read the file.
        Assert.True(File.Exists(SettingsPath));

        // Once the file exists, PlayerPrefs changes are ignored: LeftHanded stays true.
        PlayerPrefs.SetInt("LeftHanded", 0);
        Reload();
        Assert.True(TTGlobals.GetSetting(TTSetting.LeftHanded));
    }

    [Fact]
    public void TamperedSecureSectionResetsPro()
    {
        Store("SetIsPro", true);
        Store("SetPurchasedPro", true);
        // Saved directly, so the Pro flags are written to the secure section.
        Store("Save");
        Reload();
        Assert.True((bool)Store("GetIsPro"));

        JObject aFile = JObject.Parse(File.ReadAllText(SettingsPath));
        byte[] aSecure = Convert.FromBase64String((string)aFile["secure"]);
        // Flipping the lowest bit of the first decoded byte is enough to make the reload reset
        // both Pro flags.
        aSecure[0] ^= 1;
        aFile["secure"] = Convert.ToBase64String(aSecure);
        File.WriteAllText(SettingsPath, aFile.ToString());
        Reload();

        Assert.False((bool)Store("GetIsPro"));
        Assert.False((bool)Store("GetPurchasedPro"));
    }

    [Fact]
    public void ChannelSubscribesUnsubscribesAndFires()
    {
        TTSettingChannel aChannel = new TTSettingChannel();
        // Fire is non-public and can only be called through reflection.
        MethodInfo aFire = typeof(TTSettingChannel).GetMethod("Fire", BindingFlags.Instance | BindingFlags.NonPublic);
        List<string> aHeard = new List<string>();
        Action<TTSetting> aAll = theSetting => aHeard.Add("all:" + theSetting);
        Action<TTSetting> aOnly = theSetting => aHeard.Add("only:" + theSetting);
        Action<TTSetting> aExcept = theSetting => aHeard.Add("except:" + theSetting);
        // Declared first so the lambda can refer to itself and unsubscribe during its own call.
        Action<TTSetting> aOnce = null;
        aOnce = theSetting => { aHeard.Add("once:" + theSetting); aChannel.Unsubscribe(aOnce); };
        aChannel.Subscribe(aAll);
        aChannel.Subscribe(aOnly, TTSetting.LeftHanded);
        aChannel.SubscribeExcept(aExcept, TTSetting.LeftHanded);
        aChannel.Subscribe(aOnce);

        aFire.Invoke(aChannel, new object[] { TTSetting.LeftHanded });
        aFire.Invoke(aChannel, new object[] { TTSetting.UseLagacyUI });
        aChannel.Unsubscribe(aAll);
        aFire.Invoke(aChannel, new object[] { TTSetting.PencilMode });

        // Within one fire, handlers run in subscription order. "only" hears just LeftHanded,
        // "except" hears everything but LeftHanded, "once" hears one fire, and after its removal
        // "all" hears nothing.
        Assert.Equal(new[]
        {
            "all:LeftHanded", "only:LeftHanded", "once:LeftHanded",
            "all:UseLagacyUI", "except:UseLagacyUI",
            "except:PencilMode"
        }, aHeard);
    }

    [Fact]
    public void LanguageCodesMapBothWays()
    {
        foreach (SystemLanguage aLanguage in itsMenuLanguages)
        {
            // Each menu language survives a round trip through its code.
            Assert.Equal(aLanguage, LocalizationManager.ISO639_1ToSystemLanguage(LocalizationManager.SystemLanguageToISO639_1(aLanguage)));
        }
        // Traditional Chinese maps to a script-tagged code rather than a two-letter one.
        Assert.Equal("zh-Hant", LocalizationManager.SystemLanguageToISO639_1(SystemLanguage.ChineseTraditional));
        Assert.Equal(SystemLanguage.English, LocalizationManager.ISO639_1ToSystemLanguage("EN"));
        // Upper-case codes and codes with a region suffix map to the same language.
        Assert.Equal(SystemLanguage.English, LocalizationManager.ISO639_1ToSystemLanguage("en-US"));
    }
}
