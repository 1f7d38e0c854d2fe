// Stand-in for UnityEngine.PlayerPrefs: kept in playerprefs.json under Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static partial class PlayerPrefs
    {
        static Dictionary<string, JsonElement> sValues;
        static string sLoadedFrom;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "playerprefs.json"); } }

        static Dictionary<string, JsonElement> Values
        {
            get
            {
                string aPath = FilePath;
                if (sValues != null && sLoadedFrom == aPath) return sValues;
                sLoadedFrom = aPath;
                sValues = new Dictionary<string, JsonElement>();
                if (File.Exists(aPath))
                {
                    try { sValues = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(aPath)) ?? sValues; }
                    catch (JsonException anException) { Debug.LogWarning("PlayerPrefs: unreadable " + aPath + ": " + anException.Message); }
                }
                return sValues;
            }
        }

        static void Set(string theKey, object theValue)
        {
            Values[theKey] = JsonSerializer.SerializeToElement(theValue);
            // Every change is written to the file at once. Unity keeps changes until
            // PlayerPrefs.Save or quitting. Save is private here, so a call to PlayerPrefs.Save
            // from outside will not compile.
            Save();
        }

        public static bool HasKey(string key) { return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { if (Values.Remove(key)) Save(); }
        public static void DeleteAll() { Values.Clear(); Save(); }
        static void Save() { File.WriteAllText(FilePath, JsonSerializer.Serialize(Values)); }

        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value); }

        // Like Unity, a key of another type reads as the default.
        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int defaultValue)
        {
            return Values.TryGetValue(key, out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int v) ? v : defaultValue;
        }
        public static float GetFloat(string key) { return GetFloat(key, 0f); }
        public static float GetFloat(string key, float defaultValue)
        {
            return Values.TryGetValue(key, out JsonElement e) && e.ValueKind == JsonValueKind.Number ? e.GetSingle() : defaultValue;
        }
        public static string GetString(string key) { return GetString(key, ""); }
        public static string GetString(string key, string defaultValue)
        {
            return Values.TryGetValue(key, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() : defaultValue;
        }

        internal static void Reset() { sValues = null; sLoadedFrom = null; }
    }
}
