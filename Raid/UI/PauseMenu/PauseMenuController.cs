using System;
using System.Threading.Tasks;
using Raid.Application.Audio;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Application.Lifetime;
using Raid.Application.Run;
using Raid.UI.Navigation;
using Raid.UI.PlayerDeath;
using Raid.Unity.Audio;
using UnityEngine;

namespace Raid.UI.PauseMenu
{
    /// <summary>
    /// Меню паузы забега: открывается по Escape, который не обработал ни один другой экран, и
    /// держит ввод, заморозку и PauseMenu-трек, пока открыто. Resume (кнопка или Escape)
    /// закрывает его; Restart спрашивает подтверждение экрана смерти и перезапускает Run.
    /// </summary>
    public sealed class PauseMenuController : IDisposable
    {
        private readonly PauseMenuView _view;
        private readonly IUiCancelRouter _cancelRouter;
        private readonly IInputGate _inputGate;
        private readonly IGameFreeze _gameFreeze;
        private readonly AppRunCoordinator _appRunCoordinator;
        private readonly PlayerDeathController _playerDeathController;
        private readonly IAppAudioTrackService _audioTrackService;
        private readonly AppLifetime _appLifetime;

        private IDisposable _inputLease;
        private IDisposable _freezeLease;
        private IDisposable _cancelRouteLease;
        private Task _activeOperation = Task.CompletedTask;
        private AudioTrackType _musicBeforePause;
        private bool _isPauseMusicPlaying;
        private bool _isInitialized;
        private bool _isOpen;
        private bool _isDisposed;

        public PauseMenuController(
            PauseMenuView view,
            IUiCancelRouter cancelRouter,
            IInputGate inputGate,
            IGameFreeze gameFreeze,
            AppRunCoordinator appRunCoordinator,
            PlayerDeathController playerDeathController,
            IAppAudioTrackService audioTrackService,
            AppLifetime appLifetime)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _cancelRouter = cancelRouter ?? throw new ArgumentNullException(nameof(cancelRouter));
            _inputGate = inputGate ?? throw new ArgumentNullException(nameof(inputGate));
            _gameFreeze = gameFreeze ?? throw new ArgumentNullException(nameof(gameFreeze));
            _appRunCoordinator = appRunCoordinator ?? throw new ArgumentNullException(nameof(appRunCoordinator));
            _playerDeathController = playerDeathController ?? throw new ArgumentNullException(nameof(playerDeathController));
            _audioTrackService = audioTrackService ?? throw new ArgumentNullException(nameof(audioTrackService));
            _appLifetime = appLifetime ?? throw new ArgumentNullException(nameof(appLifetime));
        }

        /// <summary>
        /// Repeat calls do nothing, so the handlers are subscribed once.
        /// </summary>
        public void Initialize()
        {
            EnsureNotDisposed();
            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;
            _cancelRouter.CancelUnhandled += OnCancelUnhandled;
            _view.ResumeRequested += OnResumeRequested;
            _view.RestartRequested += OnRestartRequested;
            _view.Hide();
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            if (_isInitialized)
            {
                _cancelRouter.CancelUnhandled -= OnCancelUnhandled;
                _view.ResumeRequested -= OnResumeRequested;
                _view.RestartRequested -= OnRestartRequested;
            }

            Close();
        }

        /// <summary>
        /// Only a running Run that nothing else has frozen pauses: in the main menu, during a
        /// transition or under a modal that freezes without a cancel route (card selection) Escape
        /// does nothing.
        /// </summary>
        private void OnCancelUnhandled()
        {
            if (_isDisposed ||
                _isOpen ||
                _appRunCoordinator.State != AppRunState.Run ||
                _appRunCoordinator.IsBusy ||
                _gameFreeze.IsFrozen)
            {
                return;
            }

            Open();
        }

        private void OnResumeRequested()
        {
            // While the restart confirmation is pending its own screen answers.
            if (!_isOpen || !_activeOperation.IsCompleted)
            {
                return;
            }

            Close();
        }

        private void OnRestartRequested()
        {
            if (!_isOpen || !_activeOperation.IsCompleted)
            {
                return;
            }

            _activeOperation = RestartAsync();
        }

        /// <summary>
        /// The death screen asks over the open menu; "no" or its Escape leaves the menu open.
        /// "Yes" closes the menu before the restart, which replaces the scene.
        /// </summary>
        private async Task RestartAsync()
        {
            try
            {
                bool isConfirmed = await _playerDeathController.ConfirmManualRestartAsync(_appLifetime.Token);
                if (!isConfirmed || _isDisposed)
                {
                    return;
                }

                Close();
                var result = await _appRunCoordinator.RestartAsync(_appLifetime.Token);
                if (result.IsFailure)
                {
                    Debug.LogWarning($"Перезапуск Run из меню паузы не выполнен: {result.Error}.");
                }
            }
            catch (OperationCanceledException)
            {
                // Disposal or app shutdown cancels the confirmation; nothing to report.
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// The leases are kept only when all three are taken; on a failure the ones taken are
        /// released and the exception goes on.
        /// </summary>
        private void Open()
        {
            try
            {
                _inputLease = _inputGate.Acquire(InputBlockReason.ModalUi);
                _freezeLease = _gameFreeze.Acquire(GameFreezeReason.ModalUi);
                _cancelRouteLease = _cancelRouter.Register(UiCancelRoute.Handle(OnResumeRequested));
                _isOpen = true;
                _view.Show();
            }
            catch
            {
                Close();
                throw;
            }

            _musicBeforePause = _audioTrackService.CurrentMusicType;
            _isPauseMusicPlaying = _audioTrackService.Play(AudioTrackType.PauseMenu);
        }

        /// <summary>
        /// Releases in the reverse order of Open and brings back the music the pause replaced (or
        /// silence). Safe to call when closed.
        /// </summary>
        private void Close()
        {
            _isOpen = false;
            _view.Hide();
            _cancelRouteLease?.Dispose();
            _freezeLease?.Dispose();
            _inputLease?.Dispose();
            _cancelRouteLease = null;
            _freezeLease = null;
            _inputLease = null;

            if (_isPauseMusicPlaying)
            {
                _isPauseMusicPlaying = false;
                if (_musicBeforePause == AudioTrackType.None)
                {
                    _audioTrackService.StopMusic();
                }
                else
                {
                    _audioTrackService.Play(_musicBeforePause);
                }
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(PauseMenuController));
            }
        }
    }
}
