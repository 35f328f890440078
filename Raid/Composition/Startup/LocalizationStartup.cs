/*
 * Calls Initialize on the Unity localization service once the container starts. This class adds no
 * other behavior and holds no state of its own.
 */
using System;
using Raid.Unity.Localization;
using VContainer.Unity;

namespace Raid.Composition.Startup
{
    /// <summary>
    /// Инициализирует runtime-сервис локализации при старте контейнера.
    /// </summary>
    public sealed class LocalizationStartup : IStartable
    {
        private readonly UnityLocalizationService _localizationService;

        public LocalizationStartup(UnityLocalizationService localizationService)
        {
            _localizationService = localizationService ??
                throw new ArgumentNullException(nameof(localizationService));
        }

        public void Start()
        {
            _localizationService.Initialize();
        }
    }
}
