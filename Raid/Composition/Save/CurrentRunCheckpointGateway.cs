/*
 * Finds the checkpoint service of the run that RunScopeHost currently reports and forwards state
 * reads and saves to it. The service is looked up again on every call and never stored in a field,
 * so each call sees whatever run the host reports at that moment. TryGetCurrentState returns a
 * captured snapshot, or false when there is no run. SaveAsync checks for a run, then for a
 * readable active scene. Only then does it build a RunCheckpointSaveRequest and return the
 * service's own task.
 */
using Raid.Application.Save;
using Raid.Application.SceneFlow;
using Raid.Composition.Lifetime;
using System;
using System.Threading;
using System.Threading.Tasks;
using Raid.Core.Results;

namespace Raid.Composition.Save
{
    /// <summary>
    /// Current-run gateway checkpoint'а: читает состояние и сохраняет
    /// checkpoint активного run вместе с активной сценой.
    /// </summary>
    public sealed class CurrentRunCheckpointGateway : ICurrentRunCheckpointGateway
    {
        private readonly RunScopeHost _runScopeHost;
        private readonly ISceneBackend _sceneBackend;

        public CurrentRunCheckpointGateway(
            RunScopeHost runScopeHost,
            ISceneBackend sceneBackend)
        {
            _runScopeHost = runScopeHost
                ?? throw new ArgumentNullException(nameof(runScopeHost));
            _sceneBackend = sceneBackend
                ?? throw new ArgumentNullException(nameof(sceneBackend));
        }

        public bool TryGetCurrentState(
            out RunCheckpointStateSnapshot snapshot)
        {
            // An out parameter must be assigned on every path, so the no-run case yields default;
            // callers must rely on the return value, not on the snapshot.
            if (!_runScopeHost.TryGetCurrentCheckpointService(
                    out IRunCheckpointService checkpointService))
            {
                snapshot = default;
                return false;
            }

            snapshot = checkpointService.CaptureState();
            return true;
        }

        /// <summary>
        /// Failures are returned as results rather than thrown: NoCurrentRun when no run is active,
        /// ActiveSceneUnavailable when no active scene can be read. Both return an already-completed
        /// task.
        /// </summary>
        public Task<Result<
            RunSessionSaveResult,
            RunSessionOperationFailure>>
            SaveAsync(
                RunCheckpointSaveReason reason,
                CancellationToken cancellationToken)
        {
            if (!_runScopeHost.TryGetCurrentCheckpointService(
                    out IRunCheckpointService checkpointService))
            {
                return Task.FromResult(
                    Result<
                        RunSessionSaveResult,
                        RunSessionOperationFailure>.Failure(
                        RunSessionOperationFailure.NoCurrentRun));
            }

            // Checked after the run lookup, so when there is neither a run nor an active scene the
            // failure reported is NoCurrentRun.
            if (!_sceneBackend.TryGetActiveScene(
                    out SceneHandle activeScene))
            {
                return Task.FromResult(
                    Result<
                        RunSessionSaveResult,
                        RunSessionOperationFailure>.Failure(
                        RunSessionOperationFailure
                            .ActiveSceneUnavailable));
            }

            // The request pairs the caller's reason with the id of the scene that is active at
            // call time; the cancellation token is passed through unchanged.
            var request = new RunCheckpointSaveRequest(
                reason,
                activeScene.SceneId);
            return checkpointService.SaveAsync(
                request,
                cancellationToken);
        }
    }
}
