/*
 * Moves the app between its host scene and a run. Each public operation takes one non-reentrant
 * lock, usually switches State to Transition, asks the scene flow for the scene change, and
 * commits run-session changes and writes an entry checkpoint only after that change succeeds. New
 * runs and restarts stage a fresh route as a candidate session, which is committed after the
 * transition or discarded on failure or cancellation. Continue loads a stored run, in-run moves
 * advance the current route, and the main-menu return terminates sessions through a commit action.
 * Failures return as AppRunOperationFailure results and cancellation as Cancelled, and the
 * starting state is restored unless the operation reached its final state.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.MetaProgression;
using Raid.Application.Save;
using Raid.Application.SceneFlow;
using Raid.Core.Narrative;
using Raid.Core.Results;

namespace Raid.Application.Run
{
    /// <summary>
    /// Координирует жизненный цикл run: новый старт, продолжение сохранения,
    /// переходы между сценами маршрута, рестарт и возврат в главное меню.
    /// После каждого входа в сцену пишется checkpoint текущего run.
    /// </summary>
    public sealed class AppRunCoordinator
    {
        /// <summary>
        /// Narrative interaction that RequestCurrentRunCompletionAsync marks complete when the run
        /// is finished on its last route scene.
        /// </summary>
        private static readonly NarrativeInteractionId GameCompletedInteractionId =
            new NarrativeInteractionId("gameplay.level4.cleared");
        /// <summary>
        /// Narrative interaction passed to meta progression by RecordFirstDeathAsync, which returns
        /// the coordinator's bool result unchanged.
        /// </summary>
        private static readonly NarrativeInteractionId FirstDeathInteractionId =
            new NarrativeInteractionId("gameplay.first_death");

        private readonly ISceneCatalog _sceneCatalog;
        private readonly IRunRouteFactory _runRouteFactory;
        private readonly ICurrentRunCheckpointGateway _checkpointGateway;
        private readonly ISceneFlow _sceneFlow;
        private readonly ISceneBackend _sceneBackend;
        private readonly AppSceneHost _appSceneHost;
        private readonly IRunSessionHost _runSessionHost;
        private readonly IRunSessionLoader _runSessionLoader;
        private readonly MetaProgressionCoordinator _metaProgressionCoordinator;
        private readonly IStoredRunSettlementPlanProvider _storedRunSettlementPlanProvider;
        /// <summary>
        /// 0 when idle and 1 while a public operation runs. TryEnterOperation sets it by
        /// compare-exchange and ExitOperation clears it, so a second call made during an await gets
        /// Busy instead of waiting.
        /// </summary>
        private int _operationLock;
        /// <summary>
        /// Last state published through SetState. It is read without locking, and most validation
        /// paths compare it against Run.
        /// </summary>
        private AppRunState _state;

        public AppRunCoordinator(
            ISceneCatalog sceneCatalog,
            IRunRouteFactory runRouteFactory,
            ISceneFlow sceneFlow,
            ISceneBackend sceneBackend,
            AppSceneHost appSceneHost,
            IRunSessionHost runSessionHost,
            IRunSessionLoader runSessionLoader,
            IStoredRunSettlementPlanProvider storedRunSettlementPlanProvider,
            ICurrentRunCheckpointGateway checkpointGateway,
            MetaProgressionCoordinator metaProgressionCoordinator)
        {
            _sceneCatalog = sceneCatalog
                ?? throw new ArgumentNullException(nameof(sceneCatalog));
            _runRouteFactory = runRouteFactory
                ?? throw new ArgumentNullException(nameof(runRouteFactory));
            _sceneFlow = sceneFlow
                ?? throw new ArgumentNullException(nameof(sceneFlow));
            _sceneBackend = sceneBackend
                ?? throw new ArgumentNullException(nameof(sceneBackend));
            _appSceneHost = appSceneHost
                ?? throw new ArgumentNullException(nameof(appSceneHost));
            _runSessionHost = runSessionHost
                ?? throw new ArgumentNullException(nameof(runSessionHost));
            _runSessionLoader = runSessionLoader
                ?? throw new ArgumentNullException(nameof(runSessionLoader));
            _storedRunSettlementPlanProvider = storedRunSettlementPlanProvider
                ?? throw new ArgumentNullException(nameof(storedRunSettlementPlanProvider));
            _checkpointGateway = checkpointGateway
                ?? throw new ArgumentNullException(nameof(checkpointGateway));
            _metaProgressionCoordinator = metaProgressionCoordinator
                ?? throw new ArgumentNullException(nameof(metaProgressionCoordinator));
            // Runs last because it reads _runSessionHost, _sceneBackend and _appSceneHost. The
            // field is set directly, so StateChanged is not raised for the initial state.
            _state = ResolveCurrentState();
        }

        /// <summary>
        /// Raised by SetState only when the value actually changes. A throwing subscriber does not
        /// stop later subscribers, and the first exception is rethrown once all of them have run.
        /// </summary>
        public event Action<AppRunState> StateChanged;
        /// <summary>
        /// Raised after each successful entry checkpoint save, by which point the state has already
        /// returned to Run.
        /// </summary>
        public event Action RoomEntryCheckpointSaved;
        /// <summary>
        /// Raised once RequestCurrentRunCompletionAsync has recorded the completion interaction;
        /// the coordinator itself neither changes state nor leaves the scene there.
        /// </summary>
        public event Action RunCompletionRequested;
        public AppRunState State => _state;
        /// <summary>
        /// True while any operation holds the lock, including during its awaited scene and save
        /// work.
        /// </summary>
        public bool IsBusy => Volatile.Read(ref _operationLock) != 0;

        public async Task<Result<RunSceneEntryResult, AppRunOperationFailure>> StartNewAsync(
            CancellationToken cancellationToken)
        {
            // Busy is returned before any state change, so a rejected call leaves State and the
            // running operation untouched.
            if (!TryEnterOperation())
            {
                return RunSceneFailure(AppRunOperationFailure.Busy);
            }

            // Captured before the switch to Transition so the finally block can put it back when
            // the run never starts; for example, Host stays Host after a failed scene transition.
            AppRunState previousState = _state;
            // Cleanup flags. candidatePrepared means a staged session must be discarded;
            // sceneCommitted means the new scene is live and the candidate may no longer be
            // discarded; finalStateCommitted stops the finally block from restoring previousState.
            bool candidatePrepared = false;
            bool sceneCommitted = false;
            bool finalStateCommitted = false;

            try
            {
                // Entering Transition before validation means even an early return goes through
                // the finally block, which republishes previousState.
                SetState(AppRunState.Transition);
                cancellationToken.ThrowIfCancellationRequested();

                // A new run requires that no session is current and that the host scene is active;
                // otherwise the call returns RunAlreadyActive or HostUnavailable.
                AppRunOperationFailure hostFailure = ValidateHostEntry();
                if (hostFailure != AppRunOperationFailure.None)
                {
                    return RunSceneFailure(hostFailure);
                }

                // Captured before anything is staged, so the plan describes the stored run as it
                // was when this start began. It is applied only after the new scene is committed.
                Result<StoredRunSettlementPlan, RunSessionOperationFailure> settlementPlanResult =
                    await _storedRunSettlementPlanProvider.CaptureStoredRunSettlementPlanAsync(
                        cancellationToken);
                if (settlementPlanResult.IsFailure)
                {
                    return RunSceneFailure(MapSessionFailure(settlementPlanResult.Error));
                }
                StoredRunSettlementPlan settlementPlan = settlementPlanResult.Value;

                // Не фиксируем старую run-ветку до того, как meta-state действительно ready.
                await _metaProgressionCoordinator.InitializeAsync(cancellationToken);

                // The first route entry is the scene the new run opens in, and the candidate route
                // is initialized at index 0 to match it.
                RunRoute route = _runRouteFactory.CreateNew();
                SceneId targetSceneId = route.Entries[0].SceneId;
                // Only gameplay scenes can open a run. Nothing is staged yet, so returning here
                // needs no discard.
                if (!_sceneCatalog.IsGameplayScene(targetSceneId))
                {
                    return RunSceneFailure(AppRunOperationFailure.InvalidSceneTarget);
                }

                _runSessionHost.PrepareCandidateCheckpointState();
                candidatePrepared = true;
                _runSessionHost.InitializeCandidateRoute(route, 0);

                // The CandidateRun parent tells the scene flow that the target belongs to the
                // staged session, not to a current run.
                var request = new SceneTransitionRequest(targetSceneId, RunSceneParent.CandidateRun);
                Result<SceneTransitionResult, SceneTransitionFailure> transitionResult =
                    await _sceneFlow.TransitionAsync(request, cancellationToken);
                if (transitionResult.IsFailure)
                {
                    // The candidate is discarded immediately and the flag cleared, so the catch
                    // blocks do not attempt a second discard.
                    _runSessionHost.DiscardCandidate();
                    candidatePrepared = false;
                    return RunSceneFailure(MapSceneTransitionFailure(transitionResult.Error));
                }

                // Order matters here. sceneCommitted is set before CommitCandidate, so if
                // committing throws, the catch blocks leave alone a candidate whose scene is
                // already live.
                sceneCommitted = true;
                _runSessionHost.CommitCandidate();
                candidatePrepared = false;
                // From here the run counts as started. A failure in settlement or checkpointing
                // leaves State at Run instead of restoring the host state.
                finalStateCommitted = true;
                SetState(AppRunState.Run);

                // Итог предыдущей ветки фиксируем только после successful boundary.
                // Если run не стартовал, старый current/save не должен измениться.
                if (settlementPlan.HasStoredRun)
                {
                    // Uses CancellationToken.None because the new run is already live, and
                    // cancelling the caller must not leave the previous run half settled.
                    await _metaProgressionCoordinator.SettleRunAsync(
                        settlementPlan.Source,
                        settlementPlan.Reason,
                        CancellationToken.None);
                }

                // Retired sessions are terminated only after the new session is committed and the
                // old run is settled.
                _runSessionHost.TerminateRetired();
                // The checkpoint outcome is returned beside the transition result; a failed save
                // does not fail the start.
                RunEntryCheckpointOutcome checkpoint = await SaveEntryCheckpointAsync(targetSceneId);

                return Result<RunSceneEntryResult, AppRunOperationFailure>.Success(
                    new RunSceneEntryResult(transitionResult.Value, checkpoint));
            }
            catch (OperationCanceledException)
            {
                // Cancellation before the scene commit drops the staged session. After the commit,
                // the new run stays and only the result reports Cancelled.
                if (candidatePrepared && !sceneCommitted)
                {
                    _runSessionHost.DiscardCandidate();
                    candidatePrepared = false;
                }

                return RunSceneFailure(AppRunOperationFailure.Cancelled);
            }
            catch
            {
                // Any other exception gets the same discard and is then rethrown unchanged.
                if (candidatePrepared && !sceneCommitted)
                {
                    _runSessionHost.DiscardCandidate();
                }

                throw;
            }
            finally
            {
                // The try/finally is nested so that the lock is still released if restoring the
                // state throws because a StateChanged subscriber failed.
                try
                {
                    if (!finalStateCommitted)
                    {
                        SetState(previousState);
                    }
                }
                finally
                {
                    ExitOperation();
                }
            }
        }

        public async Task<Result<bool, AppRunOperationFailure>> RequestCurrentRunCompletionAsync(
            CancellationToken cancellationToken)
        {
            // Unlike the run-entry operations, this one never enters Transition, so there is no
            // previous state to restore.
            if (!TryEnterOperation()) return Result<bool, AppRunOperationFailure>.Failure(AppRunOperationFailure.Busy);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Requires a live session while State is Run.
                if (_state != AppRunState.Run || !_runSessionHost.HasCurrent)
                {
                    return Result<bool, AppRunOperationFailure>.Failure(AppRunOperationFailure.NoCurrentRun);
                }
                // Completion is accepted only on the last route scene. If a next scene exists, the
                // route is not finished and the call returns InvalidSceneTarget.
                if (_runSessionHost.TryGetCurrentRouteNextSceneId(out _))
                {
                    return Result<bool, AppRunOperationFailure>.Failure(AppRunOperationFailure.InvalidSceneTarget);
                }
                // The completion interaction is saved to meta progression before anyone is
                // notified, so a save failure returns without raising RunCompletionRequested.
                Result<bool, MetaProgressionSaveFailure> progress =
                    await _metaProgressionCoordinator.CompleteNarrativeInteractionAsync(
                        GameCompletedInteractionId, cancellationToken);
                    if (progress.IsFailure)
                    {
                        return Result<bool, AppRunOperationFailure>.Failure(
                            AppRunOperationFailure.MetaProgressionSaveFailed);
                    }

                    // Subscribers run while the lock is still held, so any coordinator operation
                    // they start synchronously gets Busy.
                    RunCompletionRequested?.Invoke();
                    return Result<bool, AppRunOperationFailure>.Success(true);
                }
            catch (OperationCanceledException)
            {
                return Result<bool, AppRunOperationFailure>.Failure(AppRunOperationFailure.Cancelled);
            }
            finally
            {
                ExitOperation();
            }
        }

        public async Task<Result<bool, AppRunOperationFailure>> RecordFirstDeathAsync(
            CancellationToken cancellationToken)
        {
            if (!TryEnterOperation())
            {
                return Result<bool, AppRunOperationFailure>.Failure(AppRunOperationFailure.Busy);
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Same preconditions as completion, but the position on the route does not matter
                // here.
                if (_state != AppRunState.Run || !_runSessionHost.HasCurrent)
                {
                    return Result<bool, AppRunOperationFailure>.Failure(
                        AppRunOperationFailure.NoCurrentRun);
                }

                Result<bool, MetaProgressionSaveFailure> progress =
                    await _metaProgressionCoordinator.CompleteNarrativeInteractionAsync(
                        FirstDeathInteractionId,
                        cancellationToken);
                if (progress.IsFailure)
                {
                    return Result<bool, AppRunOperationFailure>.Failure(
                        AppRunOperationFailure.MetaProgressionSaveFailed);
                }

                // Passes through the meta coordinator's bool as it came back.
                return Result<bool, AppRunOperationFailure>.Success(progress.Value);
            }
            catch (OperationCanceledException)
            {
                return Result<bool, AppRunOperationFailure>.Failure(AppRunOperationFailure.Cancelled);
            }
            finally
            {
                ExitOperation();
            }
        }

        public async Task<Result<RunContinueEntryResult, AppRunOperationFailure>> ContinueAsync(
            CancellationToken cancellationToken)
        {
            if (!TryEnterOperation())
            {
                return ContinueFailure(AppRunOperationFailure.Busy);
            }

            // Continue stages no candidate; the loader brings the stored run up itself, so on
            // failure only the state needs restoring.
            AppRunState previousState = _state;
            bool finalStateCommitted = false;
            try
            {
                SetState(AppRunState.Transition);
                cancellationToken.ThrowIfCancellationRequested();

                AppRunOperationFailure hostFailure = ValidateHostEntry();
                if (hostFailure != AppRunOperationFailure.None)
                {
                    return ContinueFailure(hostFailure);
                }

                // Loader failures such as SaveNotFound, InvalidSave or SaveReadFailed are mapped
                // one to one by MapSessionFailure.
                Result<RunSessionLoadResult, RunSessionOperationFailure> loadResult =
                    await _runSessionLoader.LoadAsync(cancellationToken);
                if (loadResult.IsFailure)
                {
                    return ContinueFailure(MapSessionFailure(loadResult.Error));
                }

                // The checkpoint is checked against the entry scene recorded in the save, not
                // against the route's first scene.
                SceneId savedSceneId = loadResult.Value.EntrySceneId;
                // State becomes Run before the checkpoint because the run is already live once
                // loading has succeeded.
                finalStateCommitted = true;
                SetState(AppRunState.Run);
                RunEntryCheckpointOutcome checkpoint =
                    await SaveEntryCheckpointAsync(savedSceneId);

                return Result<RunContinueEntryResult, AppRunOperationFailure>.Success(
                    new RunContinueEntryResult(loadResult.Value, checkpoint));
            }
            catch (OperationCanceledException)
            {
                return ContinueFailure(AppRunOperationFailure.Cancelled);
            }
            finally
            {
                try
                {
                    if (!finalStateCommitted)
                    {
                        SetState(previousState);
                    }
                }
                finally
                {
                    ExitOperation();
                }
            }
        }

        /// <summary>
        /// Перемещает persistent ActiveScene внутри текущего run без создания нового run/meta boundary.
        /// </summary>
        public async Task<Result<RunSceneEntryResult, AppRunOperationFailure>> TransitionRunSceneAsync(
            SceneId targetSceneId, CancellationToken cancellationToken)
        {
            if (!TryEnterOperation())
            {
                return RunSceneFailure(AppRunOperationFailure.Busy);
            }

            try
            {
                // The lock is taken here rather than in TransitionRunSceneCoreAsync so the core
                // can also run under TransitionNextRunSceneAsync's lock. Cancellation is handled
                // inside the core.
                return await TransitionRunSceneCoreAsync(targetSceneId, cancellationToken);
            }
            finally
            {
                ExitOperation();
            }
        }

        /// <summary>
        /// Переходит на следующий пункт назначения текущего сохранённого маршрута.
        /// Композиция и текущий индекс изменяются совместно только после успешного
        /// перехода сцены, чтобы Save/Load и Resume видели один external truth.
        /// </summary>
        public async Task<Result<RunSceneEntryResult, AppRunOperationFailure>> TransitionNextRunSceneAsync(
            CancellationToken cancellationToken)
        {
            if (!TryEnterOperation())
            {
                return RunSceneFailure(AppRunOperationFailure.Busy);
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (_state != AppRunState.Run || !_runSessionHost.HasCurrent)
                {
                    return RunSceneFailure(AppRunOperationFailure.NoCurrentRun);
                }
                // The target comes from the stored route, so callers cannot skip ahead. If there
                // is no next entry, the call returns InvalidSceneTarget.
                if (!_runSessionHost.TryGetCurrentRouteNextSceneId(out SceneId targetSceneId))
                {
                    return RunSceneFailure(AppRunOperationFailure.InvalidSceneTarget);
                }

                return await TransitionRunSceneCoreAsync(targetSceneId, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return RunSceneFailure(AppRunOperationFailure.Cancelled);
            }
            finally
            {
                ExitOperation();
            }
        }

        /// <summary>
        /// Живой manual restart и терминальные Resume-boundaries завершают один
        /// settlement.
        /// </summary>
        public Task<Result<RunSceneEntryResult, AppRunOperationFailure>> RestartAsync(
            CancellationToken cancellationToken)
        {
            return RestartAsync(RunRestartReason.Manual, cancellationToken);
        }

        public async Task<Result<RunSceneEntryResult, AppRunOperationFailure>> RestartAsync(
            RunRestartReason restartReason,
            CancellationToken cancellationToken)
        {
            // Only the three known reasons are accepted; any other value throws before the lock is
            // taken.
            if (restartReason != RunRestartReason.Manual &&
                restartReason != RunRestartReason.Death &&
                restartReason != RunRestartReason.Completed)
            {
                throw new ArgumentOutOfRangeException(nameof(restartReason));
            }

            if (!TryEnterOperation())
            {
                return RunSceneFailure(AppRunOperationFailure.Busy);
            }

            AppRunState previousState = _state;
            bool candidatePrepared = false;
            bool sceneCommitted = false;
            bool finalStateCommitted = false;

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The settlement source is captured before any change, so it describes the run
                // being replaced.
                if (_state != AppRunState.Run ||
                    !_runSessionHost.TryCaptureCurrentMetaSettlementSource(
                        out RunMetaExperienceSettlementSource settlementSource))
                {
                    return RunSceneFailure(AppRunOperationFailure.NoCurrentRun);
                }

                RunRestartReason effectiveReason = restartReason;
                // A pending terminal resume state in the save overrides the requested reason. For
                // example, Manual with LastResumeState DeathPending becomes Death, and with
                // CompletedPending it becomes Completed.
                if (settlementSource.LastResumeState is RunSaveResumeState.DeathPending or
                    RunSaveResumeState.CompletedPending)
                {
                    effectiveReason = settlementSource.LastResumeState
                        is RunSaveResumeState.DeathPending
                        ? RunRestartReason.Death : RunRestartReason.Completed;
                }
                // Terminal restarts settle the old run before the new route is built. Manual
                // restarts settle only after the new scene is committed.
                bool isTerminalRestart = effectiveReason != RunRestartReason.Manual;

                // Each terminal reason selects three things: the resume state to expect, the
                // checkpoint reason to save with, and the settlement reason for meta progression.
                if (isTerminalRestart)
                {
                    (RunSaveResumeState terminalResumeState,
                        RunCheckpointSaveReason checkpointReason,
                        RunMetaExperienceSettlementReason settlementReason) =
                        effectiveReason switch
                        {
                            RunRestartReason.Death => (RunSaveResumeState.DeathPending,
                                RunCheckpointSaveReason.PlayerDeath,
                                RunMetaExperienceSettlementReason.Death),
                            RunRestartReason.Completed => (RunSaveResumeState.CompletedPending,
                                RunCheckpointSaveReason.RunCompleted,
                                RunMetaExperienceSettlementReason.Completed),
                            _ => throw new InvalidOperationException(
                                "Terminal restart содержит неподдерживаемую причину."),
                        };
                    // If this fails, nothing new has been staged and State is still Run, so the
                    // same restart can be tried again.
                    AppRunOperationFailure terminalFailure =
                        await EnsureCurrentTerminalSettledAsync(
                            terminalResumeState, checkpointReason,
                            settlementReason, cancellationToken);
                    if (terminalFailure != AppRunOperationFailure.None)
                    {
                        return RunSceneFailure(terminalFailure);
                    }
                }

                await _metaProgressionCoordinator.InitializeAsync(cancellationToken);

                RunRoute route = _runRouteFactory.CreateNew();
                SceneId targetSceneId = route.Entries[0].SceneId;
                // Checked while State is still Run because ValidateRunSceneEntry requires it.
                // allowActiveTarget is true, so restarting into the scene already shown is
                // allowed.
                AppRunOperationFailure sceneFailure = ValidateRunSceneEntry(targetSceneId, true);
                if (sceneFailure != AppRunOperationFailure.None)
                {
                    return RunSceneFailure(sceneFailure);
                }

                // Transition is published only now, after every check that reads the Run state has
                // passed.
                SetState(AppRunState.Transition);
                // From here, the staging, commit and discard sequence matches StartNewAsync.
                _runSessionHost.PrepareCandidateCheckpointState();
                candidatePrepared = true;
                _runSessionHost.InitializeCandidateRoute(route, 0);

                var request = new SceneTransitionRequest(targetSceneId, RunSceneParent.CandidateRun);
                Result<SceneTransitionResult, SceneTransitionFailure> transitionResult =
                    await _sceneFlow.TransitionAsync(request, cancellationToken);
                if (transitionResult.IsFailure)
                {
                    _runSessionHost.DiscardCandidate();
                    candidatePrepared = false;
                    return RunSceneFailure(MapSceneTransitionFailure(transitionResult.Error));
                }

                sceneCommitted = true;
                _runSessionHost.CommitCandidate();
                candidatePrepared = false;
                finalStateCommitted = true;
                SetState(AppRunState.Run);

                // Manual restarts settle with ManualRestart after the commit, passing
                // CancellationToken.None for the same reason as in StartNewAsync. Terminal
                // restarts were already settled above.
                if (!isTerminalRestart)
                {
                    await _metaProgressionCoordinator.SettleRunAsync(
                        settlementSource, RunMetaExperienceSettlementReason.ManualRestart,
                        CancellationToken.None);
                }

                _runSessionHost.TerminateRetired();
                RunEntryCheckpointOutcome checkpoint = await SaveEntryCheckpointAsync(targetSceneId);

                return Result<RunSceneEntryResult, AppRunOperationFailure>.Success(
                    new RunSceneEntryResult(transitionResult.Value, checkpoint));
            }
            catch (OperationCanceledException)
            {
                if (candidatePrepared && !sceneCommitted)
                {
                    _runSessionHost.DiscardCandidate();
                    candidatePrepared = false;
                }

                return RunSceneFailure(AppRunOperationFailure.Cancelled);
            }
            catch
            {
                if (candidatePrepared && !sceneCommitted)
                {
                    _runSessionHost.DiscardCandidate();
                }

                throw;
            }
            finally
            {
                try
                {
                    if (!finalStateCommitted)
                    {
                        SetState(previousState);
                    }
                }
                finally
                {
                    ExitOperation();
                }
            }
        }

        public async Task<Result<SceneTransitionResult, AppRunOperationFailure>> ReturnToMainMenuAsync(
            CancellationToken cancellationToken)
        {
            if (!TryEnterOperation())
            {
                return NewSceneFailure(AppRunOperationFailure.Busy);
            }

            AppRunState previousState = _state;
            bool finalStateCommitted = false;

            try
            {
                SetState(AppRunState.Transition);
                cancellationToken.ThrowIfCancellationRequested();

                // Checked after entering Transition; on this return the finally block puts back
                // the previous state.
                if (!_runSessionHost.HasCurrent)
                {
                    return NewSceneFailure(AppRunOperationFailure.NoCurrentRun);
                }

                // Runs as the scene flow's commit action. finalStateCommitted is set first, so if
                // TerminateAll throws, the outer finally does not restore the old state, and this
                // local finally still publishes Host.
                void TerminateRunAndEnterHost()
                {
                    // Состояние переключаем после terminate.
                    finalStateCommitted = true;
                    try { _runSessionHost.TerminateAll(); }
                    finally { SetState(AppRunState.Host); }
                }

                var commitAction = new SceneTransitionCommitAction(TerminateRunAndEnterHost);

                Result<SceneTransitionResult, SceneTransitionFailure> returnResult =
                    await _sceneFlow.ReturnToHostAsync(cancellationToken, commitAction);
                if (returnResult.IsFailure)
                {
                    return NewSceneFailure(MapSceneTransitionFailure(returnResult.Error));
                }

                return Result<SceneTransitionResult, AppRunOperationFailure>.Success(returnResult.Value);
            }
            catch (OperationCanceledException)
            {
                return NewSceneFailure(AppRunOperationFailure.Cancelled);
            }
            finally
            {
                try
                {
                    if (!finalStateCommitted)
                    {
                        SetState(previousState);
                    }
                }
                finally
                {
                    ExitOperation();
                }
            }
        }

        /// <summary>
        /// Brings the current run to a persisted terminal resume state and then settles it in meta
        /// progression. A repeated call skips the save once the resume state already matches, so
        /// only the settlement is retried.
        /// </summary>
        private async Task<AppRunOperationFailure> EnsureCurrentTerminalSettledAsync(
            RunSaveResumeState terminalResumeState,
            RunCheckpointSaveReason checkpointReason,
            RunMetaExperienceSettlementReason settlementReason,
            CancellationToken cancellationToken)
        {
            // Only the two pending resume states describe a terminal run; any other value is
            // rejected by throwing.
            if (terminalResumeState != RunSaveResumeState.DeathPending &&
                terminalResumeState != RunSaveResumeState.CompletedPending)
            {
                throw new ArgumentOutOfRangeException(nameof(terminalResumeState));
            }
            if (!_runSessionHost.TryCaptureCurrentMetaSettlementSource(
                    out RunMetaExperienceSettlementSource source))
            {
                return AppRunOperationFailure.NoCurrentRun;
            }
            // The save already holds the other terminal outcome. For example, expecting
            // DeathPending while LastResumeState is CompletedPending returns SaveWriteFailed
            // without saving or settling.
            if (source.LastResumeState is RunSaveResumeState.DeathPending or
                RunSaveResumeState.CompletedPending &&
                source.LastResumeState != terminalResumeState)
            {
                return AppRunOperationFailure.SaveWriteFailed;
            }
            // The run is not yet persisted as terminal, so the checkpoint is written with the
            // matching reason.
            if (source.LastResumeState != terminalResumeState)
            {
                Result<RunSessionSaveResult, RunSessionOperationFailure> save =
                    await _checkpointGateway.SaveAsync(checkpointReason, cancellationToken);
                // Meta PlayerPrefs и Current save не атомарные. Если persisted save
                // уже стал writable, но meta-settlement failed, orphan-run repeat
                // должен retry meta, а не останавливаться на save/load ownership.
                if (save.IsFailure && save.Error !=
                    RunSessionOperationFailure.MetaSettlementFailed)
                {
                    // Any other failure is mapped by MapTerminalCheckpointFailure; for example,
                    // Busy stays Busy and unlisted errors become SaveWriteFailed.
                    return MapTerminalCheckpointFailure(save.Error);
                }
                // The source is captured again so settlement uses the state the save actually
                // left. If that is not the expected resume state, the call returns
                // SaveWriteFailed.
                if (!_runSessionHost.TryCaptureCurrentMetaSettlementSource(out source) ||
                    source.LastResumeState != terminalResumeState)
                {
                    return AppRunOperationFailure.SaveWriteFailed;
                }
            }

            // The caller's token is passed here, unlike in the post-commit settlements, because no
            // new run exists yet.
            Result<long, MetaProgressionSaveFailure> settlement =
                await _metaProgressionCoordinator.SettleRunAsync(
                    source, settlementReason, cancellationToken);
            // The settled value is ignored; only success or failure matters.
            return settlement.IsSuccess
                ? AppRunOperationFailure.None
                : AppRunOperationFailure.MetaProgressionSaveFailed;
        }

        /// <summary>
        /// Maps a failed terminal checkpoint save. Busy and NoCurrentRun keep their meaning,
        /// MetaSettlementFailed becomes MetaProgressionSaveFailed, and anything else becomes
        /// SaveWriteFailed.
        /// </summary>
        private static AppRunOperationFailure MapTerminalCheckpointFailure(
            RunSessionOperationFailure failure)
        {
            return failure switch
            {
                RunSessionOperationFailure.Busy => AppRunOperationFailure.Busy,
                RunSessionOperationFailure.NoCurrentRun => AppRunOperationFailure.NoCurrentRun,
                RunSessionOperationFailure.MetaSettlementFailed =>
                    AppRunOperationFailure.MetaProgressionSaveFailed,
                _ => AppRunOperationFailure.SaveWriteFailed,
            };
        }

        /// <summary>
        /// Shared preflight for moves inside a run. It checks, in order, for a live session in the
        /// Run state, an initialized gameplay target and a readable active scene. When
        /// allowActiveTarget is false, it also requires the target to differ from the active scene.
        /// </summary>
        private AppRunOperationFailure ValidateRunSceneEntry(
            SceneId targetSceneId, bool allowActiveTarget)
        {
            if (_state != AppRunState.Run || !_runSessionHost.HasCurrent)
            {
                return AppRunOperationFailure.NoCurrentRun;
            }
            if (!targetSceneId.IsInitialized || !_sceneCatalog.IsGameplayScene(targetSceneId))
            {
                return AppRunOperationFailure.InvalidSceneTarget;
            }
            if (!_sceneBackend.TryGetActiveScene(out SceneHandle activeScene))
            {
                return AppRunOperationFailure.SceneTransitionFailed;
            }
            if (!allowActiveTarget && activeScene.SceneId == targetSceneId)
            {
                return AppRunOperationFailure.SceneAlreadyActive;
            }

            return AppRunOperationFailure.None;
        }

        /// <summary>
        /// Preflight for entering a run from the host. A live session is checked first, so
        /// RunAlreadyActive is reported even when the host scene is up.
        /// </summary>
        private AppRunOperationFailure ValidateHostEntry()
        {
            if (_runSessionHost.HasCurrent)
            {
                return AppRunOperationFailure.RunAlreadyActive;
            }

            if (!IsHostSceneActive())
            {
                return AppRunOperationFailure.HostUnavailable;
            }

            return AppRunOperationFailure.None;
        }

        /// <summary>
        /// Writes the room-entry checkpoint only when the active scene is the one just entered, so
        /// a save never records a scene the player is not in. Failures come back as an outcome
        /// rather than an exception, so a committed entry can succeed with a failed checkpoint.
        /// </summary>
        private async Task<RunEntryCheckpointOutcome> SaveEntryCheckpointAsync(SceneId expectedSceneId)
        {
            if (!_runSessionHost.HasCurrent)
            {
                return RunEntryCheckpointOutcome.Failed(RunEntryCheckpointFailure.NoCurrentRun);
            }
            if (!_sceneBackend.TryGetActiveScene(out SceneHandle activeScene))
            {
                return RunEntryCheckpointOutcome.Failed(RunEntryCheckpointFailure.ActiveSceneUnavailable);
            }
            if (activeScene.SceneId != expectedSceneId)
            {
                return RunEntryCheckpointOutcome.Failed(RunEntryCheckpointFailure.ActiveSceneMismatch);
            }

            try
            {
                // Uses CancellationToken.None because the entry is already committed when this
                // runs, so the save is not tied to the caller's token.
                Result<RunSessionSaveResult, RunSessionOperationFailure> result =
                    await _checkpointGateway.SaveAsync(
                        RunCheckpointSaveReason.SceneRequest, CancellationToken.None);
                if (result.IsSuccess)
                {
                    RoomEntryCheckpointSaved?.Invoke();
                    return RunEntryCheckpointOutcome.Saved;
                }

                return RunEntryCheckpointOutcome.Failed(MapCheckpointFailure(result.Error));
            }
            catch (OperationCanceledException)
            {
                // A cancellation raised by the gateway itself is still returned as an outcome
                // rather than thrown.
                return RunEntryCheckpointOutcome.Failed(RunEntryCheckpointFailure.Cancelled);
            }
        }

        /// <summary>
        /// Works out the initial state: Run if a session is live, otherwise Host if the host scene
        /// is active, otherwise Unavailable.
        /// </summary>
        private AppRunState ResolveCurrentState()
        {
            if (_runSessionHost.HasCurrent)
            {
                return AppRunState.Run;
            }

            return IsHostSceneActive() ? AppRunState.Host : AppRunState.Unavailable;
        }

        /// <summary>
        /// The host counts as active when the backend reports an active scene whose id equals the
        /// host scene id; if there is no active scene, it is not active.
        /// </summary>
        private bool IsHostSceneActive()
        {
            return _sceneBackend.TryGetActiveScene(out SceneHandle activeScene)
                && activeScene.SceneId == _appSceneHost.SceneId;
        }

        /// <summary>
        /// Publishes a state change. The field is updated before any handler runs, so a throwing
        /// subscriber cannot undo it.
        /// </summary>
        private void SetState(AppRunState state)
        {
            if (_state == state)
            {
                return;
            }

            _state = state;
            Action<AppRunState> handler = StateChanged;
            if (handler == null)
            {
                return;
            }

            Exception exception = null;
            // Invoking each delegate separately means a throwing subscriber does not prevent the
            // later ones in the list from seeing the change.
            Delegate[] subscribers = handler.GetInvocationList();
            for (int i = 0; i < subscribers.Length; i++)
            {
                try
                {
                    ((Action<AppRunState>)subscribers[i])(state);
                }
                catch (Exception subscriberException)
                {
                    if (exception == null)
                    {
                        exception = subscriberException;
                    }
                }
            }

            if (exception != null)
            {
                // Rethrows the first subscriber exception with its original stack trace; any later
                // exceptions are dropped.
                ExceptionDispatchInfo.Capture(exception).Throw();
            }
        }

        /// <summary>
        /// Atomically changes 0 to 1 and returns true only to the caller that made the change.
        /// There is no waiting; concurrent callers simply fail.
        /// </summary>
        private bool TryEnterOperation()
        {
            return Interlocked.CompareExchange(ref _operationLock, 1, 0) == 0;
        }

        private void ExitOperation()
        {
            // A volatile write, so IsBusy on another thread sees the release.
            Volatile.Write(ref _operationLock, 0);
        }

        /// <summary>
        /// Busy, Cancelled and HostUnavailable keep their meaning; any other scene failure becomes
        /// SceneTransitionFailed.
        /// </summary>
        private static AppRunOperationFailure MapSceneTransitionFailure(
            SceneTransitionFailure failure)
        {
            return failure switch
            {
                SceneTransitionFailure.Busy => AppRunOperationFailure.Busy,
                SceneTransitionFailure.Cancelled => AppRunOperationFailure.Cancelled,
                SceneTransitionFailure.HostUnavailable => AppRunOperationFailure.HostUnavailable,
                _ => AppRunOperationFailure.SceneTransitionFailed,
            };
        }

        /// <summary>
        /// Session failures not listed here fall through to SceneTransitionFailed.
        /// </summary>
        private static AppRunOperationFailure MapSessionFailure(
            RunSessionOperationFailure failure)
        {
            return failure switch
            {
                RunSessionOperationFailure.Busy => AppRunOperationFailure.Busy,
                RunSessionOperationFailure.NoCurrentRun => AppRunOperationFailure.NoCurrentRun,
                RunSessionOperationFailure.SaveNotFound => AppRunOperationFailure.SaveNotFound,
                RunSessionOperationFailure.InvalidSave => AppRunOperationFailure.InvalidSave,
                RunSessionOperationFailure.SaveReadFailed => AppRunOperationFailure.SaveReadFailed,
                RunSessionOperationFailure.MetaSettlementFailed
                    => AppRunOperationFailure.MetaProgressionSaveFailed,
                _ => AppRunOperationFailure.SceneTransitionFailed,
            };
        }

        /// <summary>
        /// The caller must already hold the operation lock. Unlike StartNewAsync, State moves to
        /// Transition only after validation, because ValidateRunSceneEntry requires Run.
        /// </summary>
        private async Task<Result<RunSceneEntryResult, AppRunOperationFailure>> TransitionRunSceneCoreAsync(
            SceneId targetSceneId, CancellationToken cancellationToken)
        {
            AppRunState previousState = _state;
            bool finalStateCommitted = false;

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                AppRunOperationFailure preflightFailure = ValidateRunSceneEntry(targetSceneId, false);
                if (preflightFailure != AppRunOperationFailure.None)
                {
                    return RunSceneFailure(preflightFailure);
                }
                // The session decides whether the target is a legal next step on the current
                // route.
                if (!_runSessionHost.CanAdvanceCurrentRouteTo(targetSceneId))
                {
                    return RunSceneFailure(AppRunOperationFailure.InvalidSceneTarget);
                }

                SetState(AppRunState.Transition);
                // The CurrentRun parent makes the scene join the existing session. No candidate is
                // staged, so on failure only the state needs restoring.
                var request = new SceneTransitionRequest(targetSceneId, RunSceneParent.CurrentRun);
                Result<SceneTransitionResult, SceneTransitionFailure> transitionResult =
                    await _sceneFlow.TransitionAsync(request, cancellationToken);
                if (transitionResult.IsFailure)
                {
                    return RunSceneFailure(MapSceneTransitionFailure(transitionResult.Error));
                }

                // The route advances only after the scene is live, which keeps the saved route
                // index and the active scene in step.
                _runSessionHost.CommitCurrentRouteAdvance(targetSceneId);
                finalStateCommitted = true;
                SetState(AppRunState.Run);
                RunEntryCheckpointOutcome checkpoint = await SaveEntryCheckpointAsync(targetSceneId);
                return Result<RunSceneEntryResult, AppRunOperationFailure>.Success(
                    new RunSceneEntryResult(transitionResult.Value, checkpoint));
            }
            catch (OperationCanceledException)
            {
                return RunSceneFailure(AppRunOperationFailure.Cancelled);
            }
            finally
            {
                // There is no ExitOperation here; the public caller's finally releases the lock
                // after this method returns.
                if (!finalStateCommitted)
                {
                    SetState(previousState);
                }
            }
        }

        /// <summary>True, когда текущий route с обычным run имеет непустой следующий сегмент.</summary>
        public bool HasNextRunScene()
        {
            // A read-only check taken without the lock, so the answer can change once an operation
            // starts.
            return _state == AppRunState.Run
                && _runSessionHost.HasCurrent
                && _runSessionHost.TryGetCurrentRouteNextSceneId(out _);
        }

        /// <summary>
        /// Maps a room-entry save failure: Busy, NoCurrentRun and ActiveSceneUnavailable map to
        /// their counterparts, and anything else becomes SaveFailed.
        /// </summary>
        private static RunEntryCheckpointFailure MapCheckpointFailure(
            RunSessionOperationFailure failure)
        {
            switch (failure)
            {
                case RunSessionOperationFailure.Busy:
                    return RunEntryCheckpointFailure.Busy;
                case RunSessionOperationFailure.NoCurrentRun:
                    return RunEntryCheckpointFailure.NoCurrentRun;
                case RunSessionOperationFailure.ActiveSceneUnavailable:
                    return RunEntryCheckpointFailure.ActiveSceneUnavailable;
                default:
                    return RunEntryCheckpointFailure.SaveFailed;
            }
        }

        /// <summary>
        /// Builds a failed Result for the run-entry return type; NewSceneFailure and
        /// ContinueFailure below do the same for their operations.
        /// </summary>
        private static Result<RunSceneEntryResult, AppRunOperationFailure> RunSceneFailure(
            AppRunOperationFailure failure)
        {
            return Result<RunSceneEntryResult, AppRunOperationFailure>.Failure(failure);
        }

        private static Result<SceneTransitionResult, AppRunOperationFailure> NewSceneFailure(
            AppRunOperationFailure failure)
        {
            return Result<SceneTransitionResult, AppRunOperationFailure>.Failure(failure);
        }

        private static Result<RunContinueEntryResult, AppRunOperationFailure> ContinueFailure(
            AppRunOperationFailure failure)
        {
            return Result<RunContinueEntryResult, AppRunOperationFailure>.Failure(failure);
        }
    }
}
