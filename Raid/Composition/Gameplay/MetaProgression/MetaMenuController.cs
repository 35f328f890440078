/*
 * Runs a modal menu for meta-progression cards. It opens the view only while the app run state is
 * Run and input is not blocked. While the menu is shown it holds an input block, a game freeze and
 * a cancel route as leases, and it releases all three when the menu closes, fails to open or is
 * disposed. Initialize must run before OpenAsync: it subscribes to view events and run-state
 * changes, and Dispose undoes that. Unlock and toggle requests from the view are first checked
 * against the loadout service, then either rejected with motion, sound and attention pulses on
 * related cards, or started as a tracked async task that rebuilds the whole view state when it
 * finishes. Opening, closing and card operations are gated on the _isOpening and _isClosing flags
 * and on whether _activeOperation has completed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.Audio;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Application.Lifetime;
using Raid.Application.MetaProgression;
using Raid.Application.Run;
using Raid.Core.MetaProgression;
using Raid.Gameplay.MetaProgression;
using Raid.UI.MetaProgression;
using Raid.UI.Navigation;
using UnityEngine;

namespace Raid.Composition.Gameplay.MetaProgression
{
    public sealed class MetaMenuController : IMetaMenuService, IDisposable
    {
        private readonly MetaMenuView _view;
        private readonly MetaProgressionState _metaState;
        private readonly MetaProgressionCoordinator _metaCoordinator;
        private readonly MetaCardCatalog _catalog;
        private readonly MetaCardLoadoutService _loadoutService;
        private readonly IInputGate _inputGate;
        private readonly IGameFreeze _gameFreeze;
        private readonly IUiCancelRouter _cancelRouter;
        private readonly AppRunCoordinator _appRunCoordinator;
        private readonly AppLifetime _appLifetime;

        /// <summary>
        /// Leases held while the menu is open. OpenAsync sets them together; TryDisposeLease clears
        /// them on close, on a failed open and on Dispose. Null means nothing is held.
        /// </summary>
        private IDisposable _inputLease;
        private IDisposable _freezeLease;
        private IDisposable _cancelRouteLease;
        private readonly IAudioCuePlayer _audioCuePlayer;

        /// <summary>
        /// _isOpening spans all of OpenAsync, including the await on the coordinator, so IsOpen is
        /// already true before the view becomes visible.
        /// </summary>
        private bool _isOpening;
        private bool _isClosing;
        private bool _isInitialized;
        private bool _isDisposed;
        /// <summary>
        /// Most recent close, unlock or toggle task. It starts completed so the first request is
        /// accepted. The UI handlers start a new task only once this one has completed, but a
        /// run-state change replaces it with a close without waiting.
        /// </summary>
        private Task _activeOperation = Task.CompletedTask;

        public MetaMenuController(
            MetaMenuView view,
            MetaProgressionState metaState,
            MetaProgressionCoordinator metaCoordinator,
            MetaCardCatalog catalog,
            MetaCardLoadoutService loadoutService,
            IInputGate inputGate,
            IGameFreeze gameFreeze,
            IUiCancelRouter cancelRouter,
            AppRunCoordinator appRunCoordinator,
            AppLifetime appLifetime,
            IAudioCuePlayer audioCuePlayer)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _metaState = metaState ?? throw new ArgumentNullException(nameof(metaState));
            _metaCoordinator = metaCoordinator ?? throw new ArgumentNullException(nameof(metaCoordinator));
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _loadoutService = loadoutService ?? throw new ArgumentNullException(nameof(loadoutService));
            _inputGate = inputGate ?? throw new ArgumentNullException(nameof(inputGate));
            _gameFreeze = gameFreeze ?? throw new ArgumentNullException(nameof(gameFreeze));
            _cancelRouter = cancelRouter ?? throw new ArgumentNullException(nameof(cancelRouter));
            _appRunCoordinator = appRunCoordinator ?? throw new ArgumentNullException(nameof(appRunCoordinator));
            _appLifetime = appLifetime ?? throw new ArgumentNullException(nameof(appLifetime));
            _audioCuePlayer = audioCuePlayer ?? throw new ArgumentNullException(nameof(audioCuePlayer));
        }

        /// <summary>
        /// True from the start of OpenAsync until the view reports hidden, and false after Dispose
        /// whatever the view reports.
        /// </summary>
        public bool IsOpen
        {
            get { return !_isDisposed && (_view.IsVisible || _isOpening); }
        }

        /// <summary>
        /// A repeated call returns without subscribing twice. OpenAsync throws
        /// InvalidOperationException until this has run.
        /// </summary>
        public void Initialize()
        {
            EnsureNotDisposed();
            if (_isInitialized)
            {
                return;
            }
            _view.CloseRequested += OnCloseRequested;
            _view.UnlockRequested += OnUnlockRequested;
            _view.ToggleRequested += OnToggleRequested;
            _appRunCoordinator.StateChanged += OnAppRunStateChanged;
            _isInitialized = true;
        }

        /// <summary>
        /// Returns false with nothing acquired when the menu is already opening, closing, visible
        /// or busy, or when the run state is not Run or input is blocked. Otherwise it returns
        /// whether the view is visible once showing finishes, and it rethrows on failure or
        /// cancellation after undoing everything it acquired.
        /// </summary>
        public async Task<bool> OpenAsync(CancellationToken cancellationToken)
        {
            EnsureReady();
            if (_isOpening || _isClosing || _view.IsVisible ||
                !_activeOperation.IsCompleted)
            {
                return false;
            }
            if (_appRunCoordinator.State != AppRunState.Run ||
                _inputGate.IsBlocked)
            {
                return false;
            }

            _isOpening = true;
            IDisposable inputLease = null;
            IDisposable freezeLease = null;
            IDisposable cancelRouteLease = null;
            // Linked so that either the caller's token or app shutdown cancels the open. The
            // source is disposed when the method exits.
            using var linkedSource = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken, _appLifetime.Token);
            var token = linkedSource.Token;
            try
            {
                await _metaCoordinator.InitializeAsync(token);
                token.ThrowIfCancellationRequested();
                // Checked again because the run state or the input gate can change while the
                // coordinator initializes. Returning false here is safe since no lease has been
                // taken yet.
                if (_appRunCoordinator.State != AppRunState.Run ||
                    _inputGate.IsBlocked)
                {
                    return false;
                }
                // Leases go into locals first so the catch block can release exactly what this
                // call acquired, even if a later Acquire or Register throws before the fields are
                // assigned.
                inputLease = _inputGate.Acquire(InputBlockReason.ModalUi);
                freezeLease = _gameFreeze.Acquire(GameFreezeReason.ModalUi);
                cancelRouteLease = _cancelRouter.Register(
                    UiCancelRoute.Handle(OnCancelWhileOpen));
                _inputLease = inputLease;
                _freezeLease = freezeLease;
                _cancelRouteLease = cancelRouteLease;
                var viewState = BuildViewState();
                // IsVisible is read right after ShowAsync starts rather than after awaiting it, so
                // the open cue plays at the start of showing, and only if the view already reports
                // itself visible.
                var opening = _view.ShowAsync(viewState);
                if (_view.IsVisible)
                {
                    _audioCuePlayer.Play(AudioCueId.UiOpen);
                }
                await opening;
                token.ThrowIfCancellationRequested();
                return _view.IsVisible;
            }
            catch
            {
                // On any exception, including cancellation, the view is hidden if shown. Leases
                // are then released in the reverse of their acquisition order. The first cleanup
                // error is logged here, later ones inside TryDisposeLease, and the original
                // exception is rethrown.
                Exception cleanupException = null;
                try
                {
                    if (_view.IsVisible)
                    {
                        await _view.HideAsync();
                    }
                }
                catch (Exception exception)
                {
                    cleanupException = exception;
                }
                TryDisposeLease(ref cancelRouteLease, ref cleanupException);
                TryDisposeLease(ref freezeLease, ref cleanupException);
                TryDisposeLease(ref inputLease, ref cleanupException);
                // The fields hold the same leases as the locals, but TryDisposeLease only nulled
                // the locals, so the fields are cleared here to avoid keeping disposed leases.
                _cancelRouteLease = null;
                _freezeLease = null;
                _inputLease = null;
                if (cleanupException != null)
                {
                    Debug.LogException(cleanupException);
                }
                throw;
            }
            finally
            {
                // Cleared on every exit path, including the early false return after the
                // coordinator await.
                _isOpening = false;
            }
        }

        /// <summary>
        /// Repeated calls return immediately. It unsubscribes only if Initialize ran and releases
        /// any held leases. It neither hides the view nor waits for _activeOperation.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }
            // Set first so that async operations resuming after their awaits see it and leave the
            // view alone.
            _isDisposed = true;
            if (_isInitialized)
            {
                _view.CloseRequested -= OnCloseRequested;
                _view.UnlockRequested -= OnUnlockRequested;
                _view.ToggleRequested -= OnToggleRequested;
                _appRunCoordinator.StateChanged -= OnAppRunStateChanged;
                _isInitialized = false;
            }
            Exception cleanupException = null;
            TryDisposeLease(ref _cancelRouteLease, ref cleanupException);
            TryDisposeLease(ref _freezeLease, ref cleanupException);
            TryDisposeLease(ref _inputLease, ref cleanupException);
            if (cleanupException != null)
            {
                Debug.LogException(cleanupException);
            }
        }

        /// <summary>
        /// The view's close request and the cancel route both go through the same guarded close.
        /// </summary>
        private void OnCloseRequested()
        {
            if (!CanCloseFromUi())
            {
                return;
            }
            _activeOperation = CloseAndReportAsync();
        }

        /// <summary>
        /// Registered as the cancel handler in OpenAsync and unregistered when the cancel-route
        /// lease is released.
        /// </summary>
        private void OnCancelWhileOpen()
        {
            if (!CanCloseFromUi())
            {
                return;
            }
            _activeOperation = CloseAndReportAsync();
        }

        /// <summary>
        /// The controller must be idle and the loadout rules must allow the unlock before the async
        /// unlock starts. Both rejection paths call RejectUnlock on the view.
        /// </summary>
        private void OnUnlockRequested(MetaCardId cardId)
        {
            if (!CanStartCardOperation())
            {
                _view.RejectUnlock(cardId);
                _view.PlayRejectMotion(cardId);
                return;
            }
            // A synchronous precheck only. UnlockAsync can still return a rule or save failure,
            // which UnlockAndRefreshAsync handles.
            var failure = _loadoutService.GetUnlockFailure(cardId);
            if (failure != MetaCardLoadoutFailure.None)
            {
                _view.RejectUnlock(cardId);
                PresentUnlockRejectFeedback(cardId, failure);
                return;
            }
            _activeOperation = UnlockAndRefreshAsync(cardId);
        }

        /// <summary>
        /// The reject motion plays for every failure. Only PrerequisiteLocked and
        /// InsufficientExperience add further feedback; any other failure ends after the motion.
        /// </summary>
        private void PresentUnlockRejectFeedback(
            MetaCardId cardId,
            MetaCardLoadoutFailure failure)
        {
            _view.PlayRejectMotion(cardId);
            switch (failure)
            {
                case MetaCardLoadoutFailure.PrerequisiteLocked:
                    // Pulses every locked card up the prerequisite chain. Example: C needs B, B
                    // needs A, and A and B are locked, giving [A, B]. The reject sound and
                    // experience pulse play only if A, the deepest locked card, itself fails for
                    // lack of experience.
                    var missingPrerequisites = new List<MetaCardId>();
                    CollectLockedUnlockPrerequisites(cardId, missingPrerequisites);
                    for (var index = 0; index < missingPrerequisites.Count; index++)
                    {
                        _view.PlayAttentionPulse(missingPrerequisites[index]);
                    }
                    // Empty when the card has no catalog entry or no prerequisite, or its
                    // prerequisite is already unlocked. In that case only the reject motion plays.
                    if (missingPrerequisites.Count <= 0)
                    {
                        return;
                    }
                    if (_loadoutService.GetUnlockFailure(missingPrerequisites[0]) ==
                        MetaCardLoadoutFailure.InsufficientExperience)
                    {
                        _audioCuePlayer.Play(AudioCueId.UiReject);
                        _view.PulseExperience();
                    }
                    return;
                case MetaCardLoadoutFailure.InsufficientExperience:
                    _audioCuePlayer.Play(AudioCueId.UiReject);
                    _view.PulseExperience();
                    return;
            }
        }

        /// <summary>
        /// Feedback for a rejected activate or deactivate. NotUnlocked and any unlisted failure get
        /// only the reject motion.
        /// </summary>
        private void PresentToggleRejectFeedback(
            MetaCardId cardId,
            bool isActive,
            MetaCardLoadoutFailure failure)
        {
            _view.PlayRejectMotion(cardId);
            switch (failure)
            {
                case MetaCardLoadoutFailure.InsufficientSkillCapacity:
                    _audioCuePlayer.Play(AudioCueId.UiReject);
                    _view.PulseSkillCapacity();
                    return;
                case MetaCardLoadoutFailure.PrerequisiteInactive:
                    // Points at the inactive prerequisites that must be activated first, deepest
                    // first.
                    var missingPrerequisites = new List<MetaCardId>();
                    CollectInactivePrerequisites(cardId, missingPrerequisites);
                    for (var index = 0; index < missingPrerequisites.Count; index++)
                    {
                        _view.PlayAttentionPulse(missingPrerequisites[index]);
                    }
                    return;
                case MetaCardLoadoutFailure.DependentCardActive:
                    // Points at the active cards that depend on this one, directly or through
                    // other active cards, and so must be deactivated first.
                    var activeDependents = new List<MetaCardId>();
                    CollectActiveDependents(cardId, activeDependents);
                    for (var index = 0; index < activeDependents.Count; index++)
                    {
                        _view.PlayAttentionPulse(activeDependents[index]);
                    }
                    return;
                case MetaCardLoadoutFailure.NotUnlocked:
                    return;
            }
        }

        /// <summary>
        /// Walks up the prerequisite chain from cardId and stops at a card with no prerequisite or
        /// at the first unlocked prerequisite. Each definition has one optional prerequisite, so
        /// the walk follows a single chain.
        /// </summary>
        private void CollectLockedUnlockPrerequisites(
            MetaCardId cardId,
            List<MetaCardId> result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }
            if (!_catalog.TryGet(cardId, out var definition) ||
                !definition.PrerequisiteCardId.HasValue)
            {
                return;
            }
            var prerequisiteCardId = definition.PrerequisiteCardId.Value;
            if (_metaState.IsCardUnlocked(prerequisiteCardId))
            {
                return;
            }
            // Recursing before AddUnique places the deeper prerequisite ahead of the nearer one.
            CollectLockedUnlockPrerequisites(prerequisiteCardId, result);
            AddUnique(prerequisiteCardId, result);
        }

        /// <summary>
        /// Same walk as CollectLockedUnlockPrerequisites, but it stops at the first active
        /// prerequisite instead of the first unlocked one.
        /// </summary>
        private void CollectInactivePrerequisites(
            MetaCardId cardId,
            List<MetaCardId> result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }
            if (!_catalog.TryGet(cardId, out var definition) ||
                !definition.PrerequisiteCardId.HasValue)
            {
                return;
            }
            var prerequisiteCardId = definition.PrerequisiteCardId.Value;
            if (_metaState.IsCardActive(prerequisiteCardId))
            {
                return;
            }
            CollectInactivePrerequisites(prerequisiteCardId, result);
            AddUnique(prerequisiteCardId, result);
        }

        /// <summary>
        /// Scans the whole catalog for active cards whose prerequisite is cardId, then recurses
        /// into each one found. An inactive dependent ends that branch, so active cards below it
        /// are not collected.
        /// </summary>
        private void CollectActiveDependents(
            MetaCardId cardId,
            List<MetaCardId> result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }
            for (var index = 0; index < _catalog.Count; index++)
            {
                var definition = _catalog.GetAt(index);
                if (!definition.PrerequisiteCardId.HasValue)
                {
                    continue;
                }
                if (definition.PrerequisiteCardId.Value != cardId ||
                    !_metaState.IsCardActive(definition.Id))
                {
                    continue;
                }
                AddUnique(definition.Id, result);
                // Adding before recursing lists a direct dependent ahead of its own dependents,
                // the reverse of the prerequisite collectors.
                CollectActiveDependents(definition.Id, result);
            }
        }

        /// <summary>
        /// Linear scan that keeps first-insertion order. The collectors rely on that order for
        /// their deepest-first and dependents-after results.
        /// </summary>
        private static void AddUnique(MetaCardId cardId, List<MetaCardId> result)
        {
            for (var index = 0; index < result.Count; index++)
            {
                if (result[index] == cardId)
                {
                    return;
                }
            }
            result.Add(cardId);
        }

        /// <summary>
        /// Locked cards get only the reject motion, before the loadout service is consulted. For
        /// unlocked cards, the card's current active state decides whether deactivation or
        /// activation is checked.
        /// </summary>
        private void OnToggleRequested(MetaCardId cardId)
        {
            if (!CanStartCardOperation())
            {
                _view.PlayRejectMotion(cardId);
                return;
            }

            var isUnlocked = _metaState.IsCardUnlocked(cardId);
            if (!isUnlocked)
            {
                _view.PlayRejectMotion(cardId);
                return;
            }
            var isActive = _metaState.IsCardActive(cardId);
            var failure = isActive
                ? _loadoutService.GetDeactivateFailure(cardId)
                : _loadoutService.GetActivateFailure(cardId);
            if (failure != MetaCardLoadoutFailure.None)
            {
                PresentToggleRejectFeedback(cardId, isActive, failure);
                return;
            }
            // ToggleAndRefreshAsync reads the active state again itself rather than taking
            // isActive from here.
            _activeOperation = ToggleAndRefreshAsync(cardId);
        }

        /// <summary>
        /// Leaving the Run state closes a visible menu. Returning to Run does nothing, so the menu
        /// is not reopened automatically.
        /// </summary>
        private void OnAppRunStateChanged(AppRunState state)
        {
            if (_isDisposed || state == AppRunState.Run)
            {
                return;
            }
            // Unlike the UI close handlers, this does not check _isOpening or _activeOperation, so
            // it can start a close while an unlock or toggle task is still running.
            if (!_view.IsVisible || _isClosing)
            {
                return;
            }
            _activeOperation = CloseAndReportAsync();
        }

        /// <summary>
        /// Interaction stays disabled for the whole operation. It is re-enabled in finally only if
        /// the controller is alive and the view is still visible, so a close during the await
        /// leaves it disabled.
        /// </summary>
        private async Task UnlockAndRefreshAsync(MetaCardId cardId)
        {
            _view.SetInteractionEnabled(false);
            try
            {
                var result = await _loadoutService.UnlockAsync(
                    cardId,
                    _appLifetime.Token);
                // Dispose may have run during the await; in that case the view is left untouched.
                if (_isDisposed)
                {
                    return;
                }
                // Rule failures get the same feedback as the synchronous precheck, and any other
                // failure gets only the reject motion. Either kind is then logged.
                if (!result.IsSuccess)
                {
                    _view.RejectUnlock(cardId);
                    if (result.IsRuleFailure)
                    {
                        PresentUnlockRejectFeedback(cardId, result.RuleFailure);
                    }
                    else
                    {
                        _view.PlayRejectMotion(cardId);
                    }
                    ReportOperationFailure("unlock", cardId, result);
                }
                else
                {
                    _audioCuePlayer.Play(AudioCueId.UiProgression);
                }
                // Rebuilt after both success and failure, so the nodes, experience and skill
                // points match the progression state after the attempt.
                _view.ApplyState(BuildViewState());
            }
            catch (OperationCanceledException)
                when (_appLifetime.Token.IsCancellationRequested)
            {
                // Only cancellation caused by app shutdown is handled here. Any other
                // OperationCanceledException falls through to the general catch and is logged.
                if (!_isDisposed)
                {
                    _view.RejectUnlock(cardId);
                    _view.PlayRejectMotion(cardId);
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                if (!_isDisposed)
                {
                    _view.RejectUnlock(cardId);
                    _view.PlayRejectMotion(cardId);
                    _view.ApplyState(BuildViewState());
                }
            }
            finally
            {
                if (!_isDisposed && _view.IsVisible)
                {
                    _view.SetInteractionEnabled(true);
                }
            }
        }

        /// <summary>
        /// isActive is read before the await and keeps describing the pre-toggle state. It picks
        /// the service call and the logged verb, and limits the progression cue to successful
        /// activations.
        /// </summary>
        private async Task ToggleAndRefreshAsync(MetaCardId cardId)
        {
            _view.SetInteractionEnabled(false);
            try
            {
                var isActive = _metaState.IsCardActive(cardId);
                var result = isActive
                    ? await _loadoutService.DeactivateAsync(cardId, _appLifetime.Token)
                    : await _loadoutService.ActivateAsync(cardId, _appLifetime.Token);
                if (_isDisposed)
                {
                    return;
                }
                if (!result.IsSuccess)
                {
                    if (result.IsRuleFailure)
                    {
                        PresentToggleRejectFeedback(
                            cardId,
                            isActive,
                            result.RuleFailure);
                    }
                    else
                    {
                        _view.PlayRejectMotion(cardId);
                    }
                    ReportOperationFailure(
                        isActive ? "deactivate" : "activate",
                        cardId,
                        result);
                }
                else if (!isActive)
                {
                    _audioCuePlayer.Play(AudioCueId.UiProgression);
                }
                _view.ApplyState(BuildViewState());
            }
            catch (OperationCanceledException)
                when (_appLifetime.Token.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                if (!_isDisposed)
                {
                    _view.PlayRejectMotion(cardId);
                    _view.ApplyState(BuildViewState());
                }
            }
            finally
            {
                if (!_isDisposed && _view.IsVisible)
                {
                    _view.SetInteractionEnabled(true);
                }
            }
        }

        /// <summary>
        /// Wraps CloseCoreAsync for fire-and-forget use from event handlers. Errors are logged
        /// instead of being left on the stored task, and cancellation from app shutdown is ignored.
        /// </summary>
        private async Task CloseAndReportAsync()
        {
            try
            {
                await CloseCoreAsync();
            }
            catch (OperationCanceledException)
                when (_appLifetime.Token.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Does nothing when already closing or disposed. A hide error is captured rather than
        /// thrown at once, so finally still releases all three leases and resets _isClosing before
        /// the error is rethrown.
        /// </summary>
        private async Task CloseCoreAsync()
        {
            if (_isDisposed || _isClosing)
            {
                return;
            }
            _isClosing = true;
            Exception cleanupException = null;
            try
            {
                _view.SetInteractionEnabled(false);
                if (_view.IsVisible)
                {
                    _audioCuePlayer.Play(AudioCueId.UiClose);
                    await _view.HideAsync();
                }
            }
            catch (Exception exception)
            {
                cleanupException = exception;
            }
            finally
            {
                // Same release order as the failure path in OpenAsync: cancel route, then freeze,
                // then input last.
                TryDisposeLease(ref _cancelRouteLease, ref cleanupException);
                TryDisposeLease(ref _freezeLease, ref cleanupException);
                TryDisposeLease(ref _inputLease, ref cleanupException);
                _isClosing = false;
            }
            if (cleanupException != null)
            {
                throw cleanupException;
            }
        }

        /// <summary>
        /// Builds a full view state from scratch. It holds one node per catalog entry in catalog
        /// order, plus the experience balance from a fresh snapshot and skill points used against
        /// capacity.
        /// </summary>
        private MetaMenuViewState BuildViewState()
        {
            var snapshot = _metaState.CaptureSnapshot();
            var nodes = new MetaCardNodeViewState[_catalog.Count];
            for (var index = 0; index < _catalog.Count; index++)
            {
                var cardId = _catalog.GetAt(index).Id;
                var isUnlocked = _metaState.IsCardUnlocked(cardId);
                var isActive = _metaState.IsCardActive(cardId);
                var unlockFailure = _loadoutService.GetUnlockFailure(cardId);
                // An active card's node carries the reason it cannot be deactivated; an inactive
                // card's node carries the reason it cannot be activated.
                var loadoutFailure = isActive
                    ? _loadoutService.GetDeactivateFailure(cardId)
                    : _loadoutService.GetActivateFailure(cardId);
                nodes[index] = new MetaCardNodeViewState(
                    cardId,
                    isUnlocked,
                    isActive,
                    unlockFailure,
                    loadoutFailure);
            }
            return new MetaMenuViewState(
                snapshot.ExperienceBalance,
                _loadoutService.GetUsedSkillPoints(),
                _loadoutService.GetSkillCapacity(),
                nodes);
        }

        /// <summary>
        /// Card operations need the menu fully open and idle: initialized, visible, neither opening
        /// nor closing, and with no earlier task still pending.
        /// </summary>
        private bool CanStartCardOperation()
        {
            return !_isDisposed && _isInitialized && _view.IsVisible &&
                !_isOpening && !_isClosing && _activeOperation.IsCompleted;
        }

        /// <summary>
        /// Same conditions as CanStartCardOperation, so a close request from the UI is ignored
        /// while an unlock or toggle is still running.
        /// </summary>
        private bool CanCloseFromUi()
        {
            return !_isDisposed && _isInitialized && _view.IsVisible &&
                !_isOpening && !_isClosing && _activeOperation.IsCompleted;
        }

        /// <summary>
        /// Logs rule failures and save failures as warnings. A failed result that is neither
        /// produces no log here.
        /// </summary>
        private static void ReportOperationFailure(
            string operation,
            MetaCardId cardId,
            MetaCardLoadoutOperationResult result)
        {
            if (result.IsRuleFailure)
            {
                Debug.LogWarning(
                    "Meta Card " + operation +
                    " '" + cardId + "' отклонён: " + result.RuleFailure + ".");
                return;
            }
            if (result.IsSaveFailure)
            {
                Debug.LogWarning(
                    "Meta Card " + operation +
                    " '" + cardId + "' не сохранён: " + result.SaveFailure.Value + ".");
            }
        }

        /// <summary>
        /// Clears the reference before disposing, so the same slot is never disposed twice even if
        /// Dispose throws. The first error is returned through cleanupException for the caller to
        /// log or rethrow, and later errors are logged here.
        /// </summary>
        private static void TryDisposeLease(
            ref IDisposable lease,
            ref Exception cleanupException)
        {
            var localLease = lease;
            lease = null;
            if (localLease == null)
            {
                return;
            }
            try
            {
                localLease.Dispose();
            }
            catch (Exception exception)
            {
                if (cleanupException == null)
                {
                    cleanupException = exception;
                    return;
                }
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Used by OpenAsync: disposal is reported first, then a missing Initialize call.
        /// </summary>
        private void EnsureReady()
        {
            EnsureNotDisposed();
            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    nameof(MetaMenuController) + " не был инициализирован.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(MetaMenuController));
            }
        }
    }
}
