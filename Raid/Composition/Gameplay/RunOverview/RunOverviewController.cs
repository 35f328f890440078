/*
 * Opens and closes a modal run-overview screen on a toggle input request, holding an input-gate
 * lease, a game-freeze lease and a cancel-route registration while it is shown. Initialize hooks
 * the toggle request, run-state changes and the view's own close request, and Dispose unhooks them
 * before closing. A request while the view is visible closes it. Otherwise the screen opens only
 * when the run state is Run, input is not blocked and the snapshot builder produces a snapshot.
 * Every close path goes through Close, which hides the view and then releases the holds in reverse
 * order of acquisition, logging cleanup failures instead of throwing them.
 */
using Raid.Application.Audio;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Application.Run;
using Raid.Gameplay.Scene;
using Raid.UI.Navigation;
using Raid.UI.RunOverview;
using Raid.Unity.Input;
using System;
using UnityEngine;

namespace Raid.Composition.Gameplay.RunOverview
{
    /// <summary>
    /// Owns modal tab-screen run overview.
    /// <para>
    /// Only one side of an existing binary toggle lease is acquired/released.
    /// Scene-owned ESC, defeat lock and run restore coexist through gate/freeze counters.
    /// </para>
    /// </summary>
    public sealed class RunOverviewController : IDisposable
    {
        private readonly SceneWorld _sceneWorld;
        private readonly RunOverviewSnapshotBuilder _snapshotBuilder;
        private readonly RunOverviewView _view;
        private readonly IAudioCuePlayer _audioCuePlayer;
        private readonly IUiRunOverviewInput _inputSource;
        private readonly IUiCancelRouter _cancelRouter;
        private readonly IInputGate _inputGate;
        private readonly IGameFreeze _gameFreeze;
        private readonly AppRunCoordinator _appRunCoordinator;

        /// <summary>
        /// The three lease fields are non-null only while the overview is open. Open treats any of
        /// them being set as already open, and TryDisposeLease sets each back to null.
        /// </summary>
        private IDisposable _inputLease;
        private IDisposable _freezeLease;
        private IDisposable _cancelRouteLease;
        private bool _isInitialized;
        private bool _isDisposed;

        /// <summary>
        /// Создаёт контроллер.
        /// </summary>
        public RunOverviewController(
            SceneWorld sceneWorld,
            RunOverviewSnapshotBuilder snapshotBuilder,
            RunOverviewView view,
            UnityUiInputSource inputSource,
            IUiCancelRouter cancelRouter,
            IInputGate inputGate,
            IGameFreeze gameFreeze,
            AppRunCoordinator appRunCoordinator,
            IAudioCuePlayer audioCuePlayer)
        {
            _sceneWorld = sceneWorld ?? throw new ArgumentNullException(nameof(sceneWorld));
            _snapshotBuilder = snapshotBuilder ?? throw new ArgumentNullException(nameof(snapshotBuilder));
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _inputSource = inputSource ?? throw new ArgumentNullException(nameof(inputSource));
            _cancelRouter = cancelRouter ?? throw new ArgumentNullException(nameof(cancelRouter));
            _inputGate = inputGate ?? throw new ArgumentNullException(nameof(inputGate));
            _gameFreeze = gameFreeze ?? throw new ArgumentNullException(nameof(gameFreeze));
            _appRunCoordinator = appRunCoordinator ?? throw new ArgumentNullException(nameof(appRunCoordinator));
            _audioCuePlayer = audioCuePlayer ?? throw new ArgumentNullException(nameof(audioCuePlayer));
        }

        /// <summary>
        /// Подписывается на события и скрывает view до первого request.
        /// </summary>
        public void Initialize()
        {
            EnsureNotDisposed();
            // A repeated call returns early, so the handlers are never subscribed twice.
            if (_isInitialized)
                return;

            _isInitialized = true;
            _inputSource.RunOverviewRequested += OnRunOverviewRequested;
            _appRunCoordinator.StateChanged += OnRunStateChanged;
            _view.CloseRequested += OnViewCloseRequested;
            _view.Hide();
        }

        /// <summary>
        /// Закрывает modal state и снимает все holds в фиксированном порядке.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            // Handlers are removed only if Initialize actually added them.
            if (_isInitialized)
            {
                _inputSource.RunOverviewRequested -= OnRunOverviewRequested;
                _appRunCoordinator.StateChanged -= OnRunStateChanged;
                _view.CloseRequested -= OnViewCloseRequested;
            }

            // Close also runs when the controller was never initialized or opened, because it
            // tolerates null leases. _isDisposed is already true here, so no closing cue plays.
            Close();
        }

