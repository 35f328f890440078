/*
 * Initializes the pause menu controller when the container starts. The class keeps no state, so
 * each Start call initializes the controller again.
 */
using System;
using Raid.UI.PauseMenu;
using VContainer.Unity;

namespace Raid.Composition.Startup
{
    /// <summary>
    /// Инициализирует контроллер pause-menu при старте контейнера.
    /// </summary>
    public sealed class PauseMenuStartup : IStartable
    {
        private readonly PauseMenuController _controller;

        public PauseMenuStartup(PauseMenuController controller)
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
