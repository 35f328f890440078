/*
 * Runs three save operations behind one shared operation gate: loading a stored run into the
 * session host, capturing the settlement plan of a stored run, and deleting the save. A call that
 * cannot take the gate fails at once with Busy. Loading reads the repository and settles the
 * stored run through meta progression when it cannot be resumed. It then prepares a candidate run
 * in the session host, transitions scenes, and only after that commits the candidate and
 * terminates the retired run. Repository failures are translated into RunSessionOperationFailure
 * values, so callers see a single failure type.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.MetaProgression;
using Raid.Application.SceneFlow;
using Raid.Core.Results;

namespace Raid.Application.Save
{
    /// <summary>
    /// Загружает сохранённый Run в session host, строит settlement plan сохранённого Run и
    /// удаляет сохранение. Операции проходят через тот же gate, что и запись checkpoint.
    /// </summary>
    public sealed class RunSessionCoordinator : IRunSessionLoader, IStoredRunSettlementPlanProvider
    {
        private readonly RunSaveRepository _repository;
        /// <summary>
        /// If TryEnter fails, each public method returns Busy before the repository is touched.
        /// </summary>
        private readonly RunSaveOperationGate _operationGate;
        private readonly ISceneFlow _sceneFlow;
        private readonly IRunSessionHost _runSessionHost;
        private readonly IRunRouteFactory _runRouteFactory;
        private readonly MetaProgressionCoordinator _metaProgressionCoordinator;

        /// <summary>
        /// Every dependency is required, and a null one throws ArgumentNullException here rather
        /// than on first use.
        /// </summary>
        public RunSessionCoordinator(
            RunSaveRepository repository,
            RunSaveOperationGate operationGate,
            ISceneFlow sceneFlow,
            IRunSessionHost runSessionHost,
            IRunRouteFactory runRouteFactory,
            MetaProgressionCoordinator metaProgressionCoordinator)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _operationGate = operationGate ?? throw new ArgumentNullException(nameof(operationGate));
            _sceneFlow = sceneFlow ?? throw new ArgumentNullException(nameof(sceneFlow));
            _runSessionHost = runSessionHost ?? throw new ArgumentNullException(nameof(runSessionHost));
            _runRouteFactory = runRouteFactory ?? throw new ArgumentNullException(nameof(runRouteFactory));
            _metaProgressionCoordinator = metaProgressionCoordinator ??
                throw new ArgumentNullException(nameof(metaProgressionCoordinator));
        }

        /// <summary>
        /// A room-entry checkpoint is restored into a candidate run at its saved room. A death or
        /// completion checkpoint cannot be resumed: its run is settled and a new route starts in
        /// its place. The candidate becomes current only after the scene transition succeeds.
        /// </summary>
        public async Task<Result<RunSessionLoadResult, RunSessionOperationFailure>> LoadAsync(
            CancellationToken cancellationToken)
        {
            // If another save operation holds the gate, the load fails with Busy and nothing is
            // read.
            if (!_operationGate.TryEnter(out IDisposable operationLease))
            {
                return LoadFailure(RunSessionOperationFailure.Busy);
            }

            // The using block releases the lease on every exit below, including early failures and
            // exceptions.
            using (operationLease)
            {
                var loadResult = await _repository.LoadAsync(cancellationToken);
                if (loadResult.IsFailure)
                {
                    // MapLoadFailure maps NotFound to SaveNotFound and NoValidSave to InvalidSave;
                    // every other failure becomes SaveReadFailed.
                    return LoadFailure(MapLoadFailure(loadResult.Error));
                }

                RunSaveDocument document = loadResult.Value.Document;
                // Only RoomEntry resumes; any other resume state takes the settle-and-new-route
                // branch.
                bool resumesStoredRun = document.ResumeState == RunSaveResumeState.RoomEntry;
                RunRoute route = document.Route;
                int routeIndex = document.RouteCurrentIndex;
                if (!resumesStoredRun)
                {
                    // Settlement must succeed before a new route is built. On failure the method
                    // returns MetaSettlementFailed, and since no candidate has been prepared yet,
                    // there is nothing to discard.
                    StoredRunSettlementPlan plan = StoredRunSettlementPlan.FromDocument(document);
                    Result<long, MetaProgressionSaveFailure> settlement =
                        await _metaProgressionCoordinator.SettleRunAsync(plan.Source, plan.Reason, cancellationToken);
                    if (settlement.IsFailure)
                    {
                        return LoadFailure(RunSessionOperationFailure.MetaSettlementFailed);
                    }

                    // A fresh route starts at index 0. Because resumesStoredRun is false, the
                    // stored player, meta and combat state are not restored below.
                    route = _runRouteFactory.CreateNew();
                    routeIndex = 0;
                }

                // The entry scene comes from the chosen route at the chosen index. For example, a
                // resumed save with RouteCurrentIndex 3 enters the scene of Entries[3], while a
                // fresh route enters Entries[0].
                SceneId entrySceneId = route.Entries[routeIndex].SceneId;
                // From here on, the try/finally below owns the candidate.
                RunCheckpointState checkpointState = _runSessionHost.PrepareCandidateCheckpointState();
                // Every exit before the commit discards the candidate, so a failed load leaves no
                // half-built run behind.
                bool committed = false;
                try
                {
                    if (resumesStoredRun)
                    {
                        // Checkpoint state, player, meta experience and combat statistics are all
                        // restored into the candidate, not into the current run.
                        checkpointState.Restore(document);
                        _runSessionHost.RestoreCandidatePlayerState(document.Player);
                        _runSessionHost.RestoreCandidateMetaProgressionState(document.MetaExperienceEarned);
                        _runSessionHost.RestoreCandidateCombatStatistics(document.CombatStatistics);
                    }

                    // The route is initialized in both branches and after any restore, so the
                    // candidate carries the route it is about to enter.
                    _runSessionHost.InitializeCandidateRoute(route, routeIndex);
                    // The scene loads under the CandidateRun parent. A failed transition returns
                    // SceneTransitionFailed, and the finally then discards the candidate.
                    Result<SceneTransitionResult, SceneTransitionFailure> transitionResult =
                        await _sceneFlow.TransitionAsync(
                            new SceneTransitionRequest(entrySceneId, RunSceneParent.CandidateRun),
                            cancellationToken);
                    if (transitionResult.IsFailure)
                    {
                        return LoadFailure(RunSessionOperationFailure.SceneTransitionFailed);
                    }

                    // committed is set right after CommitCandidate so that an exception from
                    // TerminateRetired does not make the finally discard a candidate that is
                    // already current.
                    _runSessionHost.CommitCandidate();
                    committed = true;
                    _runSessionHost.TerminateRetired();
                    // The result carries the loaded document even when a new route was started,
                    // together with the repository's reported source and the transition's
                    // completion.
                    return Result<RunSessionLoadResult, RunSessionOperationFailure>.Success(
                        new RunSessionLoadResult(
                            document,
                            loadResult.Value.Source,
                            entrySceneId,
                            transitionResult.Value.Completion));
                }
                finally
                {
                    if (!committed)
                    {
                        _runSessionHost.DiscardCandidate();
                    }
                }
            }
        }

        /// <summary>
        /// A missing or unusable save has nothing left to settle and yields None; only a save that
        /// could not be read fails, since it may still hold an unsettled run.
        /// </summary>
        public async Task<Result<StoredRunSettlementPlan, RunSessionOperationFailure>> CaptureStoredRunSettlementPlanAsync(
            CancellationToken cancellationToken)
        {
            // This uses the same gate as LoadAsync, so a concurrent operation yields Busy.
            if (!_operationGate.TryEnter(out IDisposable operationLease))
            {
                return Result<StoredRunSettlementPlan, RunSessionOperationFailure>.Failure(
                    RunSessionOperationFailure.Busy);
            }

            using (operationLease)
            {
                var loadResult = await _repository.LoadAsync(cancellationToken);
                // A readable save yields its plan whatever its resume state.
                if (loadResult.IsSuccess)
                {
                    return Result<StoredRunSettlementPlan, RunSessionOperationFailure>.Success(
                        StoredRunSettlementPlan.FromDocument(loadResult.Value.Document));
                }

                // NotFound and NoValidSave both come back as a successful None; only StoreFailure
                // is reported as SaveReadFailed.
                return loadResult.Error == RunSaveLoadFailure.StoreFailure
                    ? Result<StoredRunSettlementPlan, RunSessionOperationFailure>.Failure(
                        RunSessionOperationFailure.SaveReadFailed)
                    : Result<StoredRunSettlementPlan, RunSessionOperationFailure>.Success(
                        StoredRunSettlementPlan.None);
            }
        }

        /// <summary>
        /// Удаляет primary, backup и временный файл сохранения Run.
        /// </summary>
        public async Task<Result<RunSaveDeleteResult, RunSessionOperationFailure>> DeleteAsync(
            CancellationToken cancellationToken)
        {
            // Returns Busy when another operation holds the gate.
            if (!_operationGate.TryEnter(out IDisposable operationLease))
            {
                return Result<RunSaveDeleteResult, RunSessionOperationFailure>.Failure(
                    RunSessionOperationFailure.Busy);
            }

            using (operationLease)
            {
                Result<RunSaveDeleteResult, RunSaveStoreFailure> deleteResult =
                    await _repository.DeleteAsync(cancellationToken);
                // Every store failure collapses to SaveDeleteFailed, and the specific
                // RunSaveStoreFailure is not passed on.
                return deleteResult.IsSuccess
                    ? Result<RunSaveDeleteResult, RunSessionOperationFailure>.Success(deleteResult.Value)
                    : Result<RunSaveDeleteResult, RunSessionOperationFailure>.Failure(
                        RunSessionOperationFailure.SaveDeleteFailed);
            }
        }

        /// <summary>
        /// Only LoadAsync uses this. Here NotFound and NoValidSave are failures, because there is
        /// nothing to load.
        /// </summary>
        private static RunSessionOperationFailure MapLoadFailure(RunSaveLoadFailure failure)
        {
            switch (failure)
            {
                case RunSaveLoadFailure.NotFound:
                    return RunSessionOperationFailure.SaveNotFound;
                case RunSaveLoadFailure.NoValidSave:
                    return RunSessionOperationFailure.InvalidSave;
                // StoreFailure and any other unlisted value land here.
                default:
                    return RunSessionOperationFailure.SaveReadFailed;
            }
        }

        /// <summary>
        /// Shorthand so that every LoadAsync exit builds the same failure result type.
        /// </summary>
        private static Result<RunSessionLoadResult, RunSessionOperationFailure> LoadFailure(
            RunSessionOperationFailure failure)
        {
            return Result<RunSessionLoadResult, RunSessionOperationFailure>.Failure(failure);
        }
    }
}
