/*
 * Shows a modal card choice whenever the reward scene service raises a reward request, then
 * applies the chosen card. While an offer is active, the controller holds input-gate and
 * game-freeze leases, and a non-null _activeOffer marks the modal as open. Choosing the reroll
 * utility id when it is not part of the offer asks the reward service for a replacement offer. Any
 * other offered id is applied through the application service, after which the pending reward is
 * completed and the modal closed. Initialize may run only once and throws on a second call,
 * whereas Dispose can be called repeatedly.
 */
using Raid.Application.Audio;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Gameplay.RunProgression;
using Raid.UI.RunProgression;
using System;
using UnityEngine;

namespace Raid.Composition.Gameplay.RunProgression
{
    /// <summary>
    /// Связывает run-scene Reward Request с modal run-card selection.
    /// <para>
    /// Gameplay runs only the selected card's effects. A shown decoy/not-selected
    /// offer does not mutate PlayerState or HandState.
    /// </para>
    /// </summary>
    public sealed class RunCardSelectionController : IDisposable
    {
        private readonly RunCardRewardSceneService _rewardService;
        private readonly PlayerRunProgressionApplicationService _applicationService;
        private readonly RunCardSelectionView _view;
        private readonly IInputGate _inputGate;
        private readonly IGameFreeze _gameFreeze;
        private readonly IAudioCuePlayer _audioCuePlayer;

        /// <summary>
        /// Both leases are non-null only while an offer is shown, and TryDisposeLease clears them.
        /// </summary>
        private IDisposable _inputLease;
        private IDisposable _freezeLease;
        /// <summary>
        /// Null means no modal is open. Selections arriving in that state are ignored.
        /// </summary>
        private RunCardOffer _activeOffer;
        private bool _isInitialized;
        private bool _isDisposed;

        /// <summary>
        /// Создаёт контроллер.
        /// </summary>
        public RunCardSelectionController(
            RunCardRewardSceneService rewardService,
            PlayerRunProgressionApplicationService applicationService,
            RunCardSelectionView view,
            IInputGate inputGate,
            IGameFreeze gameFreeze,
            IAudioCuePlayer audioCuePlayer)
        {
            _rewardService = rewardService ??
                throw new ArgumentNullException(nameof(rewardService));

            _applicationService = applicationService ??
                throw new ArgumentNullException(nameof(applicationService));

            _view = view ??
                throw new ArgumentNullException(nameof(view));

            _inputGate = inputGate ??
                throw new ArgumentNullException(nameof(inputGate));

            _gameFreeze = gameFreeze ??
                throw new ArgumentNullException(nameof(gameFreeze));

            _audioCuePlayer = audioCuePlayer ??
                throw new ArgumentNullException(nameof(audioCuePlayer));
        }

        /// <summary>
        /// Подписывается на reward request и card selection.
        /// </summary>
        public void Initialize()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(RunCardSelectionController));

            // Unlike the run-overview controller, a second Initialize throws instead of returning.
            if (_isInitialized)
                throw new InvalidOperationException(
                    "Run Card Selection Controller уже инициализирован.");

