// Stand-in for the Unity Localization package, written from the game's calls. String tables are
// plain tab-separated files shipped with the game, Localization/<table>.tsv next to the build:
// a header "key<TAB>en<TAB>it…", then one key a line; "\n" in a cell is a line break.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// <summary>A finished (or failed) operation with its result; yielding it waits until done.</summary>
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        private readonly Func<TObject> _result;

        internal AsyncOperationHandle(Func<TObject> result) { _result = result; }

        public bool IsValid() => _result != null;
        public bool IsDone => _result != null;
        public AsyncOperationStatus Status => _result != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.None;
        /// <summary>
        /// A handle built without a result gives the default value here, whereas Unity throws when
        /// an invalid handle's Result is read.
        /// </summary>
        public TObject Result => _result != null ? _result() : default;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { if (IsDone) value?.Invoke(this); }
            remove { }
        }

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        [SerializeField] private string m_TableCollectionName;

        public string TableCollectionName => m_TableCollectionName;

        public static implicit operator TableReference(string tableCollectionName) => new TableReference { m_TableCollectionName = tableCollectionName };
        public override string ToString() => m_TableCollectionName ?? "";
    }

    public struct TableEntryReference
    {
        public string Key { get; private set; }

        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
        public override string ToString() => Key ?? "";
    }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }

        public string Code { get; }
        public override string ToString() => Code;
    }

    public class Locale : ScriptableObject
    {
        public Locale(LocaleIdentifier identifier) { Identifier = identifier; name = identifier.Code; }

        public LocaleIdentifier Identifier { get; }
        public override string ToString() => Identifier.Code;
    }

    [Serializable]
    public class LocalizedReference
    {
        [SerializeField] private TableReference m_TableReference;
        [SerializeField] private string m_TableEntryKey;

        public TableReference TableReference => m_TableReference;
        public TableEntryReference TableEntryReference => m_TableEntryKey;

        public void SetReference(TableReference table, TableEntryReference entry)
        {
            m_TableReference = table;
            m_TableEntryKey = entry.Key;
            OnReferenceChanged();
        }

        internal virtual void OnReferenceChanged() { }
    }

    /// <summary>A table entry; StringChanged handlers get the text on subscribing and on every locale change.</summary>
    [Serializable]
    public class LocalizedString : LocalizedReference
    {
        public delegate void ChangeHandler(string value);

        private ChangeHandler _handlers;

        public IList<object> Arguments { get; set; }

        public event ChangeHandler StringChanged
        {
            add
            {
                bool first = _handlers == null;
                _handlers += value;
                if (first) LocalizationSettings.Watch(this, true);
                value?.Invoke(GetLocalizedString());
            }
            remove
            {
                _handlers -= value;
                if (_handlers == null) LocalizationSettings.Watch(this, false);
            }
        }

        public string GetLocalizedString()
        {
            string text = LocalizationSettings.StringDatabase.GetLocalizedString(TableReference, TableEntryReference);
            if (Arguments == null || Arguments.Count == 0) return text;
            object[] args = new object[Arguments.Count];
            Arguments.CopyTo(args, 0);
            try { return string.Format(text, args); }
            catch (FormatException) { return text; }
        }

        public AsyncOperationHandle<string> GetLocalizedStringAsync()
        {
            string text = GetLocalizedString();
            return new AsyncOperationHandle<string>(() => text);
        }

        public bool RefreshString()
        {
            if (_handlers == null) return false;
            _handlers(GetLocalizedString());
            return true;
        }

        internal override void OnReferenceChanged() => RefreshString();
    }
}

namespace UnityEngine.Localization.Settings
{
    public interface ILocalesProvider
    {
        List<Locale> Locales { get; }
        Locale GetLocale(LocaleIdentifier id);
    }

    public interface IStartupLocaleSelector
    {
        Locale GetStartupLocale(ILocalesProvider availableLocales);
    }

    internal sealed class LocalesProvider : ILocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();