        private void OnRunOverviewRequested()
        {
            if (_isDisposed || !_isInitialized)
                return;

            // The same request that opened the overview closes it, regardless of run state or
            // gate.
            if (_view.IsVisible)
            {
                Close();
                return;
            }

            // Another holder blocking input keeps the overview from opening. This controller's own
            // gate lease cannot cause this, because the visible case returned above.
            if (_appRunCoordinator.State != AppRunState.Run || _inputGate.IsBlocked)
                return;

            // The builder returns false until the player is published in SceneWorld, and the
            // request is then dropped without opening.
            if (!_snapshotBuilder.TryBuild(_sceneWorld, out var snapshot))
                return;

            Open(snapshot);
        }

        private void OnRunStateChanged(AppRunState state)
        {
            // Any state other than Run closes the overview. This also fires when nothing is open,
            // which Close handles because the leases are then null.
            if (_isDisposed || state == AppRunState.Run)
                return;

            Close();
        }

        private void OnViewCloseRequested()
        {
            if (_isDisposed || !_isInitialized)
                return;

            Close();
        }

        /// <summary>
        /// Registered as the cancel route only for the time the overview is open.
        /// </summary>
        private void OnCancelWhileOpen()
        {
            if (_isDisposed)
                return;

            Close();
        }

        private void Open(RunOverviewSnapshot snapshot)
        {
            if (snapshot == null)
                throw new ArgumentNullException(nameof(snapshot));

            // A second Open while any hold is still held does nothing, so leases are never
            // acquired twice.
            if (_inputLease != null || _freezeLease != null || _cancelRouteLease != null)
                return;

            // Leases are kept in locals until all three are acquired. The catch can then release
            // exactly what was obtained, even when a later acquire throws.
            IDisposable acquiredInputLease = null;
            IDisposable acquiredFreezeLease = null;
            IDisposable acquiredCancelLease = null;
            try
            {
                acquiredInputLease = _inputGate.Acquire(InputBlockReason.ModalUi);
                acquiredFreezeLease = _gameFreeze.Acquire(GameFreezeReason.ModalUi);
                acquiredCancelLease = _cancelRouter.Register(
                    UiCancelRoute.Handle(OnCancelWhileOpen));

                // The fields are set before Show, so if Show or Play throws, the catch disposes
                // through the locals and clears the fields. Close then cannot dispose them a
                // second time.
                _inputLease = acquiredInputLease;
                _freezeLease = acquiredFreezeLease;
                _cancelRouteLease = acquiredCancelLease;
                _view.Show(snapshot);
                _audioCuePlayer.Play(SharedAudioCueIds.RunCardSelectionOpened);
            }
            catch
            {
                Exception cleanup = null;

                // Released in reverse order: cancel route, then freeze, then input.
                TryDisposeLease(ref acquiredCancelLease, ref cleanup);
                TryDisposeLease(ref acquiredFreezeLease, ref cleanup);
                TryDisposeLease(ref acquiredInputLease, ref cleanup);

                _inputLease = null;
                _freezeLease = null;
                _cancelRouteLease = null;

                if (cleanup != null)
                    Debug.LogException(cleanup);

                // The original exception is rethrown. Only the first cleanup failure is logged
                // here, and later ones are logged inside TryDisposeLease.
                throw;
            }
        }

        private void Close()
        {
            // Read before Hide, so the closing cue plays only when the overview was actually
            // shown.
            var wasVisible = _view.IsVisible;
            Exception cleanupException = null;

            // A throwing Hide or Play is caught so that the leases below are still released.
            try
            {
                _view.Hide();
                if (wasVisible && !_isDisposed)
                    _audioCuePlayer.Play(SharedAudioCueIds.RunCardSelectionClosed);
            }
            catch (Exception exception)
            {
                cleanupException = exception;
            }

            TryDisposeLease(ref _cancelRouteLease, ref cleanupException);
            TryDisposeLease(ref _freezeLease, ref cleanupException);
            TryDisposeLease(ref _inputLease, ref cleanupException);

            if (cleanupException != null)
                Debug.LogException(cleanupException);
        }

        /// <summary>
        /// The ref is cleared before Dispose, so a lease whose Dispose throws is not disposed again
        /// later. The first failure is kept for the caller, and later ones are logged at once. For
        /// example, if both the cancel and freeze leases throw, the cancel failure is returned and
        /// the freeze failure is logged immediately.
        /// </summary>
        private static void TryDisposeLease(
            ref IDisposable lease,
            ref Exception cleanupException)
        {
            var current = lease;
            lease = null;
            if (current == null)
                return;

            try
            {
                current.Dispose();
            }
            catch (Exception exception)
            {
                if (cleanupException == null)
                    cleanupException = exception;
                else
                    Debug.LogException(exception);
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(RunOverviewController));
        }
    }
}
