/*
 * Initializes the player death controller when the container starts. The class keeps no state, so
 * each Start call initializes the controller again.
 */
using System;
using Raid.UI.PlayerDeath;
using VContainer.Unity;

namespace Raid.Composition.Startup
{
    /// <summary>
    /// Инициализирует контроллер player-death при старте контейнера.
    /// </summary>
    public sealed class PlayerDeathStartup : IStartable
    {
        private readonly PlayerDeathController _controller;

        public PlayerDeathStartup(PlayerDeathController controller)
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
