/*
 * Keeps the registered UI localization targets in sync with the shared ILocalization. Start
 * subscribes to language changes and to toggle requests from the UI, then pushes the current
 * localization to every target. A toggle request only calls ToggleLanguage; targets are refreshed
 * by the LanguageChanged handler. Dispose removes both subscriptions if Start ran, and Start after
 * Dispose throws.
 */
using System;
using System.Collections.Generic;
using Raid.Application.Localization;
using Raid.UI.Localization;
using VContainer.Unity;

namespace Raid.Composition.Startup
{
    /// <summary>
    /// Подключает сцено-локальные UI-представления к глобальному состоянию локализации.
    /// Все targets применяются при Start и заново при каждой смене языка.
    /// </summary>
    public sealed class LocalizationUiStartup : IStartable, IDisposable
    {
        private readonly ILocalization _localization;
        private readonly IReadOnlyList<IUiLocalizationTarget> _targets;
        private readonly IUiLanguageToggleSource _languageToggleSource;
        private bool _isStarted;
        private bool _isDisposed;

        public LocalizationUiStartup(
            ILocalization localization,
            IEnumerable<IUiLocalizationTarget> targets,
            IUiLanguageToggleSource languageToggleSource)
        {
            _localization = localization ??
                throw new ArgumentNullException(nameof(localization));

            if (targets == null)
            {
                throw new ArgumentNullException(nameof(targets));
            }

            // The enumerable is copied once so it is enumerated only here, and its contents are
            // checked up front. A null element or an empty collection fails construction instead
            // of failing later in ApplyLocalization.
            var registeredTargets = new List<IUiLocalizationTarget>();

            foreach (IUiLocalizationTarget target in targets)
            {
                if (target == null)
                {
                    throw new InvalidOperationException(
                        "Коллекция localization targets содержит пустой элемент.");
                }

                registeredTargets.Add(target);
            }

            if (registeredTargets.Count == 0)
            {
                throw new InvalidOperationException(
                    "Не зарегистрированы локализуемые UI-представления.");
            }

            _targets = registeredTargets;

            _languageToggleSource = languageToggleSource ??
                throw new ArgumentNullException(nameof(languageToggleSource));
        }

        public void Start()
        {
            EnsureNotDisposed();

            if (_isStarted)
            {
                return;
            }

            // Set before subscribing, so a second Start returns early and Dispose knows there are
            // handlers to detach.
            _isStarted = true;
            _localization.LanguageChanged += OnLanguageChanged;
            _languageToggleSource.LanguageToggleRequested += OnLanguageToggleRequested;
            // Applied once here so targets show the current language without waiting for a
            // LanguageChanged event.
            ApplyLocalization();
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            if (!_isStarted)
            {
                return;
            }

            _localization.LanguageChanged -= OnLanguageChanged;
            _languageToggleSource.LanguageToggleRequested -= OnLanguageToggleRequested;
        }

        private void OnLanguageChanged()
        {
            ApplyLocalization();
        }

        private void OnLanguageToggleRequested()
        {
            _localization.ToggleLanguage();
        }

        private void ApplyLocalization()
        {
            // Targets are updated in registration order, and each receives the same ILocalization
            // instance.
            for (int index = 0; index < _targets.Count; index++)
            {
                _targets[index].SetLocalization(_localization);
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(LocalizationUiStartup));
            }
        }
    }
}
