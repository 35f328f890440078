// Stand-in for Unity Localization: locales (Locale, LocaleIdentifier), the settings with the
// available and selected locale and its change event, and the string database that reads a table
// entry for the selected locale. UnityEngine.StandIn.LocalizationData.Load reads the string tables
// from a JSON data file: { "tableName": { "localeCode": { "key": "text", ... }, ... }, ... }; the
// locales are the codes found there. Until a file is loaded there are no settings (HasSettings false).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization
{
    public readonly struct LocaleIdentifier
    {
        public LocaleIdentifier(string code)
        {
            Code = code;
        }

        public string Code { get; }
    }

    public sealed class Locale
    {
        internal Locale(string code)
        {
            Identifier = new LocaleIdentifier(code);
        }

        public LocaleIdentifier Identifier { get; }
    }
}

namespace UnityEngine.Localization.Tables
{
    public readonly struct TableReference
    {
        private TableReference(string name)
        {
            TableCollectionName = name;
        }

        public string TableCollectionName { get; }

        public static implicit operator TableReference(string name) => new TableReference(name);
    }

    public readonly struct TableEntryReference
    {
        private TableEntryReference(string key)
        {
            Key = key;
        }

        public string Key { get; }

        public static implicit operator TableEntryReference(string key) => new TableEntryReference(key);
    }
}

namespace UnityEngine.Localization.Settings
{
    public sealed class LocalesProvider
    {
        internal List<Locale> Locales { get; } = new List<Locale>();

        public Locale GetLocale(string code)
        {
            return Locales.FirstOrDefault(locale => string.Equals(locale.Identifier.Code, code, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class LocalizedStringDatabase
    {
        /// <summary>Table name, then locale code, then key.</summary>
        internal Dictionary<string, Dictionary<string, Dictionary<string, string>>> Tables { get; set; } =
            new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

        public AsyncOperationHandle<string> GetLocalizedStringAsync(TableReference tableReference, TableEntryReference tableEntryReference)
        {
            Locale locale = LocalizationSettings.SelectedLocale;
            if (locale != null &&
                Tables.TryGetValue(tableReference.TableCollectionName, out var table) &&
                table.TryGetValue(locale.Identifier.Code, out var entries) &&
                entries.TryGetValue(tableEntryReference.Key, out string text))
            {
                return new AsyncOperationHandle<string>(AsyncOperationStatus.Succeeded, text);
            }

            return new AsyncOperationHandle<string>(AsyncOperationStatus.Failed, null);
        }
    }

    public sealed class LocalizationSettings
    {
        private static LocalizationSettings _instance;
        private static Locale _selectedLocale;

        private readonly LocalesProvider _locales = new LocalesProvider();
        private readonly LocalizedStringDatabase _stringDatabase = new LocalizedStringDatabase();

        public static event Action<Locale> SelectedLocaleChanged;

        public static bool HasSettings => _instance != null;

        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation =>
            new AsyncOperationHandle<LocalizationSettings>(
                _instance != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed,
                _instance);

        public static LocalesProvider AvailableLocales => _instance?._locales;

        public static LocalizedStringDatabase StringDatabase => _instance?._stringDatabase;

        public static Locale SelectedLocale
        {
            // This stub leaves the locale null until something sets it, whereas Unity picks a
            // startup locale through its locale selectors the first time it is read.
            get => _selectedLocale;
            set
            {
                if (_selectedLocale == value)
                {
                    return;
                }

                _selectedLocale = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        internal static void Install(Dictionary<string, Dictionary<string, Dictionary<string, string>>> tables)
        {
            _instance = null;
            _selectedLocale = null;
            SelectedLocaleChanged = null;
            if (tables == null)
            {
                return;
            }

            _instance = new LocalizationSettings();
            _instance._stringDatabase.Tables = tables;
            foreach (string code in tables.Values.SelectMany(table => table.Keys).Distinct())
            {
                _instance._locales.Locales.Add(new Locale(code));
            }
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Part of the Localization stand-in with no counterpart in Unity's API: the host's string-table import.</summary>
    public static class LocalizationData
    {
        public static void Load(string path)
        {
            UnityEngine.Localization.Settings.LocalizationSettings.Install(
                JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, Dictionary<string, string>>>>(File.ReadAllText(path)));
        }

        internal static void Reset()
        {
            UnityEngine.Localization.Settings.LocalizationSettings.Install(null);
        }
    }
}
