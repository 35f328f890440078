/*
 * Initializes the main menu controller when the container starts. The class keeps no state, so
 * each Start call initializes the controller again.
 */
using System;
using Raid.UI.MainMenu;
using VContainer.Unity;

namespace Raid.Composition.Startup
{
    /// <summary>
    /// Инициализирует контроллер главного меню при старте контейнера.
    /// </summary>
    public sealed class MainMenuStartup : IStartable
    {
        private readonly MainMenuController _controller;

        public MainMenuStartup(MainMenuController controller)
        {
            _controller = controller ??
                throw new ArgumentNullException(nameof(controller));
        }

        public void Start()
        {
            _controller.Initialize();
        }
    }
}