            _rewardService.RewardRequested += OnRewardRequested;
            _view.CardSelected += OnCardSelected;
            _isInitialized = true;
        }

        /// <summary>
        /// Закрывает acceptance и снимает freeze/input leases.
        /// Один cleanup-failure не блокирует освобождение остальных.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            if (_isInitialized)
            {
                _rewardService.RewardRequested -= OnRewardRequested;
                _view.CardSelected -= OnCardSelected;
                _isInitialized = false;
            }

            // Runs even if no offer was ever shown. _isDisposed is already true, so no closing cue
            // plays.
            CloseSelection();
        }

        private void OnRewardRequested(RunCardOffer offer)
        {
            // An overlapping request throws instead of replacing the current offer.
            if (_activeOffer != null)
                throw new InvalidOperationException("Run-card selection уже открыт.");

            // Leases stay in locals until both are acquired, so the catch can release exactly what
            // was obtained.
            IDisposable acquiredInputLease = null;
            IDisposable acquiredFreezeLease = null;
            try
            {
                acquiredInputLease = _inputGate.Acquire(InputBlockReason.ModalUi);
                acquiredFreezeLease = _gameFreeze.Acquire(GameFreezeReason.ModalUi);

                // The fields and _activeOffer are set before Show. If Show, Play or the reroll
                // query throws, the catch disposes through the locals and resets all three fields.
                _inputLease = acquiredInputLease;
                _freezeLease = acquiredFreezeLease;
                _activeOffer = offer;
                _view.Show(offer);
                _audioCuePlayer.Play(SharedAudioCueIds.RunCardSelectionOpened);
                _view.SetRerollAvailable(_rewardService.CanRerollPendingReward());
            }
            catch
            {
                Exception cleanup = null;
                // Released in reverse order: freeze first, then input.
                TryDisposeLease(ref acquiredFreezeLease, ref cleanup);
                TryDisposeLease(ref acquiredInputLease, ref cleanup);
                _freezeLease = null;
                _inputLease = null;
                _activeOffer = null;

                if (cleanup != null)
                    Debug.LogException(cleanup);

                throw;
            }
        }

        private void OnCardSelected(RunCardId cardId)
        {
            if (_activeOffer == null)
                return;

            // The reroll id triggers a reroll only when the offer does not itself contain it. When
            // the offer does contain it, it is applied like any other card.
            if (cardId == RunCardIds.UtilityReroll && !_activeOffer.Contains(cardId))
            {
                RerollActiveOffer();
                return;
            }

            // Ids that are not in the current offer are ignored.
            if (!_activeOffer.Contains(cardId))
                return;

            _view.SetInteractionEnabled(false);
            // This flag marks that the card was applied. A failure after that point closes the
            // modal, because the reward is already consumed. A failure inside
            // AcquireAndCompleteReward instead re-enables the view and keeps the offer and leases,
            // so the player can choose again.
            var rewardCompleted = false;
            try
            {
                _applicationService.AcquireAndCompleteReward(
                    cardId,
                    _rewardService.RewardSequenceIndex);
                rewardCompleted = true;
                _rewardService.CompletePendingReward();
                _audioCuePlayer.Play(SharedAudioCueIds.RunCardSelected);
            }
            catch
            {
                if (rewardCompleted)
                {
                    CloseSelection();
                }
                else
                {
                    try
                    {
                        // Re-enabling may itself throw. That failure is logged so the original
                        // exception is the one rethrown.
                        _view.SetInteractionEnabled(true);
                    }
                    catch (Exception cleanup)
                    {
                        Debug.LogException(cleanup);
                    }
                }

                throw;
            }

            CloseSelection();
        }

        private void RerollActiveOffer()
        {
            if (_activeOffer == null)
                return;

            _view.SetInteractionEnabled(false);
            try
            {
                // When no reroll is possible, the current offer stays active and interaction is
                // restored.
                if (!_rewardService.TryRerollPendingReward(out var rerolledOffer))
                {
                    _view.SetInteractionEnabled(true);
                    return;
                }

                // The new offer replaces the active one, so later Contains checks use the rerolled
                // cards.
                _activeOffer = rerolledOffer;
                _view.Show(rerolledOffer);
                _view.SetRerollAvailable(_rewardService.CanRerollPendingReward());
            }
            catch
            {
                _view.SetInteractionEnabled(true);
                throw;
            }
        }

        private void CloseSelection()
        {
            // Read before Hide, so the closing cue plays only when the view was shown.
            var wasVisible = _view.IsVisible;
            // Cleared before cleanup, so a selection arriving during or after closing is ignored.
            _activeOffer = null;

            Exception cleanupException = null;

            // A throwing Hide or Play is caught so that both leases are still released.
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

            // Freeze before input, the reverse of acquisition.
            TryDisposeLease(ref _freezeLease, ref cleanupException);
            TryDisposeLease(ref _inputLease, ref cleanupException);

            if (cleanupException != null)
                Debug.LogException(cleanupException);
        }

        /// <summary>
        /// The ref is cleared before Dispose, so a failing lease is not disposed again. The first
        /// failure is kept for the caller to log, and later ones are logged immediately.
        /// </summary>
        private static void TryDisposeLease(
            ref IDisposable lease,
            ref Exception cleanupException)
        {
            var currentLease = lease;
            lease = null;

            if (currentLease == null)
                return;

            try
            {
                currentLease.Dispose();
            }
            catch (Exception exception)
            {
                if (cleanupException == null)
                    cleanupException = exception;
                else
                    Debug.LogException(exception);
            }
        }
    }
}
