/*
 * Connects the audio track service to the app run state. Start initializes the service once,
 * subscribes to StateChanged and applies the current state immediately, so a run already in
 * Transition at startup still switches tracks. Tick advances the service every frame, but only
 * between Start and Dispose. Dispose unsubscribes and stops ticking; it does not stop playback.
 */
using System;
using Raid.Application.Audio;
using Raid.Application.Run;
using Raid.Unity.Audio;
using VContainer.Unity;

namespace Raid.Composition.Startup
{
    /// <summary>
    /// Инициализирует Unity Audio воспроизведение и подключает его к App Run state.
    /// Каждый кадр продвигает сервис аудио-треков.
    /// </summary>
    public sealed class AppAudioTrackStartup : IStartable, ITickable, IDisposable
    {
        private readonly AppAudioTrackService _audioTrackService;
        private readonly AppRunCoordinator _appRunCoordinator;
        /// <summary>
        /// Set before Initialize so a repeated Start is a no-op; it also tells Dispose whether
        /// there is a subscription to remove.
        /// </summary>
        private bool _hasStarted;
        private bool _isDisposed;

        public AppAudioTrackStartup(
            AppAudioTrackService audioTrackService,
            AppRunCoordinator appRunCoordinator)
        {
            _audioTrackService = audioTrackService ??
                throw new ArgumentNullException(nameof(audioTrackService));

            _appRunCoordinator = appRunCoordinator ??
                throw new ArgumentNullException(nameof(appRunCoordinator));
        }

        public void Start()
        {
            if (_hasStarted)
            {
                return;
            }

            _hasStarted = true;
            _audioTrackService.Initialize();
            _appRunCoordinator.StateChanged += OnAppRunStateChanged;
            ApplyState(_appRunCoordinator.State);
        }

        public void Tick()
        {
            // Ticks before Start would reach a service that Initialize has not yet prepared; after
            // Dispose the service is no longer driven.
            if (!_hasStarted || _isDisposed)
            {
                return;
            }

            _audioTrackService.Tick();
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            // Without Start there was never a subscription, so there is nothing to detach.
            if (_hasStarted)
            {
                _appRunCoordinator.StateChanged -= OnAppRunStateChanged;
            }
        }

        private void OnAppRunStateChanged(AppRunState state)
        {
            ApplyState(state);
        }

        private void ApplyState(AppRunState state)
        {
            // Only the transition into Transition switches tracks; every other state leaves
            // playback as it is.
            if (state != AppRunState.Transition)
            {
                return;
            }

            // Ambience главного меню заменяется на фоновую музыку Menu
            // при старте Run.
            _audioTrackService.StopAmbience();
            _audioTrackService.Play(AudioTrackType.Menu);
        }
    }
}
