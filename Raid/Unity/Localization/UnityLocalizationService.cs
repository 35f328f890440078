/*
 * Serves UI strings for English and Russian from Unity Localization string tables, returning a
 * fallback until the real text has loaded. The language is read from PlayerPrefs in the
 * constructor and written back on every change. Initialize must run before lookups can reach
 * Unity: it subscribes to locale changes, waits for LocalizationSettings to initialize, then
 * selects the matching locale. Get starts asynchronous loads, and each finished load is cached and
 * announced through LanguageChanged so the UI can ask again. A version counter, bumped on every
 * cache clear, lets results from requests started before a language switch be thrown away.
 */
using System;
using System.Collections.Generic;
using Raid.Application.Localization;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Raid.Unity.Localization
{
    /// <summary>
    /// Локализация для Unity UI.
    /// Unity Localization здесь помогает только для текстов UI и может загрузиться асинхронно.
    /// </summary>
    public sealed class UnityLocalizationService : ILocalization, IDisposable
    {
        /// <summary>
        /// Holds a locale code, "en" or "ru", as written by SaveLanguage.
        /// </summary>
        private const string PreferencesKey = "raid.language";
        private const string EnglishLocaleCode = "en";
        private const string RussianLocaleCode = "ru";

        /// <summary>
        /// Keyed by MakeCacheKey; only successful, non-empty results are stored, and the whole
        /// cache is emptied on every language change and on Dispose.
        /// </summary>
        private readonly Dictionary<string, string> _cache = new Dictionary<string, string>(256);
        /// <summary>
        /// Maps the cache key of each in-flight request to the _version it started under, so a key
        /// is requested at most once at a time.
        /// </summary>
        private readonly Dictionary<string, int> _loadingVersions = new Dictionary<string, int>();

        private GameLanguage _currentLanguage;
        private bool _hasStarted;
        private bool _isInitialized;
        private bool _isDisposed;
        /// <summary>
        /// Incremented by ClearRuntimeCache; requests compare their captured value against it to
        /// tell whether their result is stale.
        /// </summary>
        private int _version;

        /// <summary>
        /// Raised after a language change and after each asynchronously loaded string is cached;
        /// handlers can call Get again to pick up new text.
        /// </summary>
        public event Action LanguageChanged;

        public GameLanguage CurrentLanguage => _currentLanguage;

        public string CurrentLanguageLabel =>
            _currentLanguage == GameLanguage.Russian
                ? "RU"
                : "EN";

        public UnityLocalizationService()
        {
            // Берём сохранённый язык сразу, чтобы экран строился на нужном языке без мигания.
            _currentLanguage = LoadSavedLanguage();
        }

        public void Initialize()
        {
            EnsureNotDisposed();

            // A second call does nothing, so the locale handler is subscribed only once.
            if (_hasStarted)
                return;

            _hasStarted = true;

            // Если пользователь сменит locale не через SetLanguage,
            // сервис всё равно обновит кэш и перерисует UI.
            LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;

            TryInitialize();
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;

            // Unsubscribe only when Initialize actually subscribed.
            if (_hasStarted)
                LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;

            ClearRuntimeCache();
            // Drops all handlers so nothing is called on a disposed service.
            LanguageChanged = null;
        }

        public string Get(string table, string key, string fallback = null)
        {
            EnsureNotDisposed();

            // Blank table or key returns the fallback, or an empty string if none was given;
            // otherwise a missing fallback becomes the key itself, so Get("UI", "play") before
            // initialization returns "play".
            if (string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(key))
                return fallback ?? string.Empty;

            string safeFallback = fallback ?? key;
            string cacheKey = MakeCacheKey(table, key, _currentLanguage);

            if (_cache.TryGetValue(cacheKey, out string cached))
                return cached;

            if (!_hasStarted || !_isInitialized)
                return safeFallback;

            // Skips the request while Unity still has the other locale selected, which avoids
            // caching text in the wrong language.
            if (!IsSelectedLocaleReadyFor(_currentLanguage))
                return safeFallback;

            // Only a load that completes synchronously returns real text here; otherwise the
            // fallback is shown until CompleteStringRequest caches the value and raises
            // LanguageChanged.
            if (TryRequestString(table, key, cacheKey, out string immediate))
                return immediate;

            return safeFallback;
        }

        public void SetLanguage(GameLanguage language)
        {
            EnsureNotDisposed();
            ValidateLanguage(language);

            // Same language: if the locale already matches, just notify for a redraw; otherwise
            // reselect it, and if ApplyUnityLocale changes nothing, notify directly so callers
            // still get one event.
            if (_currentLanguage == language && _isInitialized)
            {
                if (IsSelectedLocaleReadyFor(language))
                {
                    LanguageChanged?.Invoke();
                    return;
                }

                if (!ApplyUnityLocale(language))
                    LanguageChanged?.Invoke();

                return;
            }

            _currentLanguage = language;
            SaveLanguage(language);
            // Clearing before the locale switch drops cached old-language text and orphans
            // in-flight requests via the version bump.
            ClearRuntimeCache();

            if (_isInitialized)
            {
                // When the locale really changes, OnSelectedLocaleChanged raises the event, so it
                // is raised here only when nothing changed.
                if (!ApplyUnityLocale(language))
                    LanguageChanged?.Invoke();

                return;
            }

            // До инициализации Unity Localization имя кнопки и ближайшие экраны
            // всё равно должны переключиться мгновенно.
            LanguageChanged?.Invoke();
        }

        public void ToggleLanguage()
        {
            // Russian flips to English and English to Russian.
            GameLanguage next =
                _currentLanguage == GameLanguage.English
                    ? GameLanguage.Russian
                    : GameLanguage.English;

            SetLanguage(next);
        }

        private void TryInitialize()
        {
            if (!LocalizationSettings.HasSettings)
            {
                // Without a settings asset, _isInitialized stays false and Get returns only
                // fallbacks.
                Debug.LogWarning("[Localization] Не найден Localization Settings asset. Будут использованы fallback-строки.");
                LanguageChanged?.Invoke();
                return;
            }

            AsyncOperationHandle<LocalizationSettings> init =
                LocalizationSettings.InitializationOperation;

            if (init.IsDone)
            {
                OnInitialized();
                return;
            }

            // A completion that arrives after Dispose is ignored.
            init.Completed += _ =>
            {
                if (_isDisposed)
                    return;

                OnInitialized();
            };
        }

        private void OnInitialized()
        {
            // Guards against running twice if both the synchronous and callback paths are reached.
            if (_isDisposed || _isInitialized)
                return;

            _isInitialized = true;

            // If the locale is missing or already selected, no change event follows, so notify
            // here.
            if (!ApplyUnityLocale(_currentLanguage))
                LanguageChanged?.Invoke();
        }

        /// <summary>
        /// Returns true only when it actually assigned a different SelectedLocale.
        /// </summary>
        private bool ApplyUnityLocale(GameLanguage language)
        {
            if (!LocalizationSettings.HasSettings)
                return false;

            string localeCode = ToLocaleCode(language);
            UnityEngine.Localization.Locale locale =
                LocalizationSettings.AvailableLocales.GetLocale(localeCode);

            if (locale == null)
            {
                Debug.LogWarning($"[Localization] Не найден Locale '{localeCode}'.");
                return false;
            }

            if (LocalizationSettings.SelectedLocale == locale)
                return false;

            LocalizationSettings.SelectedLocale = locale;
            return true;
        }

        private void OnSelectedLocaleChanged(UnityEngine.Localization.Locale locale)
        {
            if (_isDisposed)
                return;

            // Unknown locale codes keep the current language, but the cache is still cleared and
            // listeners notified.
            GameLanguage? mapped = FromLocale(locale);

            if (mapped.HasValue)
            {
                _currentLanguage = mapped.Value;
                SaveLanguage(_currentLanguage);
            }

            ClearRuntimeCache();
            LanguageChanged?.Invoke();
        }

        private bool TryRequestString(
            string table,
            string key,
            string cacheKey,
            out string immediate)
        {
            immediate = null;

            if (!IsSelectedLocaleReadyFor(_currentLanguage))
                return false;

            if (_loadingVersions.ContainsKey(cacheKey))
                return false;

            // The version and language are captured so a completion can detect a switch made while
            // it was loading.
            int requestVersion = _version;
            GameLanguage requestLanguage = _currentLanguage;

            _loadingVersions.Add(cacheKey, requestVersion);

            AsyncOperationHandle<string> operation =
                LocalizationSettings.StringDatabase.GetLocalizedStringAsync(
                    table,
                    key);

            if (operation.IsDone)
            {
                // Removing the loading mark before the checks lets a failed or empty result be
                // requested again on the next Get.
                RemoveLoading(cacheKey, requestVersion);

                if (requestVersion != _version || requestLanguage != _currentLanguage)
                    return false;

                if (operation.Status != AsyncOperationStatus.Succeeded)
                    return false;

                string value = operation.Result;

                if (string.IsNullOrEmpty(value))
                    return false;

                _cache[cacheKey] = value;
                immediate = value;
                return true;
            }

            operation.Completed += completedOperation =>
            {
                CompleteStringRequest(
                    completedOperation,
                    cacheKey,
                    requestVersion,
                    requestLanguage);
            };

            return false;
        }

        private void CompleteStringRequest(
            AsyncOperationHandle<string> operation,
            string cacheKey,
            int requestVersion,
            GameLanguage requestLanguage)
        {
            // Removed first so a failed, stale or empty result does not block a later retry of the
            // same key.
            RemoveLoading(cacheKey, requestVersion);

            if (_isDisposed || requestVersion != _version || requestLanguage != _currentLanguage)
                return;

            // Drops the result if Unity's selected locale no longer matches the requested
            // language.
            if (!IsSelectedLocaleReadyFor(requestLanguage))
                return;

            if (operation.Status != AsyncOperationStatus.Succeeded)
                return;

            string value = operation.Result;

            if (string.IsNullOrEmpty(value))
                return;

            _cache[cacheKey] = value;

            // One event per loaded string, so the UI re-reads and replaces the fallback.
            LanguageChanged?.Invoke();
        }

        private void RemoveLoading(string cacheKey, int requestVersion)
        {
            if (!_loadingVersions.TryGetValue(cacheKey, out int loadingVersion))
                return;

            // After a clear, a newer request may own the same key; the version check keeps an old
            // completion from removing its mark.
            if (loadingVersion != requestVersion)
                return;

            _loadingVersions.Remove(cacheKey);
        }

        private void ClearRuntimeCache()
        {
            // Example: a request started at version 3; a language switch makes it 4, so the
            // completion sees 3 != 4 and discards its result.
            _version++;
            _cache.Clear();
            _loadingVersions.Clear();
        }

        private static string MakeCacheKey(
            string table,
            string key,
            GameLanguage language)
        {
            // Produces keys such as "Russian|UI|play".
            return $"{language}|{table}|{key}";
        }

        private static string ToLocaleCode(GameLanguage language)
        {
            // Any language other than Russian maps to "en".
            return language == GameLanguage.Russian
                ? RussianLocaleCode
                : EnglishLocaleCode;
        }

        private static bool IsSelectedLocaleReadyFor(GameLanguage language)
        {
            // Without a settings asset there is no locale to compare, so the check does not block.
            if (!LocalizationSettings.HasSettings)
                return true;

            UnityEngine.Localization.Locale selected = LocalizationSettings.SelectedLocale;

            // No selected locale yet counts as not ready.
            if (selected == null)
                return false;

            return string.Equals(
                selected.Identifier.Code,
                ToLocaleCode(language),
                StringComparison.OrdinalIgnoreCase);
        }

        private static GameLanguage? FromLocale(UnityEngine.Localization.Locale locale)
        {
            // A null locale gives a null code, which matches neither language and returns null.
            string code = locale?.Identifier.Code;

            if (string.Equals(code, RussianLocaleCode, StringComparison.OrdinalIgnoreCase))
                return GameLanguage.Russian;

            if (string.Equals(code, EnglishLocaleCode, StringComparison.OrdinalIgnoreCase))
                return GameLanguage.English;

            return null;
        }

        private static GameLanguage LoadSavedLanguage()
        {
            // Defaults to "en" when nothing is saved; any stored value other than "ru", ignoring
            // case, reads as English.
            string saved =
                PlayerPrefs.GetString(
                    PreferencesKey,
                    EnglishLocaleCode);

            return string.Equals(
                saved,
                RussianLocaleCode,
                StringComparison.OrdinalIgnoreCase)
                ? GameLanguage.Russian
                : GameLanguage.English;
        }

        private static void SaveLanguage(GameLanguage language)
        {
            PlayerPrefs.SetString(PreferencesKey, ToLocaleCode(language));
            // Writes the preference to disk immediately rather than waiting for application exit.
            PlayerPrefs.Save();
        }

        private static void ValidateLanguage(GameLanguage language)
        {
            // Rejects any other enum value, including undefined numbers cast to GameLanguage.
            if (language != GameLanguage.English &&
                language != GameLanguage.Russian)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(language),
                    language,
                    "Язык не поддерживается.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(UnityLocalizationService));
        }
    }
}