        public Locale GetLocale(LocaleIdentifier id)
        {
            foreach (Locale l in Locales)
                if (string.Equals(l.Identifier.Code, id.Code, StringComparison.OrdinalIgnoreCase)) return l;
            return null;
        }
    }

    public class LocalizedStringDatabase
    {
        private readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> _tables =
            new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

        /// <summary>table → locale code → key → text.</summary>
        internal Dictionary<string, Dictionary<string, Dictionary<string, string>>> Tables => _tables;

        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference)
        {
            string table = tableReference.TableCollectionName ?? "", key = tableEntryReference.Key ?? "";
            Locale locale = LocalizationSettings.SelectedLocale;
            if (locale != null && _tables.TryGetValue(table, out var byLocale)
                && byLocale.TryGetValue(locale.Identifier.Code, out var entries)
                && entries.TryGetValue(key, out string text) && text.Length > 0)
                return text;
            return $"No translation found for '{key}' in {table}";
        }
    }

    public class LocalizationSettings : ScriptableObject
    {
        private static readonly LocalizedStringDatabase _database = new LocalizedStringDatabase();
        private static readonly LocalesProvider _locales = new LocalesProvider();
        private static readonly List<LocalizedString> _watched = new List<LocalizedString>();
        private static bool _initialized;
        private static Locale _selected;

        /// <summary>The startup selectors, asked in order until one gives a locale (the settings asset's list).</summary>
        public static List<IStartupLocaleSelector> StartupLocaleSelectors { get; } = new List<IStartupLocaleSelector>();

        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation
        {
            // The handle's Result is always null here, whereas Unity's initialization operation
            // yields the LocalizationSettings instance; all loading is done synchronously before
            // the handle is returned.
            get { Initialize(); return new AsyncOperationHandle<LocalizationSettings>(() => null); }
        }

        public static ILocalesProvider AvailableLocales { get { Initialize(); return _locales; } }
        public static LocalizedStringDatabase StringDatabase { get { Initialize(); return _database; } }

        public static Locale SelectedLocale
        {
            get { Initialize(); return _selected; }
            set
            {
                Initialize();
                if (_selected == value) return;
                _selected = value;
                foreach (LocalizedString s in _watched.ToArray()) s.RefreshString();
            }
        }

        internal static void Watch(LocalizedString s, bool on)
        {
            if (on) { if (!_watched.Contains(s)) _watched.Add(s); }
            else _watched.Remove(s);
        }

        private static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            string dir = Path.Combine(AppContext.BaseDirectory, "Localization");
            if (Directory.Exists(dir))
                foreach (string file in Directory.GetFiles(dir, "*.tsv"))
                    LoadTable(Path.GetFileNameWithoutExtension(file), File.ReadAllLines(file));
            foreach (IStartupLocaleSelector selector in StartupLocaleSelectors)
                if ((_selected = selector.GetStartupLocale(_locales)) != null) break;
            if (_selected == null && _locales.Locales.Count > 0) _selected = _locales.Locales[0];
        }

        private static void LoadTable(string table, string[] lines)
        {
            if (lines.Length == 0) return;
            string[] header = lines[0].Split('\t');
            var byLocale = new Dictionary<string, Dictionary<string, string>>();
            for (int c = 1; c < header.Length; c++)
            {
                byLocale[header[c]] = new Dictionary<string, string>();
                if (_locales.GetLocale(new LocaleIdentifier(header[c])) == null)
                    _locales.Locales.Add(new Locale(new LocaleIdentifier(header[c])));
            }
            for (int i = 1; i < lines.Length; i++)
            {
                string[] cells = lines[i].Split('\t');
                if (cells.Length < 2 || cells[0].Length == 0) continue;
                for (int c = 1; c < header.Length && c < cells.Length; c++)
                    byLocale[header[c]][cells[0]] = cells[c].Replace("\\n", "\n");
            }
            _database.Tables[table] = byLocale;
        }
    }
}
