// Stand-in for Unity's Localization package and ResourceManagement's AsyncOperationHandle: string
// tables read from Resources/Localization/<table>.json (a flat key -> English text object). Other
// locales have no table of their own and fall back to English, as the project's fallback does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    // Tables load synchronously here, so every handle is done when it is returned.
    public partial struct AsyncOperationHandle<TObject>
    {
        public AsyncOperationHandle(TObject theResult) { Result = theResult; }

        public TObject Result { get; }
        public bool IsDone => true;
        public TObject WaitForCompletion() => Result;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { value?.Invoke(this); }
            // Removing a handler does nothing in this stub, since adding one only invokes it at
            // once and keeps no list; the real handle unsubscribes the handler.
            remove { }
        }
    }
}

namespace UnityEngine.Localization.Tables
{
    public partial struct TableReference
    {
        public string TableCollectionName { get; private set; }
        public static implicit operator TableReference(string theName) => new TableReference { TableCollectionName = theName };
    }

    public partial struct TableEntryReference
    {
        public string Key { get; private set; }
        public static implicit operator TableEntryReference(string theKey) => new TableEntryReference { Key = theKey };
    }
}

// Imported by src/ without use; a public type makes the namespace visible to it.
namespace UnityEngine.Localization.Metadata { public static partial class MetadataNamespace { } }

namespace UnityEngine.Localization
{
    public partial struct LocaleIdentifier
    {
        public LocaleIdentifier(string theCode) { Code = theCode; }

        public string Code { get; }

        public CultureInfo CultureInfo
        {
            get
            {
                try { return string.IsNullOrEmpty(Code) ? null : CultureInfo.GetCultureInfo(Code); }
                catch (CultureNotFoundException) { return null; }
            }
        }

        public override string ToString() => Code;
    }

    public partial class Locale
    {
        public Locale(string theCode) { Identifier = new LocaleIdentifier(theCode); }

        public LocaleIdentifier Identifier { get; }
        public string LocaleName => Identifier.CultureInfo?.EnglishName ?? Identifier.Code;
        public override string ToString() => LocaleName + " (" + Identifier.Code + ")";
    }

    public partial class LocalizedString
    {
        public TableReference TableReference { get; set; }
        public TableEntryReference TableEntryReference { get; set; }

        public string GetLocalizedString() => LocalizationSettings.StringDatabase.Lookup(TableReference, TableEntryReference, null);
    }
}

namespace UnityEngine.Localization.Components
{
    // Pushes its string to OnUpdateString when enabled, when the reference changes and when the
    // selected locale changes; the label's text is bound to OnUpdateString.
    public partial class LocalizeStringEvent : MonoBehaviour
    {
        LocalizedString itsStringReference = new LocalizedString();

        public UnityEvent<string> OnUpdateString { get; } = new UnityEvent<string>();

        public LocalizedString StringReference
        {
            get => itsStringReference;
            set { itsStringReference = value; RefreshString(); }
        }

        public void RefreshString()
        {
            if (!isActiveAndEnabled || itsStringReference == null || string.IsNullOrEmpty(itsStringReference.TableEntryReference.Key)) return;
            OnUpdateString.Invoke(itsStringReference.GetLocalizedString());
        }

        void HandleLocaleChanged(Locale theLocale) { RefreshString(); }

        protected virtual void OnEnable()
        {
            LocalizationSettings.SelectedLocaleChanged += HandleLocaleChanged;
            RefreshString();
        }

        protected virtual void OnDisable() { LocalizationSettings.SelectedLocaleChanged -= HandleLocaleChanged; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public partial class LocalesProvider
    {
        internal readonly List<Locale> itsLocales = new List<Locale>();

        // An exact code wins; otherwise a locale whose culture belongs to the asked one, so that
        // "zh-Hant" finds "zh-TW".
        public Locale GetLocale(LocaleIdentifier theId)
        {
            Locale aLocale = itsLocales.FirstOrDefault(l => l.Identifier.Code == theId.Code);
            if (aLocale != null || string.IsNullOrEmpty(theId.Code)) return aLocale;
            foreach (Locale l in itsLocales)
            {
                for (CultureInfo c = l.Identifier.CultureInfo; c != null && c.Name != ""; c = c.Parent)
                {
                    if (string.Equals(c.Name, theId.Code, StringComparison.OrdinalIgnoreCase)) return l;
                }
            }
            return null;
        }
    }

    public partial class LocalizedStringDatabase
    {
        readonly Dictionary<string, Dictionary<string, string>> itsTables = new Dictionary<string, Dictionary<string, string>>();

        public AsyncOperationHandle<string> GetLocalizedStringAsync(TableReference tableReference, TableEntryReference tableEntryReference, Locale locale = null)
            => new AsyncOperationHandle<string>(Lookup(tableReference, tableEntryReference, locale));

        /// <summary>
        /// The locale argument is never read here, so every locale gets the same table text; the
        /// real database looks the entry up in the table for the given or selected locale.
        /// </summary>
        internal string Lookup(TableReference theTable, TableEntryReference theEntry, Locale theLocale)
        {
            string aName = theTable.TableCollectionName ?? "";
            if (!itsTables.TryGetValue(aName, out Dictionary<string, string> aTable))
            {
                aTable = Load(aName);
                itsTables[aName] = aTable;
            }
            if (theEntry.Key != null && aTable.TryGetValue(theEntry.Key, out string aText)) return aText;
            return "No translation found for '" + theEntry.Key + "' in " + aName;
        }

        static Dictionary<string, string> Load(string theName)
        {
            var aAsset = Resources.Load<TextAsset>("Localization/" + theName);
            if (aAsset == null)
            {
                Debug.LogError("Localization: string table '" + theName + "' not found under Resources/Localization");
                return new Dictionary<string, string>();
            }
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(aAsset.text) ?? new Dictionary<string, string>();
        }
    }

    public partial class LocalizationSettings
    {
        static Locale sSelected;

        static LocalizationSettings() { PlayerHost.EventReset += () => sSelected = null; }

        // The languages the project's language menu offers.
        static readonly string[] sCodes = { "en", "fr", "de", "it", "es", "pt", "zh-TW", "ar", "da", "nl", "fi", "ja", "ko", "ru", "tr", "uk" };

        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
        public static LocalesProvider AvailableLocales { get; } = CreateLocales();

        internal static event Action<Locale> SelectedLocaleChanged;

        public static Locale SelectedLocale
        {
            // The first read here always picks English from the fixed list; the real settings
            // choose the starting locale through their startup locale selectors.
            get => sSelected ??= AvailableLocales.GetLocale(new LocaleIdentifier("en"));
            set
            {
                if (sSelected == value) return;
                sSelected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        static LocalesProvider CreateLocales()
        {
            var aProvider = new LocalesProvider();
            foreach (string c in sCodes) aProvider.itsLocales.Add(new Locale(c));
            return aProvider;
        }
    }
}
