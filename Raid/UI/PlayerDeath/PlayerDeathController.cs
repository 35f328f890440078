/*
 * Runs a modal end-of-run screen in three modes: after player death, after run completion, and as
 * a confirmation before a manual restart. On death, a checkpoint save starts first, and the screen
 * opens only after the save and the first-death record finish. On completion, the screen opens at
 * once in a busy state and is unbusied when the save ends. While it is shown, the screen holds
 * input, freeze and cancel-route leases, which CloseScreen releases. Restart and return-to-menu go
 * through AppRunCoordinator and reopen the screen with a localized error if they fail. Initialize
 * must run before ReportDeath, PrepareDeathCheckpoint or ConfirmManualRestartAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Application.Lifetime;
using Raid.Application.Localization;
using Raid.Application.Run;
using Raid.Application.Save;
using Raid.Application.SceneFlow;
using Raid.Core.Results;
using Raid.UI.Navigation;
using UnityEngine;

namespace Raid.UI.PlayerDeath
{
    /// <summary>
    /// Оркестратор экрана смерти игрока.
    /// Сначала фиксирует доменное состояние и сохраняет terminal checkpoint.
    /// Последующие действия идемпотентны на уровне UI Flow: повторный нажим кнопки и Escape не создают второй restart/return.
    /// </summary>
    public sealed class PlayerDeathController : IDisposable
    {
        private readonly PlayerDeathView _view;
        private readonly IInputGate _inputGate;
        private readonly IGameFreeze _gameFreeze;
        private readonly IUiCancelRouter _cancelRouter;
        private readonly AppRunCoordinator _appRunCoordinator;
        private readonly AppLifetime _appLifetime;
        private readonly ILocalization _localization;
        private readonly ICurrentRunCheckpointGateway _runCheckpointGateway;
        private readonly ICurrentRunCombatStatisticsReader _runCombatStatisticsReader;

        /// <summary>
        /// These three leases are non-null only while the screen is open. OpenScreen sets them
        /// together, and CloseScreen disposes them in the reverse order of acquisition.
        /// </summary>
        private IDisposable _inputLease;
        private IDisposable _freezeLease;
        private IDisposable _cancelRouteLease;
        /// <summary>
        /// The pending terminal save. Its reference identifies the current death flow, so
        /// OpenAfterDeathCheckpointAsync can tell whether its flow was reset or replaced while it
        /// waited. It stays set until ResetTerminalFlow, so repeated PrepareDeathCheckpoint calls
        /// reuse one save.
        /// </summary>
        private Task<Result<RunSessionSaveResult, RunSessionOperationFailure>> _terminalCheckpointOperation;
        /// <summary>
        /// Set only while ConfirmManualRestartAsync is waiting. The buttons and Escape resolve it
        /// with true (restart) or false (decline), and Dispose cancels it.
        /// </summary>
        private TaskCompletionSource<bool> _manualRestartDecisionSource;

        /// <summary>
        /// The last flow task started by this controller. The button handlers ignore clicks until
        /// it completes, so a double click cannot start a second restart or return. It starts
        /// completed so the first click is accepted.
        /// </summary>
        private Task _activeOperation = Task.CompletedTask;
        private PlayerRunTerminalMode _terminalMode = PlayerRunTerminalMode.Death;
        private RunCombatStatisticsSaveDocument _terminalStatistics = RunCombatStatisticsSaveDocument.Empty;
        /// <summary>
        /// Set when any terminal flow begins (death, completion or manual restart) and cleared only
        /// by ResetTerminalFlow. Until then it blocks any other flow from starting.
        /// </summary>
        private bool _isTerminalReportStarted;
        private bool _isInitialized;
        private bool _isOpen;
        private bool _isDisposed;

        public PlayerDeathController(
            PlayerDeathView view,
            IInputGate inputGate,
            IGameFreeze gameFreeze,
            IUiCancelRouter cancelRouter,
            ICurrentRunCheckpointGateway runCheckpointGateway,
            ICurrentRunCombatStatisticsReader runCombatStatisticsReader,
            AppRunCoordinator appRunCoordinator,
            AppLifetime appLifetime,
            ILocalization localization)
        {
            // Every dependency is required, and the constructor subscribes to nothing; event
            // wiring waits for Initialize.
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _inputGate = inputGate ?? throw new ArgumentNullException(nameof(inputGate));
            _gameFreeze = gameFreeze ?? throw new ArgumentNullException(nameof(gameFreeze));
            _cancelRouter = cancelRouter ?? throw new ArgumentNullException(nameof(cancelRouter));
            _runCheckpointGateway = runCheckpointGateway ?? throw new ArgumentNullException(nameof(runCheckpointGateway));
            _runCombatStatisticsReader = runCombatStatisticsReader ?? throw new ArgumentNullException(nameof(runCombatStatisticsReader));
            _appRunCoordinator = appRunCoordinator ?? throw new ArgumentNullException(nameof(appRunCoordinator));
            _appLifetime = appLifetime ?? throw new ArgumentNullException(nameof(appLifetime));
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        }

        public bool IsOpen => _isOpen;

        /// <summary>
        /// Repeated calls do nothing after the first, so events are never subscribed twice.
        /// </summary>
        public void Initialize()
        {
            EnsureNotDisposed();

            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;
            _view.RestartRequested += OnRestartRequested;
            _view.MainMenuRequested += OnMainMenuRequested;
            _appRunCoordinator.StateChanged += OnRunStateChanged;
            _appRunCoordinator.RunCompletionRequested += OnRunCompletionRequested;
            // The view starts hidden, which keeps it consistent with _isOpen being false.
            _view.Hide();
        }

        /// <summary>
        /// Синхронно запускает сохранение checkpoint смерти до ожидания его результата.
        /// </summary>
        public void PrepareDeathCheckpoint()
        {
            EnsureReady();

            // Once a save exists it is reused. For example, PrepareDeathCheckpoint followed by
            // ReportDeath saves only once, and ReportDeath awaits that same task.
            if (_terminalCheckpointOperation != null)
            {
                return;
            }

            // The task is stored before anything awaits it, so the save begins synchronously on
            // this call.
            _terminalCheckpointOperation = SaveTerminalCheckpointAsync(RunCheckpointSaveReason.PlayerDeath);
        }

        public void ReportDeath()
        {
            EnsureReady();

            // A second death report, or one that arrives while a completion or manual-restart flow
            // is active, is ignored.
            if (_isOpen || _isTerminalReportStarted)
            {
                return;
            }

            _isTerminalReportStarted = true;
            _terminalMode = PlayerRunTerminalMode.Death;
            _terminalStatistics = RunCombatStatisticsSaveDocument.Empty;
            PrepareDeathCheckpoint();
            // The screen is not opened here; OpenAfterDeathCheckpointAsync opens it once the save
            // has finished.
            _activeOperation = OpenAfterDeathCheckpointAsync(_terminalCheckpointOperation);
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _manualRestartDecisionSource?.TrySetCanceled();
            _manualRestartDecisionSource = null;

            if (_isInitialized)
            {
                _view.RestartRequested -= OnRestartRequested;
                _view.MainMenuRequested -= OnMainMenuRequested;
                _appRunCoordinator.StateChanged -= OnRunStateChanged;
                _appRunCoordinator.RunCompletionRequested -= OnRunCompletionRequested;
            }

            CloseScreen();
        }

        private void OnRunCompletionRequested()
        {
            // This is an event handler, so it returns silently in the cases where the public
            // methods would throw.
            if (_isDisposed || !_isInitialized || _isOpen || _isTerminalReportStarted)
            {
                return;
            }

            _isTerminalReportStarted = true;
            _terminalMode = PlayerRunTerminalMode.Completed;
            _terminalStatistics = RunCombatStatisticsSaveDocument.Empty;
            // Unlike the death path, the screen opens before the save, and the busy state stays
            // until FinishCompletionCheckpointAsync clears it.
            OpenScreen();
            _view.SetBusy(true);
            // This replaces any _terminalCheckpointOperation already present, including one
            // started by PrepareDeathCheckpoint.
            _terminalCheckpointOperation = SaveTerminalCheckpointAsync(RunCheckpointSaveReason.RunCompleted);
            _activeOperation = FinishCompletionCheckpointAsync(_terminalCheckpointOperation);
        }

        private void OnRestartRequested()
        {
            // Clicks are ignored while the screen is closed or while a previous flow task is still
            // running.
            if (!_isOpen || !_activeOperation.IsCompleted)
            {
                return;
            }

            // In manual-restart mode the button only answers the pending confirmation with true.
            // The caller of ConfirmManualRestartAsync carries out the restart.
            if (_terminalMode == PlayerRunTerminalMode.ManualRestart)
            {
                _manualRestartDecisionSource?.TrySetResult(true);
                return;
            }

            _activeOperation = RestartAsync();
        }

        private void OnMainMenuRequested()
        {
            if (!_isOpen || !_activeOperation.IsCompleted)
            {
                return;
            }

            // In manual-restart mode this answers the confirmation with false instead of leaving
            // the run.
            if (_terminalMode == PlayerRunTerminalMode.ManualRestart)
            {
                _manualRestartDecisionSource?.TrySetResult(false);
                return;
            }

            _activeOperation = ReturnToMainMenuAsync();
        }

        /// <summary>
        /// This is registered as the cancel route only in manual-restart mode, so Escape counts as
        /// declining the restart.
        /// </summary>
        private void OnManualRestartCancelled()
        {
            if (_terminalMode != PlayerRunTerminalMode.ManualRestart)
            {
                return;
            }

            _manualRestartDecisionSource?.TrySetResult(false);
        }

        private void OnRunStateChanged(AppRunState state)
        {
            if (_isDisposed)
            {
                return;
            }

            // A return to the host ends the run and any terminal flow. A pending confirmation
            // resolves as "no", the state resets, and the leases are released.
            if (state == AppRunState.Host)
            {
                _manualRestartDecisionSource?.TrySetResult(false);
                ResetTerminalFlow();
                CloseScreen();
                return;
            }

            // Resets on Host only when no screen is showing and no operation is in flight.
            // Otherwise it would erase mode and statistics that a screen or task still uses.
            if (state == AppRunState.Host &&
                !_isOpen &&
                _activeOperation.IsCompleted)
            {
                // This clears mode, checkpoint and statistics, but leaves the screen and its
                // leases alone.
                ResetTerminalFlow();
            }
        }

        private async Task RestartAsync()
        {
            _view.SetBusy(true);
            _view.ShowError(string.Empty);

            // Only Completed mode maps to RunRestartReason.Completed. Death mode maps to Death,
            // and manual-restart clicks never reach this method because OnRestartRequested returns
            // earlier.
            RunRestartReason restartReason = _terminalMode == PlayerRunTerminalMode.Completed
                ? RunRestartReason.Completed
                : RunRestartReason.Death;

            // The screen and its leases are released before the scene change starts. On failure,
            // OpenScreen acquires them again and shows the error.
            CloseScreen();

            try
            {
                Result<RunSceneEntryResult, AppRunOperationFailure> result =
                    await _appRunCoordinator.RestartAsync(restartReason, _appLifetime.Token);

                // After Dispose the leases are already gone, so no UI is touched.
                if (_isDisposed)
                {
                    return;
                }

                if (result.IsFailure)
                {
                    OpenScreen();
                    _view.ShowError(GetRestartFailureMessage(result.Error));
                    return;
                }

                // A failure to save the new run's entry checkpoint is only logged, because the
                // restart itself has already succeeded.
                RunEntryCheckpointOutcome checkpointOutcome = result.Value.CheckpointOutcome;

                if (checkpointOutcome.IsFailure)
                {
                    Debug.LogWarning($"Restart Run зафиксирован, но стартовый checkpoint нового Run не сохранён: {checkpointOutcome.Failure}.");
                }

                // The flow resets only on success. On failure, mode and statistics stay so the
                // reopened screen shows the same content.
                ResetTerminalFlow();
            }
            catch (OperationCanceledException)
            {
                // Cancellation caused by Dispose or by app shutdown is silent; any other
                // cancellation is logged, and the screen stays closed.
                if (_isDisposed || _appLifetime.Token.IsCancellationRequested)
                {
                    return;
                }

                Debug.LogWarning("Restart Run был отменён.");
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        private async Task ReturnToMainMenuAsync()
        {
            _view.SetBusy(true);
            _view.ShowError(string.Empty);
            // As in RestartAsync, the screen closes before the transition and reopens only if the
            // coordinator reports failure.
            CloseScreen();

            try
            {
                Result<SceneTransitionResult, AppRunOperationFailure> result =
                    await _appRunCoordinator.ReturnToMainMenuAsync(_appLifetime.Token);

                if (_isDisposed)
                {
                    return;
                }

                if (result.IsFailure)
                {
                    OpenScreen();
                    _view.ShowError(GetReturnFailureMessage(result.Error));
                    return;
                }

                // Mode and statistics are cleared only after a successful return, so a retry after
                // failure keeps the same mode.
                ResetTerminalFlow();
            }
            catch (OperationCanceledException)
            {
                if (_isDisposed || _appLifetime.Token.IsCancellationRequested)
                {
                    return;
                }

                Debug.LogWarning("Возврат в главное меню из terminal UI был отменён.");
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// The completion screen is already open when this runs, so only the busy flag, the
        /// statistics and the error text change here.
        /// </summary>
        private async Task FinishCompletionCheckpointAsync(
            Task<Result<RunSessionSaveResult, RunSessionOperationFailure>> checkpointOperation)
        {
            try
            {
                Result<RunSessionSaveResult, RunSessionOperationFailure> result = await checkpointOperation;

                if (_isDisposed)
                {
                    return;
                }

                if (result.IsSuccess)
                {
                    // ApplySavedStatistics pushes the saved statistics to the open screen before
                    // the busy state is lifted.
                    ApplySavedStatistics(result.Value);
                    _view.SetBusy(false);
                    return;
                }

                Debug.LogWarning($"Не удалось сохранить CompletedPending checkpoint: {result.Error}.");
                _view.SetBusy(false);
                // A failed save leaves the screen usable: busy is cleared, so the player can still
                // restart or leave, and an error is shown.
                _view.ShowError(T("run_completed.error.save_failed", "Не удалось сохранить результат забега."));
            }
            catch (OperationCanceledException)
            {
                if (_isDisposed)
                {
                    return;
                }

                _view.SetBusy(false);
                _view.ShowError(T("run_completed.error.save_failed", "Не удалось сохранить результат забега."));
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);

                if (_isDisposed)
                {
                    return;
                }

                _view.SetBusy(false);
                _view.ShowError(T("run_completed.error.save_failed", "Не удалось сохранить результат забега."));
            }
        }

        private async Task OpenAfterDeathCheckpointAsync(
            Task<Result<RunSessionSaveResult, RunSessionOperationFailure>> checkpointOperation)
        {
            try
            {
                Result<RunSessionSaveResult, RunSessionOperationFailure> result = await checkpointOperation;

                // If ResetTerminalFlow cleared the stored task, or a completion flow replaced it,
                // this continuation is stale and must not open a screen for a flow that has ended.
                if (_isDisposed || !ReferenceEquals(_terminalCheckpointOperation, checkpointOperation))
                {
                    return;
                }

                // This records failure of either the save or the first-death record; in both cases
                // the screen still opens, with an error.
                bool hasPersistenceFailure = result.IsFailure;

                if (result.IsSuccess)
                {
                    ApplySavedStatistics(result.Value);

                    // The first death is recorded only after the checkpoint has saved
                    // successfully.
                    Result<bool, AppRunOperationFailure> interactionResult =
                        await _appRunCoordinator.RecordFirstDeathAsync(_appLifetime.Token);

                    // Checked again after each await, because Dispose or a flow reset may run while
                    // the awaited call is pending.
                    if (_isDisposed || !ReferenceEquals(_terminalCheckpointOperation, checkpointOperation))
                    {
                        return;
                    }

                    if (interactionResult.IsFailure)
                    {
                        hasPersistenceFailure = true;
                        Debug.LogWarning($"Не удалось сохранить Narrative Interaction 'gameplay.first_death': {interactionResult.Error}.");
                    }
                }
                else
                {
                    Debug.LogWarning($"Не удалось сохранить DeathPending checkpoint: {result.Error}.");
                }

                // The screen opens after both success and failure, so the player is never left
                // without a way to restart or leave.
                OpenScreen();

                if (hasPersistenceFailure)
                {
                    _view.ShowError(T("death.error.save_failed", "Не удалось сохранить состояние смерти."));
                }
            }
            catch (OperationCanceledException)
            {
                if (_isDisposed || !ReferenceEquals(_terminalCheckpointOperation, checkpointOperation))
                {
                    return;
                }

                OpenScreen();
                _view.ShowError(T("death.error.save_failed", "Не удалось сохранить состояние смерти."));
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);

                if (_isDisposed || !ReferenceEquals(_terminalCheckpointOperation, checkpointOperation))
                {
                    return;
                }

                OpenScreen();
                _view.ShowError(T("death.error.save_failed", "Не удалось сохранить состояние смерти."));
            }
        }

        private void ApplySavedStatistics(RunSessionSaveResult saveResult)
        {
            if (saveResult == null)
            {
                throw new ArgumentNullException(nameof(saveResult));
            }

            RunCombatStatisticsSaveDocument statistics = saveResult.Document.CombatStatistics;
            // A null statistics document falls back to Empty. When the screen is closed, the value
            // is kept, and OpenScreen shows it later through Show.
            _terminalStatistics = statistics ?? RunCombatStatisticsSaveDocument.Empty;

            if (_isOpen)
            {
                _view.SetStatistics(_terminalStatistics);
            }
        }

        private Task<Result<RunSessionSaveResult, RunSessionOperationFailure>> SaveTerminalCheckpointAsync(
            RunCheckpointSaveReason reason)
        {
            // Uses CancellationToken.None rather than the app lifetime token, so this call passes
            // no cancellation to the save.
            return _runCheckpointGateway.SaveAsync(
                reason,
                CancellationToken.None);
        }

        private void OpenScreen()
        {
            EnsureReady();

            // A second open does not take more leases; it only refreshes the statistics, as
            // ApplySavedStatistics relies on.
            if (_isOpen)
            {
                _view.SetStatistics(_terminalStatistics);
                return;
            }

            // Leases go into locals first and are copied to the fields only after all three
            // succeed. A failure part way through then releases just what this call acquired.
            IDisposable inputLease = null;
            IDisposable freezeLease = null;
            IDisposable cancelRouteLease = null;

            try
            {
                inputLease = _inputGate.Acquire(InputBlockReason.ModalUi);
                freezeLease = _gameFreeze.Acquire(GameFreezeReason.ModalUi);

                // Escape is handled only for the manual-restart confirmation. For the death and
                // completion screens it is blocked, so those cannot be dismissed with Escape.
                UiCancelRoute cancelRoute = _terminalMode == PlayerRunTerminalMode.ManualRestart
                    ? UiCancelRoute.Handle(OnManualRestartCancelled)
                    : UiCancelRoute.Block();

                cancelRouteLease = _cancelRouter.Register(cancelRoute);

                _inputLease = inputLease;
                _freezeLease = freezeLease;
                _cancelRouteLease = cancelRouteLease;
                _isOpen = true;

                // If Show throws, the catch block releases the leases just stored and resets
                // _isOpen.
                _view.Show(_terminalMode, _terminalStatistics);
            }
            catch
            {
                Exception cleanupException = null;

                // Leases are released in reverse order of acquisition. The first cleanup error is
                // kept for logging, and the original exception is rethrown afterwards.
                TryDisposeLease(ref cancelRouteLease, ref cleanupException);
                TryDisposeLease(ref freezeLease, ref cleanupException);
                TryDisposeLease(ref inputLease, ref cleanupException);

                _inputLease = null;
                _freezeLease = null;
                _cancelRouteLease = null;
                _isOpen = false;

                if (cleanupException != null)
                {
                    Debug.LogException(cleanupException);
                }

                throw;
            }
        }

        /// <summary>
        /// Returns false at once if a screen, another terminal flow or a pending confirmation
        /// already exists. Otherwise it shows the screen with live statistics and returns the
        /// player's choice. Cancellation through the token surfaces as an
        /// OperationCanceledException.
        /// </summary>
        public async Task<bool> ConfirmManualRestartAsync(CancellationToken cancellationToken)
        {
            EnsureReady();

            if (_isOpen || _isTerminalReportStarted || _manualRestartDecisionSource != null)
            {
                return false;
            }

            _isTerminalReportStarted = true;
            _terminalMode = PlayerRunTerminalMode.ManualRestart;

            // If the reader cannot capture statistics, the screen shows Empty rather than failing.
            if (!_runCombatStatisticsReader.TryCapture(out RunCombatStatisticsSaveDocument statistics))
            {
                statistics = RunCombatStatisticsSaveDocument.Empty;
            }

            _terminalStatistics = statistics ?? RunCombatStatisticsSaveDocument.Empty;

            // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline inside
            // the button handler that calls TrySetResult.
            var decisionSource = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            _manualRestartDecisionSource = decisionSource;

            try
            {
                OpenScreen();

                // Cancelling the token cancels the decision, so the await throws, and the finally
                // block below still closes and resets.
                using (cancellationToken.Register(() => decisionSource.TrySetCanceled()))
                {
                    return await decisionSource.Task;
                }
            }
            finally
            {
                // The field is cleared only if it still refers to this call's source; Dispose may
                // already have set it to null.
                if (ReferenceEquals(_manualRestartDecisionSource, decisionSource))
                {
                    _manualRestartDecisionSource = null;
                }

                // Close and reset are skipped after Dispose, and also when the mode has changed.
                // For example, a Host transition has already reset the mode to Death and closed
                // the screen.
                if (!_isDisposed &&
                    _isOpen &&
                    _terminalMode == PlayerRunTerminalMode.ManualRestart)
                {
                    CloseScreen();
                }

                if (!_isDisposed &&
                    _terminalMode == PlayerRunTerminalMode.ManualRestart)
                {
                    ResetTerminalFlow();
                }
            }
        }

        private void CloseScreen()
        {
            // _isOpen is cleared first, so the flag stays false even if a later step throws. When
            // the screen is already closed, this only hides the view again, because null leases
            // are skipped.
            _isOpen = false;
            Exception cleanupException = null;

            try
            {
                _view.Hide();
            }
            catch (Exception exception)
            {
                cleanupException = exception;
            }

            TryDisposeLease(ref _cancelRouteLease, ref cleanupException);
            TryDisposeLease(ref _freezeLease, ref cleanupException);
            TryDisposeLease(ref _inputLease, ref cleanupException);

            if (cleanupException != null)
            {
                // Errors from Hide and from the leases are logged, never thrown, so callers inside
                // finally or catch blocks are not interrupted.
                Debug.LogException(cleanupException);
            }
        }

        /// <summary>
        /// Maps a restart failure to localized text. SceneTransitionFailed and the default case
        /// share a key but have different fallback texts.
        /// </summary>
        private string GetRestartFailureMessage(AppRunOperationFailure failure)
        {
            switch (failure)
            {
                case AppRunOperationFailure.Busy:
                    return T("death.error.busy", "Другая операция уже выполняется.");

                case AppRunOperationFailure.Cancelled:
                    return T("death.error.cancelled", "Перезапуск был отменён.");

                case AppRunOperationFailure.NoCurrentRun:
                    return T("death.error.no_run", "Активная игровая сессия отсутствует.");

                case AppRunOperationFailure.InvalidSceneTarget:
                    return T("death.error.invalid_scene", "Стартовая игровая сцена недоступна.");

                case AppRunOperationFailure.SceneTransitionFailed:
                    return T("death.error.restart_failed", "Не удалось загрузить стартовую сцену.");

                default:
                    return T("death.error.restart_failed", "Не удалось начать новый забег.");
            }
        }

        /// <summary>
        /// Same mapping for returning to the menu, with HostUnavailable in place of
        /// InvalidSceneTarget. The busy, cancelled and no-run keys are shared with the restart
        /// messages.
        /// </summary>
        private string GetReturnFailureMessage(AppRunOperationFailure failure)
        {
            switch (failure)
            {
                case AppRunOperationFailure.Busy:
                    return T("death.error.busy", "Другая операция уже выполняется.");

                case AppRunOperationFailure.Cancelled:
                    return T("death.error.cancelled", "Операция была отменена.");

                case AppRunOperationFailure.NoCurrentRun:
                    return T("death.error.no_run", "Активная игровая сессия отсутствует.");

                case AppRunOperationFailure.HostUnavailable:
                    return T("death.error.host_unavailable", "Главное меню недоступно.");

                case AppRunOperationFailure.SceneTransitionFailed:
                    return T("death.error.return_failed", "Не удалось вернуться в главное меню.");

                default:
                    return T("death.error.return_failed", "Не удалось вернуться в главное меню.");
            }
        }

        private string T(string key, string fallback)
        {
            // Looks the key up in the UI table and passes the fallback text along with it.
            return _localization.Get("UI", key, fallback);
        }

        private static void TryDisposeLease(ref IDisposable lease, ref Exception cleanupException)
        {
            // The field is cleared before Dispose, so a lease whose Dispose throws is not disposed
            // again on a later close.
            IDisposable current = lease;
            lease = null;

            if (current == null)
            {
                return;
            }

            try
            {
                current.Dispose();
            }
            catch (Exception exception)
            {
                // Only the first error is kept for the caller. Each later error is logged at once
                // so none are lost.
                if (cleanupException == null)
                {
                    cleanupException = exception;
                }
                else
                {
                    Debug.LogException(exception);
                }
            }
        }

        private void ResetTerminalFlow()
        {
            // Clearing the stored task makes any pending OpenAfterDeathCheckpointAsync
            // continuation stale. Screen state and leases are not touched here.
            _terminalCheckpointOperation = null;
            _isTerminalReportStarted = false;
            _terminalMode = PlayerRunTerminalMode.Death;
            _terminalStatistics = RunCombatStatisticsSaveDocument.Empty;
        }

        /// <summary>
        /// Used by the public entry points and by OpenScreen. It throws for a disposed or
        /// uninitialized controller instead of subscribing or showing UI in a half-built state.
        /// </summary>
        private void EnsureReady()
        {
            EnsureNotDisposed();

            if (!_isInitialized)
            {
                throw new InvalidOperationException("PlayerDeathController ещё не инициализирован.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(PlayerDeathController));
            }
        }
    }
}
