/*
 * Writes one run checkpoint end to end. It admits one save at a time through the operation gate
 * and flushes any pending meta-progression settlement. It then checks the request against the
 * current route, gathers player, meta-experience and combat-statistics data through the bridges,
 * and persists a document built by the shared checkpoint state. The sequence number advances only
 * after the repository reports success, and terminal resume states then settle the run's meta
 * experience. Expected problems come back as a failed Result, while invalid requests and
 * cancellation surface as exceptions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.Lifetime;
using Raid.Application.MetaProgression;
using Raid.Application.SceneFlow;
using Raid.Core.Results;

namespace Raid.Application.Save
{
    public sealed class RunCheckpointService : IRunCheckpointService
    {
        private readonly RunCheckpointState _state;
        private readonly RunRouteState _routeState;
        private readonly RunSaveRepository _repository;
        private readonly RunSaveOperationGate _operationGate;
        private readonly RunLifetime _runLifetime;
        private readonly IRunPlayerCheckpointBridge _playerCheckpointBridge;
        private readonly IRunMetaProgressionStateBridge _metaProgressionBridge;
        private readonly IRunCombatStatisticsCheckpointBridge _combatStatisticsBridge;
        private readonly MetaProgressionCoordinator _metaProgressionCoordinator;

        public RunCheckpointService(
            RunCheckpointState state,
            RunRouteState routeState,
            RunSaveRepository repository,
            RunSaveOperationGate operationGate,
            RunLifetime runLifetime,
            IRunPlayerCheckpointBridge playerCheckpointBridge,
            IRunMetaProgressionStateBridge metaProgressionBridge,
            IRunCombatStatisticsCheckpointBridge combatStatisticsBridge,
            MetaProgressionCoordinator metaProgressionCoordinator)
        {
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _routeState = routeState ?? throw new ArgumentNullException(nameof(routeState));
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _operationGate = operationGate ?? throw new ArgumentNullException(nameof(operationGate));
            _runLifetime = runLifetime ?? throw new ArgumentNullException(nameof(runLifetime));
            _playerCheckpointBridge = playerCheckpointBridge ??
                throw new ArgumentNullException(nameof(playerCheckpointBridge));
            _metaProgressionBridge = metaProgressionBridge ??
                throw new ArgumentNullException(nameof(metaProgressionBridge));
            _combatStatisticsBridge = combatStatisticsBridge ??
                throw new ArgumentNullException(nameof(combatStatisticsBridge));
            _metaProgressionCoordinator = metaProgressionCoordinator ??
                throw new ArgumentNullException(nameof(metaProgressionCoordinator));
        }

        /// <summary>
        /// Returns a value copy of the counters, so callers cannot change the live sequence through
        /// it.
        /// </summary>
        public RunCheckpointStateSnapshot CaptureState()
        {
            return _state.CaptureSnapshot();
        }

        public async Task<Result<RunSessionSaveResult, RunSessionOperationFailure>> SaveAsync(
            RunCheckpointSaveRequest request,
            CancellationToken cancellationToken)
        {
            // A default or otherwise unvalidated request throws instead of returning a failure
            // result.
            if (!request.IsInitialized)
            {
                throw new ArgumentException("Запрос checkpoint должен быть инициализирован.", nameof(request));
            }

            // Non-blocking: if another save holds the gate, this call returns Busy at once instead
            // of waiting.
            if (!_operationGate.TryEnter(out IDisposable operationLease))
            {
                return Failure(RunSessionOperationFailure.Busy);
            }

            // The lease stays held across every await below and is released on any exit, including
            // early failure returns and exceptions.
            using (operationLease)
            using (var linkedCancellation =
                       CancellationTokenSource.CreateLinkedTokenSource(
                           cancellationToken,
                           _runLifetime.Token))
            {
                // Either the caller's token or the run lifetime token cancels the flush, the write
                // and the steps between them.
                CancellationToken effectiveToken = linkedCancellation.Token;
                // Cancellation at this point throws OperationCanceledException before any state is
                // read.
                effectiveToken.ThrowIfCancellationRequested();

                // Any pending settlement is flushed before this checkpoint is built; if the flush
                // fails, nothing is captured or written.
                Result<long, MetaProgressionSaveFailure> settlementFlush =
                    await _metaProgressionCoordinator.FlushPendingSettlementAsync(effectiveToken);
                if (settlementFlush.IsFailure)
                {
                    return Failure(RunSessionOperationFailure.MetaSettlementFailed);
                }

                // The request must name the scene the route currently points to, otherwise
                // InvalidRouteState is returned and nothing is written.
                if (!_routeState.IsInitialized || _routeState.Current.SceneId != request.SceneId)
                {
                    return Failure(RunSessionOperationFailure.InvalidRouteState);
                }

                // Only RoomEntry captures live player state from the bridge; death and completion
                // checkpoints carry the uninitialized placeholder.
                RunPlayerSaveDocument playerState =
                    request.ResumeState == RunSaveResumeState.DeathPending ||
                    request.ResumeState == RunSaveResumeState.CompletedPending
                        ? RunPlayerSaveDocument.Uninitialized
                        : _playerCheckpointBridge.Capture();

                // A policy rejection is reported as SaveWriteFailed, the same code as a failed
                // repository write.
                if (!RunSavePlayerStatePolicy.IsValid(request.ResumeState, playerState))
                {
                    return Failure(RunSessionOperationFailure.SaveWriteFailed);
                }

                long metaExperienceEarned = _metaProgressionBridge.CaptureExperienceEarnedTotal();
                RunCombatStatisticsSaveDocument combatStatistics =
                    _combatStatisticsBridge.Capture();
                // Builds the document numbered one past the committed sequence without advancing
                // the counter; the timestamp is taken in UTC here.
                RunSaveDocument document = _state.CreateNextDocument(
                    request.SceneId,
                    DateTime.UtcNow,
                    request.ResumeState,
                    playerState,
                    metaExperienceEarned,
                    combatStatistics,
                    _routeState.Route,
                    _routeState.CurrentIndex);

                // The write still uses the linked token, so cancellation can stop it.
                Result<RunSaveWriteResult, RunSaveSaveFailure> saveResult =
                    await _repository.SaveAsync(document, effectiveToken);
                if (saveResult.IsFailure)
                {
                    return Failure(RunSessionOperationFailure.SaveWriteFailed);
                }

                // The sequence advances only after a successful write. Example: with the counter
                // at 4, document 5 fails to write, the counter stays 4, and a retry again produces
                // 5.
                _state.CommitSavedCheckpoint(document);

                RunMetaExperienceSettlementReason? settlementReason =
                    ResolveTerminalSettlementReason(document.ResumeState);
                if (settlementReason.HasValue)
                {
                    var source = new RunMetaExperienceSettlementSource(
                        document.RunId,
                        document.MetaExperienceEarned,
                        document.ResumeState);
                    // CancellationToken.None is passed because the checkpoint is already
                    // committed; neither caller nor run-lifetime cancellation can interrupt
                    // settlement from here.
                    Result<long, MetaProgressionSaveFailure> settlementResult =
                        await _metaProgressionCoordinator.SettleRunAsync(
                            source,
                            settlementReason.Value,
                            CancellationToken.None);
                    // A failure here does not undo the written and committed checkpoint; the
                    // caller gets MetaSettlementFailed although the save itself succeeded.
                    if (settlementResult.IsFailure)
                    {
                        return Failure(RunSessionOperationFailure.MetaSettlementFailed);
                    }
                }

                // BackupCreated is passed through unchanged from the repository write result.
                return Result<RunSessionSaveResult, RunSessionOperationFailure>.Success(
                    new RunSessionSaveResult(document, saveResult.Value.BackupCreated));
            }
        }

        /// <summary>
        /// RoomEntry needs no settlement, DeathPending settles as Death and CompletedPending as
        /// Completed; any other state throws.
        /// </summary>
        private static RunMetaExperienceSettlementReason? ResolveTerminalSettlementReason(
            RunSaveResumeState resumeState)
        {
            switch (resumeState)
            {
                case RunSaveResumeState.RoomEntry:
                    return null;
                case RunSaveResumeState.DeathPending:
                    return RunMetaExperienceSettlementReason.Death;
                case RunSaveResumeState.CompletedPending:
                    return RunMetaExperienceSettlementReason.Completed;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(resumeState),
                        resumeState,
                        "Неизвестное состояние восстановления.");
            }
        }

        private static Result<RunSessionSaveResult, RunSessionOperationFailure> Failure(
            RunSessionOperationFailure failure)
        {
            return Result<RunSessionSaveResult, RunSessionOperationFailure>.Failure(failure);
        }
    }
}
