/*
 * Persists settings as a JSON file in the application's persistent data folder, holding them in
 * memory as a dictionary of JSON tokens plus two Pro flags kept in an encrypted section. Each
 * public accessor and mutator calls EnsureLoaded first. That call reads the file once per run or,
 * when the file is missing or unreadable, imports legacy PlayerPrefs values. Setters only change
 * memory and raise a dirty flag, and nothing is written until Save or FlushIfDirty calls
 * WriteFile, which serializes to a temp file and swaps it into place. The secure section is
 * AES-CBC encrypted with a key derived once through PBKDF2 and cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

// settings.json backend replacing PlayerPrefs. Save is atomic (temp + Replace);
// purchasedPro/isPro live in the AES-protected "secure" section.
// First load imports PlayerPrefs once (non-destructive).
internal static class TTSettingsStore
{
    /// <summary>
    /// Written into every saved file; a loaded file with a higher number triggers
    /// GuardAgainstDowngrade.
    /// </summary>
    const int CurrentSchemaVersion = 1;
    const string FileName = "settings.json";

    /// <summary>
    /// Passphrase and salt feed DeriveKey; changing either makes previously saved secure sections
    /// fail to decrypt, which DecryptSecure turns into both Pro flags false.
    /// </summary>
    const string SecurePassphrase = "PLACEHOLDER_PASSPHRASE";
    const string SecureSalt = "PLACEHOLDER_SALT";
    /// <summary>
    /// The iteration count is part of key derivation, so changing it has the same effect on
    /// existing files as changing the passphrase.
    /// </summary>
    const int PbkdfIterations = 100000;

    /// <summary>
    /// The path is built on first use and then reused from _path.
    /// </summary>
    static string Path_ => _path ?? (_path = System.IO.Path.Combine(Application.persistentDataPath, FileName));

    /// <summary>
    /// Keys are TTSetting names or raw legacy keys; values are JSON tokens so ints, floats, strings
    /// and dictionaries share one map. Null until EnsureLoaded runs.
    /// </summary>
    static Dictionary<string, JToken> _cache;
    static bool _purchasedPro;
    static bool _isPro;
    /// <summary>
    /// Set at the start of loading, so a load that fails still counts as done and is not retried in
    /// the same run.
    /// </summary>
    static bool _loaded;
    /// <summary>
    /// True while memory holds changes not yet written; cleared only after a successful WriteFile
    /// or by DeleteAll.
    /// </summary>
    static bool _dirty;
    static string _path;
    /// <summary>
    /// Holds the 32-byte AES key after its first derivation.
    /// </summary>
    static byte[] _derivedKey;

    // Schema v1: every TTSetting (keyed by enum name) plus the raw string keys imported below.
    [Serializable]
    class SettingsFile
    {
        [JsonProperty("schemaVersion")] public int SchemaVersion = CurrentSchemaVersion;
        [JsonProperty("settings")] public Dictionary<string, JToken> Settings = new Dictionary<string, JToken>();
        [JsonProperty("secure")] public string Secure;   // base64(iv + AES-CBC-PKCS7) of SecureData
    }

    /// <summary>
    /// Plaintext shape of the secure section: serialized to JSON, then encrypted into
    /// SettingsFile.Secure.
    /// </summary>
    [Serializable]
    class SecureData
    {
        [JsonProperty("purchasedPro")] public bool PurchasedPro;
        [JsonProperty("isPro")] public bool IsPro;
    }

    // Settings imported from PlayerPrefs as float or string; all others are imported as int.
    static readonly HashSet<TTSetting> FloatSettings = new HashSet<TTSetting>
    {
        TTSetting.CanvasAspect,
        TTSetting.FixedRecordingLength,
        TTSetting.MaxLayerScale,
        TTSetting.MinLayerScale,
        TTSetting.DynamicResolutionTargetMs,
        TTSetting.NetworkSmoothingMinCutoff,
        TTSetting.NetworkSmoothingBeta,
        TTSetting.NetworkSmoothingLookahead
    };

    /// <summary>
    /// Settings in neither set are read from PlayerPrefs as int and stored as long.
    /// </summary>
    static readonly HashSet<TTSetting> StringSettings = new HashSet<TTSetting>
    {
        TTSetting.Language,
        TTSetting.VideoCodec,
        TTSetting.ExternalDisplayIdentity,
        TTSetting.SaveMediaLocation,
        TTSetting.DeckSavePath,
        TTSetting.ScreenshotSavePath,
        TTSetting.VideoSavePath,
        TTSetting.ServerNameInput,
        TTSetting.CloudTransferWorkerUrl,
        TTSetting.AAType,
        TTSetting.MSAAQuality,
        TTSetting.BackgroundColor
    };

    /// <summary>
    /// Forces the initial load; calling it again has no further effect.
    /// </summary>
    public static void Load()
    {
        EnsureLoaded();
    }

    static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }
        // The flag is set before any I/O, so an exception below does not cause repeated load
        // attempts.
        _loaded = true;

        _cache = new Dictionary<string, JToken>();
        _purchasedPro = false;
        _isPro = false;

        try
        {
            // First run without a file: import PlayerPrefs and try to write at once; if that write
            // fails the store stays dirty so a later Save or FlushIfDirty retries.
            if (!File.Exists(Path_))
            {
                ImportFromPlayerPrefs();
                _dirty = true;
                if (WriteFile())
                {
                    _dirty = false;
                }
                return;
            }

            string json = File.ReadAllText(Path_);
            // JSON that deserializes to null is replaced by a default SettingsFile.
            SettingsFile file = JsonConvert.DeserializeObject<SettingsFile>(json) ?? new SettingsFile();
            GuardAgainstDowngrade(file);
            // The backup of a newer-schema file happens before migrations and before any later
            // write can overwrite it.
            RunMigrations(file);

            // A missing settings object becomes an empty map; the secure blob is decoded
            // separately into the two Pro flags.
            _cache = file.Settings ?? new Dictionary<string, JToken>();
            DecryptSecure(file.Secure);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[TTSettingsStore] Failed to load " + Path_ + ": " + ex.Message + ". Re-importing from PlayerPrefs.");
            // The unreadable file is copied aside before the PlayerPrefs import; marking the store
            // dirty lets the next save replace it.
            PreserveCorruptFile();
            _cache = new Dictionary<string, JToken>();
            _purchasedPro = false;
            _isPro = false;
            ImportFromPlayerPrefs();
            _dirty = true;
        }
    }

    // A settings.json written by a newer schema is kept aside ONCE before being rewritten as our current schema,
    // so a deliberately run older build cannot destroy data it might not understand. No-op for current/older files.
    static void GuardAgainstDowngrade(SettingsFile file)
    {
        if (file == null || file.SchemaVersion <= CurrentSchemaVersion)
        {
            return;
        }
        try
        {
            // The backup name carries the newer version, e.g. settings.json.v2.bak; an existing
            // backup is never overwritten, so only the first copy for that version is kept.
            string backup = Path_ + ".v" + file.SchemaVersion + ".bak";
            if (!File.Exists(backup))
            {
                File.Copy(Path_, backup);
                Debug.LogWarning("[TTSettingsStore] settings.json schemaVersion " + file.SchemaVersion + " > supported " + CurrentSchemaVersion + " (downgrade). Backed up to " + backup + " before rewriting as v" + CurrentSchemaVersion + ".");
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[TTSettingsStore] Failed to back up newer-schema settings: " + ex.Message);
        }
    }

    // Keep an unreadable file aside (best-effort) before the corrupt-file path overwrites it with PlayerPrefs defaults.
    static void PreserveCorruptFile()
    {
        try
        {
            if (!File.Exists(Path_))
            {
                return;
            }
            string bad = Path_ + ".bad";
            // Overwrites any earlier .bad copy, so only the latest unreadable file is kept.
            File.Copy(Path_, bad, true);
            Debug.LogWarning("[TTSettingsStore] Preserved corrupt settings file to " + bad + " for diagnosis.");
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[TTSettingsStore] Failed to preserve corrupt settings file: " + ex.Message);
        }
    }

    // Schema v1 needs no migrations.
    static void RunMigrations(SettingsFile file)
    {
    }

    /// <summary>
    /// Only sets the flag; the write waits for FlushIfDirty or Save.
    /// </summary>
    public static void MarkDirty()
    {
        _dirty = true;
    }

    public static void FlushIfDirty()
    {
        // Unlike Save, this does not trigger a load: if nothing was loaded there is nothing to
        // write.
        if (!_loaded || !_dirty)
        {
            return;
        }
        if (WriteFile())
        {
            _dirty = false;
        }
    }

    // Explicit save; writes only when there are unsaved changes.
    public static void Save()
    {
        // Loading first means a Save early in a run can still write data imported from
        // PlayerPrefs.
        EnsureLoaded();
        if (!_dirty)
        {
            return;
        }
        if (WriteFile())
        {
            _dirty = false;
        }
    }

    static bool WriteFile()
    {
        try
        {
            // The whole cache and a freshly encrypted secure section are written each time; the IV
            // is new on each write, so the secure string changes even when the flags do not.
            SettingsFile file = new SettingsFile
            {
                SchemaVersion = CurrentSchemaVersion,
                Settings = _cache,
                Secure = EncryptSecure()
            };

            string json = JsonConvert.SerializeObject(file, Formatting.Indented);
            string tempPath = Path_ + ".tmp";
            // Writing to a temp file first leaves the existing settings.json intact if this step
            // fails.
            File.WriteAllText(tempPath, json);

            if (File.Exists(Path_))
            {
                try
                {
                    // Swaps the temp file into place; passing null keeps no backup of the old
                    // file.
                    File.Replace(tempPath, Path_, null);
                }
                catch (Exception)
                {
                    // If Replace throws, the temp file is copied over the target with overwrite
                    // and then removed.
                    File.Copy(tempPath, Path_, true);
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
            }
            else
            {
                // With no existing file, moving the temp file into place is enough.
                File.Move(tempPath, Path_);
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any failure returns false so callers keep _dirty set and can retry.
            Debug.LogWarning("[TTSettingsStore] Failed to write " + Path_ + ": " + ex.Message);
            return false;
        }
    }

    public static bool HasKey(string key)
    {
        EnsureLoaded();
        // Reports presence in the cache whatever type is stored.
        return _cache.ContainsKey(key);
    }

    public static int GetInt(string key, int def = 0)
    {
        EnsureLoaded();
        if (!_cache.TryGetValue(key, out JToken token))
        {
            return def;
        }
        try
        {
            // Value<int> converts the stored token; a value that cannot convert, such as
            // non-numeric text, falls into the catch and returns def.
            return token.Value<int>();
        }
        catch
        {
            return def;
        }
    }

    public static float GetFloat(string key, float def = 0f)
    {
        EnsureLoaded();
        if (!_cache.TryGetValue(key, out JToken token))
        {
            return def;
        }
        try
        {
            // Values stored as ints also convert here, so a key written with SetInt can be read as
            // a float.
            return token.Value<float>();
        }
        catch
        {
            return def;
        }
    }

    public static string GetString(string key, string def = "")
    {
        EnsureLoaded();
        if (!_cache.TryGetValue(key, out JToken token))
        {
            return def;
        }
        try
        {
            // A JSON null returns def rather than null.
            if (token.Type == JTokenType.Null)
            {
                return def;
            }
            // Numbers and other scalar tokens come back as their text; a dictionary stored under
            // the key throws on conversion and returns def.
            return token.Value<string>();
        }
        catch
        {
            return def;
        }
    }

    public static Dictionary<string, string> GetDict(string key)
    {
        EnsureLoaded();
        Dictionary<string, string> result = new Dictionary<string, string>();
        // Only a JSON object yields entries; a missing key or any other token type gives an empty
        // dictionary, never null.
        if (_cache.TryGetValue(key, out JToken token) && token is JObject obj)
        {
            foreach (JProperty prop in obj.Properties())
            {
                // Each property value is turned into text, so nested objects come back as their
                // JSON string.
                result[prop.Name] = prop.Value?.ToString() ?? "";
            }
        }
        return result;
    }

    public static void SetInt(string key, int value)
    {
        EnsureLoaded();
        // Stored as long, the same form that imported ints use.
        _cache[key] = new JValue((long)value);
        MarkDirty();
    }

    public static void SetFloat(string key, float value)
    {
        EnsureLoaded();
        _cache[key] = new JValue(value);
        MarkDirty();
    }

    public static void SetString(string key, string value)
    {
        EnsureLoaded();
        // Null is stored as an empty string, so GetString afterwards returns "" rather than its
        // default.
        _cache[key] = new JValue(value ?? "");
        MarkDirty();
    }

    public static void SetDict(string key, Dictionary<string, string> value)
    {
        EnsureLoaded();
        // A null dictionary stores an empty object, which GetDict reads back as an empty
        // dictionary.
        _cache[key] = value != null ? JObject.FromObject(value) : new JObject();
        MarkDirty();
    }

    public static void DeleteKey(string key)
    {
        EnsureLoaded();
        // Marks dirty only when the key actually existed.
        if (_cache.Remove(key))
        {
            MarkDirty();
        }
    }

    // Resets to empty and deletes the file + legacy PlayerPrefs so the next boot re-imports nothing.
    public static void DeleteAll()
    {
        EnsureLoaded();
        _cache.Clear();
        _purchasedPro = false;
        _isPro = false;
        // Dirty is cleared because the file itself is being removed; within this run the store
        // stays loaded and empty.
        _dirty = false;
        try
        {
            if (File.Exists(Path_))
            {
                File.Delete(Path_);
            }
            string temp = Path_ + ".tmp";
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[TTSettingsStore] Failed to delete " + Path_ + ": " + ex.Message);
        }
        // PlayerPrefs is wiped too, otherwise the next run's import, which finds no file, would
        // bring the old values back.
        PlayerPrefs.DeleteAll();
    }

    public static bool GetPurchasedPro()
    {
        EnsureLoaded();
        return _purchasedPro;
    }

    public static bool GetIsPro()
    {
        EnsureLoaded();
        return _isPro;
    }

    public static void SetPurchasedPro(bool value)
    {
        EnsureLoaded();
        // An unchanged value does not mark the store dirty, avoiding a needless write.
        if (_purchasedPro == value)
        {
            return;
        }
        _purchasedPro = value;
        MarkDirty();
    }

    public static void SetIsPro(bool value)
    {
        EnsureLoaded();
        if (_isPro == value)
        {
            return;
        }
        _isPro = value;
        MarkDirty();
    }

    static void DecryptSecure(string blob)
    {
        // With no secure section, both Pro flags are false.
        if (string.IsNullOrEmpty(blob))
        {
            _purchasedPro = false;
            _isPro = false;
            return;
        }
        try
        {
            SecureData data = JsonConvert.DeserializeObject<SecureData>(Decrypt(blob)) ?? new SecureData();
            _purchasedPro = data.PurchasedPro;
            _isPro = data.IsPro;
        }
        catch (Exception ex)
        {
            // Any decrypt or parse failure, including a wrong key or altered blob, resets both
            // flags instead of failing the load.
            Debug.LogWarning("[TTSettingsStore] Secure section unreadable (corrupt/tampered): " + ex.Message + ". Defaulting Pro to false.");
            _purchasedPro = false;
            _isPro = false;
        }
    }

    static string EncryptSecure()
    {
        SecureData data = new SecureData { PurchasedPro = _purchasedPro, IsPro = _isPro };
        return Encrypt(JsonConvert.SerializeObject(data));
    }

    static byte[] DeriveKey()
    {
        if (_derivedKey != null)
        {
            return _derivedKey;
        }
        // PBKDF2 with SHA-256 turns the passphrase and the UTF-8 salt bytes into 32 bytes, an
        // AES-256 key.
        using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(SecurePassphrase, Encoding.UTF8.GetBytes(SecureSalt), PbkdfIterations, HashAlgorithmName.SHA256))
        {
            _derivedKey = derive.GetBytes(32);
        }
        return _derivedKey;
    }

    // Returns base64(iv[16] + ciphertext).
    static string Encrypt(string plaintext)
    {
        using (Aes aes = Aes.Create())
        {
            aes.Key = DeriveKey();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // A fresh random 16-byte IV per call is placed in front of the ciphertext so Decrypt
            // can recover it.
            aes.GenerateIV();
            byte[] iv = aes.IV;
            using (ICryptoTransform enc = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(plaintext);
                byte[] cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
                // Layout is IV in bytes 0 to 15, then ciphertext; e.g. a 40-byte plaintext pads to
                // 48 cipher bytes, 64 bytes in all before base64.
                byte[] combined = new byte[iv.Length + cipher.Length];
                Buffer.BlockCopy(iv, 0, combined, 0, iv.Length);
                Buffer.BlockCopy(cipher, 0, combined, iv.Length, cipher.Length);
                return Convert.ToBase64String(combined);
            }
        }
    }

    static string Decrypt(string base64)
    {
        byte[] combined = Convert.FromBase64String(base64);
        // PKCS7 always yields at least one 16-byte block, so a blob of 16 bytes or fewer holds no
        // ciphertext and is rejected.
        if (combined.Length <= 16)
        {
            throw new CryptographicException("secure blob too short");
        }
        byte[] iv = new byte[16];
        byte[] cipher = new byte[combined.Length - 16];
        Buffer.BlockCopy(combined, 0, iv, 0, 16);
        Buffer.BlockCopy(combined, 16, cipher, 0, cipher.Length);
        using (Aes aes = Aes.Create())
        {
            aes.Key = DeriveKey();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.IV = iv;
            using (ICryptoTransform dec = aes.CreateDecryptor())
            {
                // Padding is checked here; a wrong key or altered data generally throws, and
                // DecryptSecure catches it.
                byte[] plain = dec.TransformFinalBlock(cipher, 0, cipher.Length);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }

    // First boot only: copy every legacy key so settings survive the migration. Secure keys IsPro and PurchasedPro move into the encrypted section.
    static void ImportFromPlayerPrefs()
    {
        // Walks every TTSetting name and copies only keys present in PlayerPrefs, so absent ones
        // stay out of the cache and getters return their defaults.
        foreach (TTSetting setting in Enum.GetValues(typeof(TTSetting)))
        {
            string key = setting.ToString();

            if (setting == TTSetting.IsPro)
            {
                if (PlayerPrefs.HasKey(key))
                {
                    // Any nonzero int counts as true.
                    _isPro = PlayerPrefs.GetInt(key, 0) != 0;
                }
                continue;
            }
            if (setting == TTSetting.PurchasedPro)
            {
                if (PlayerPrefs.HasKey(key))
                {
                    _purchasedPro = PlayerPrefs.GetInt(key, 0) != 0;
                }
                continue;
            }

            // InputOverrides: legacy '#'-joined "key,value" entries become a dictionary.
            if (setting == TTSetting.InputOverrides)
            {
                ImportInputOverrides(key);
                continue;
            }

            if (!PlayerPrefs.HasKey(key))
            {
                continue;
            }

            // The stored type follows FloatSettings and StringSettings; everything else is read as
            // int and kept as long.
            if (FloatSettings.Contains(setting))
            {
                _cache[key] = new JValue(PlayerPrefs.GetFloat(key));
            }
            else if (StringSettings.Contains(setting))
            {
                _cache[key] = new JValue(PlayerPrefs.GetString(key));
            }
            else
            {
                _cache[key] = new JValue((long)PlayerPrefs.GetInt(key));
            }
        }

        // Raw string keys that are not TTSetting entries.
        ImportRawString("currentskin");
        ImportRawString("VelrenoNetworkID");
        ImportRawString("VelrenoGeneratedNickname");
        ImportRawString("lastipadress");
    }

    static void ImportRawString(string key)
    {
        // Absent keys are skipped rather than stored as empty strings.
        if (PlayerPrefs.HasKey(key))
        {
            _cache[key] = new JValue(PlayerPrefs.GetString(key));
        }
    }

    static void ImportInputOverrides(string key)
    {
        if (!PlayerPrefs.HasKey(key))
        {
            return;
        }
        string legacy = PlayerPrefs.GetString(key, "");
        Dictionary<string, string> dict = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(legacy))
        {
            // Entries split on '#' and each splits at its first comma; "Jump,Space#Fire,Mouse0"
            // gives Jump to Space and Fire to Mouse0. Entries with no comma or a leading comma are
            // dropped, and a repeated key keeps its last value.
            foreach (string entry in legacy.Split('#'))
            {
                int kv = entry.IndexOf(',');
                if (kv > 0)
                {
                    dict[entry.Substring(0, kv)] = entry.Substring(kv + 1);
                }
            }
        }
        // A key that exists but holds an empty string still stores an empty object.
        _cache[key] = JObject.FromObject(dict);
    }
}
