/*
 * Drives the global HUD's visibility from the app run state, and shows a saved notification when
 * the coordinator reports a room entry checkpoint. Start subscribes to both events and applies the
 * current state at once. Unavailable and Host hide and reset the view, Run shows it, and
 * Transition keeps whatever is visible. Handlers ignore events once Dispose has set its flag, and
 * Dispose detaches both handlers.
 */
using System;
using Raid.Application.Run;
using Raid.UI.Hud;
using VContainer.Unity;

namespace Raid.Composition.Startup
{
    /// <summary>
    /// Подписывает глобальный HUD на переход Run в Active и скрывает его
    /// до начала и во время старта Run.
    /// </summary>
    public sealed class PlayerHudStartup : IStartable, IDisposable
    {
        private readonly PlayerHudView _view;
        private readonly AppRunCoordinator _appRunCoordinator;
        private bool _isStarted;
        private bool _isDisposed;

        public PlayerHudStartup(
            PlayerHudView view,
            AppRunCoordinator appRunCoordinator)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _appRunCoordinator = appRunCoordinator ??
                throw new ArgumentNullException(nameof(appRunCoordinator));
        }

        public void Start()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(PlayerHudStartup));
            }

            if (_isStarted)
            {
                return;
            }

            _isStarted = true;
            _appRunCoordinator.StateChanged += OnRunStateChanged;
            _appRunCoordinator.RoomEntryCheckpointSaved += OnRoomEntryCheckpointSaved;
            // Applying the current state right after subscribing covers a run that is already past
            // Host when the HUD starts.
            ApplyRunState(_appRunCoordinator.State);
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

            _isStarted = false;
            _appRunCoordinator.StateChanged -= OnRunStateChanged;
            _appRunCoordinator.RoomEntryCheckpointSaved -= OnRoomEntryCheckpointSaved;
        }

        private void OnRunStateChanged(AppRunState state)
        {
            // Notifications that arrive after Dispose set the flag are dropped, so the view is not
            // touched after teardown.
            if (_isDisposed)
            {
                return;
            }

            ApplyRunState(state);
        }

        private void ApplyRunState(AppRunState state)
        {
            switch (state)
            {
                case AppRunState.Unavailable:
                case AppRunState.Host:
                    _view.Hide();
                    // Resetting after hiding leaves a clean HUD for the next Run state.
                    _view.ResetState();
                    break;

                case AppRunState.Transition:
                    // Видимость HUD не меняется.
                    break;

                case AppRunState.Run:
                    _view.Show();
                    break;

                default:
                    // An enum value outside the four handled states fails loudly instead of
                    // silently leaving visibility unchanged.
                    throw new ArgumentOutOfRangeException(
                        nameof(state),
                        state,
                        "Неизвестное состояние Run.");
            }
        }

        private void OnRoomEntryCheckpointSaved()
        {
            if (_isDisposed)
            {
                return;
            }

            _view.ShowGameSavedNotification();
        }
    }
}
