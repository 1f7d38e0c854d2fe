/*
 * Wraps lookups in the "General Localization Table" of Unity Localization and converts between
 * SystemLanguage values and language codes. Each lookup blocks on the asynchronous table request
 * until it finishes, then returns the string. A server region is first turned into a table key by
 * MapServerRegionToKey and then looked up like any other key. Locale-change listeners are added to
 * and removed from TTGlobals.EventLocaleChanged.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

public static class LocalizationManager
{
    /// <summary>
    /// Resolves the key for the currently selected locale; WaitForCompletion makes the asynchronous
    /// operation run synchronously, blocking the caller until the string is available.
    /// </summary>
    public static string GetLocalizedString(string key)
    {
        // The table name is written as a literal in both lookups, so renaming the table means
        // changing it here and in GetLocalizedStringFromLocale.
        string localizedString = LocalizationSettings.StringDatabase.GetLocalizedStringAsync("General Localization Table", key).WaitForCompletion();
        return localizedString;
    }
    
    /// <summary>
    /// Translates the region to its table key first, so adding a region needs both a case in
    /// MapServerRegionToKey and a matching table entry.
    /// </summary>
    public static string GetLocalizedString(ServerRegion serverRegion)
    {
        return GetLocalizedString(MapServerRegionToKey(serverRegion));
    }

    /// <summary>
    /// Performs the same table lookup as GetLocalizedString, but for the given locale instead of
    /// the selected one.
    /// </summary>
    public static string GetLocalizedStringFromLocale(string key, Locale locale)
    {
        string localizedString = LocalizationSettings.StringDatabase.GetLocalizedStringAsync("General Localization Table", key, locale).WaitForCompletion();
        return localizedString;
    }

    /// <summary>
    /// Adds the delegate to a shared static event; to remove the listener later, the same delegate
    /// instance must be passed to UnbindFromLocaleChanged.
    /// </summary>
    public static void BindToLocaleChanged(System.Action<Locale> action)
    {
        TTGlobals.EventLocaleChanged += action;
    }

    /// <summary>
    /// Removing a delegate that was never added leaves the event unchanged.
    /// </summary>
    public static void UnbindFromLocaleChanged(System.Action<Locale> action)
    {
        TTGlobals.EventLocaleChanged -= action;
    }

    /// <summary>
    /// Maps a SystemLanguage to a language code; the Chinese variants use the script tags zh-Hant
    /// and zh-Hans instead of a two-letter code, and SerboCroatian maps to sr.
    /// </summary>
    public static string SystemLanguageToISO639_1(SystemLanguage theLanguage)
    {
        switch(theLanguage)
        {
            case SystemLanguage.Afrikaans:      
                return "af";
            case SystemLanguage.Arabic:
                return "ar";
            case SystemLanguage.Basque:
                return "eu";
            case SystemLanguage.Belarusian:
                return "be";
            case SystemLanguage.Bulgarian:
                return "bg";
            case SystemLanguage.Catalan:
                return "ca";
            case SystemLanguage.Chinese:
                return "zh";
            case SystemLanguage.ChineseTraditional:
                return "zh-Hant";
            case SystemLanguage.ChineseSimplified:
                return "zh-Hans";
            case SystemLanguage.Czech:
                return "cs";
            case SystemLanguage.Danish:
                return "da";
            case SystemLanguage.Dutch:
                return "nl";
            case SystemLanguage.English:
                return "en";
            case SystemLanguage.Estonian:
                return "et";
            case SystemLanguage.Faroese:
                return "fo";
            case SystemLanguage.Finnish:
                return "fi";
            case SystemLanguage.French:
                return "fr";
            case SystemLanguage.German:
                return "de";
            case SystemLanguage.Greek:
                return "el";
            case SystemLanguage.Hebrew:
                return "he";
            case SystemLanguage.Hungarian:
                return "hu";
            case SystemLanguage.Icelandic:
                return "is";
            case SystemLanguage.Indonesian:
                return "id";
            case SystemLanguage.Italian:
                return "it";
            case SystemLanguage.Japanese:
                return "ja";
            case SystemLanguage.Korean:
                return "ko";
            case SystemLanguage.Latvian:
                return "lv";
            case SystemLanguage.Lithuanian:
                return "lt";
            case SystemLanguage.Norwegian:
                return "no";
            case SystemLanguage.Polish:
                return "pl";
            case SystemLanguage.Portuguese:
                return "pt";
            case SystemLanguage.Romanian:
                return "ro";
            case SystemLanguage.Russian:
                return "ru";
            case SystemLanguage.SerboCroatian:
                return "sr";
            case SystemLanguage.Slovak:
                return "sk";
            case SystemLanguage.Slovenian:
                return "sl";
            case SystemLanguage.Spanish:
                return "es";
            case SystemLanguage.Swedish:
                return "sv";
            case SystemLanguage.Thai:
                return "th";
            case SystemLanguage.Turkish:
                return "tr";
            case SystemLanguage.Ukrainian:
                return "uk";
            case SystemLanguage.Vietnamese:
                return "vi";
            default:        // for all unsupported languages return english as default
                return "en";
        }       
    }

    /// <summary>
    /// Inverse of SystemLanguageToISO639_1: each code produced there maps back to the same
    /// language, so every listed language survives a round trip. Matching is exact and
    /// case-sensitive, so "EN" or "en-US" fall through to English, and SystemLanguage.Unknown
    /// becomes "en" and then English.
    /// </summary>
    public static SystemLanguage ISO639_1ToSystemLanguage(string theLanguage)
    {
        switch(theLanguage)
        {
            case "af": return SystemLanguage.Afrikaans;
            case "ar": return SystemLanguage.Arabic;
            case "eu": return SystemLanguage.Basque;
            case "be": return SystemLanguage.Belarusian;
            case "bg": return SystemLanguage.Bulgarian;
            case "ca": return SystemLanguage.Catalan;
            case "zh": return SystemLanguage.Chinese;
            case "zh-Hant": return SystemLanguage.ChineseTraditional;
            case "zh-Hans": return SystemLanguage.ChineseSimplified;
            case "cs": return SystemLanguage.Czech;
            case "da": return SystemLanguage.Danish;
            case "nl": return SystemLanguage.Dutch;
            case "en": return SystemLanguage.English;
            case "et": return SystemLanguage.Estonian;
            case "fo": return SystemLanguage.Faroese;
            case "fi": return SystemLanguage.Finnish;
            case "fr": return SystemLanguage.French;
            case "de": return SystemLanguage.German;
            case "el": return SystemLanguage.Greek;
            case "he": return SystemLanguage.Hebrew;
            case "hu": return SystemLanguage.Hungarian;
            case "is": return SystemLanguage.Icelandic;
            case "id": return SystemLanguage.Indonesian;
            case "it": return SystemLanguage.Italian;
            case "ja": return SystemLanguage.Japanese;
            case "ko": return SystemLanguage.Korean;
            case "lv": return SystemLanguage.Latvian;
            case "lt": return SystemLanguage.Lithuanian;
            case "no": return SystemLanguage.Norwegian;
            case "pl": return SystemLanguage.Polish;
            case "pt": return SystemLanguage.Portuguese;
            case "ro": return SystemLanguage.Romanian;
            case "ru": return SystemLanguage.Russian;
            case "sr": return SystemLanguage.SerboCroatian;
            case "sk": return SystemLanguage.Slovak;
            case "sl": return SystemLanguage.Slovenian;
            case "es": return SystemLanguage.Spanish;
            case "sv": return SystemLanguage.Swedish;
            case "th": return SystemLanguage.Thai;
            case "tr": return SystemLanguage.Turkish;
            case "uk": return SystemLanguage.Ukrainian;
            case "vi": return SystemLanguage.Vietnamese;
            default:   return SystemLanguage.English; // Default fallback
        }
    }

    /// <summary>
    /// Builds each table key as "M_" plus the region's display name, including commas and spaces;
    /// CanadaEast, for example, becomes "M_Canada, East". The table keys must match these strings
    /// exactly.
    /// </summary>
    public static string MapServerRegionToKey(ServerRegion serverRegion)
    {
        switch (serverRegion)
        {
            case ServerRegion.Asia:
                return "M_Asia";
            case ServerRegion.Australia:
                return "M_Australia";
            case ServerRegion.CanadaEast:
                return "M_Canada, East";
            case ServerRegion.Europe:
                return "M_Europe";
            case ServerRegion.India:
                return "M_India";
            case ServerRegion.Japan:
                return "M_Japan";
            case ServerRegion.Russia:
                return "M_Russia";
            case ServerRegion.RussiaEast:
                return "M_Russia, East";
            case ServerRegion.SouthAmerica:
                return "M_South America";
            case ServerRegion.SouthKorea:
                return "M_South Korea";
            case ServerRegion.USAEast:
                return "M_USA, East";
            case ServerRegion.USAWest:
                return "M_USA, West";
            // A region without a case here gets an empty key.
            default:
                return "";
        }
    }}
