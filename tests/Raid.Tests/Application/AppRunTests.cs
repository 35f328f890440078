/*
 * Drives the app run coordinator's new-run and continue paths over a real save repository and meta
 * progression in a temporary folder, with recording fakes for scene transitions, the session host
 * and checkpoint saving. CreateCoordinator hands one route factory, scene flow and session host to
 * both the run session coordinator and the app run coordinator. A transition asked for by either
 * therefore lands in the same Requests list, and every checkpoint save reaches the one gateway.
 * Each test creates and disposes its own fixture, so no saves carry over between tests.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.MetaProgression;
using Raid.Application.Narrative;
using Raid.Application.Run;
using Raid.Application.Save;
using Raid.Application.SceneFlow;
using Raid.Core.Results;
using Xunit;

namespace Raid.Tests.Application
{
    public sealed class AppRunTests
    {
        [Fact]
        public async Task NewRunEntersRouteStartSettlesTheStoredRunAndSavesEntryCheckpoint()
        {
            using var fixture = new ApplicationFixture();
            Guid storedRunId = Guid.NewGuid();
            // This run is already stored with sequence 2, health 70 and 30 meta experience. The
            // asserts below expect a new run to settle those 30 points into the meta balance and
            // to record the settlement under this run id as a manual restart.
            await fixture.Repository.SaveAsync(
                ApplicationFixture.CreateDocument(storedRunId, 2, 70f, 30), CancellationToken.None);
            var (coordinator, flow, gateway, _) = CreateCoordinator(fixture);
            int saved = 0;
            // Counts the checkpoint event so the test can check that it fires once, matching the
            // single SceneRequest save the gateway records.
            coordinator.RoomEntryCheckpointSaved += () => saved++;

            var result = await coordinator.StartNewAsync(CancellationToken.None);

            Assert.True(result.IsSuccess);
            Assert.Equal(AppRunState.Run, coordinator.State);
            Assert.Equal(ApplicationFixture.Start, flow.Requests[0].TargetSceneId);
            Assert.Equal(30, fixture.MetaState.CaptureSnapshot().ExperienceBalance);
            Assert.True(fixture.MetaState.TryGetSettlement(storedRunId, out var record));
            Assert.Equal(RunMetaExperienceSettlementReason.ManualRestart, record.Reason);
            Assert.Equal(new[] { RunCheckpointSaveReason.SceneRequest }, gateway.Reasons);
            Assert.Equal(1, saved);
        }

        [Fact]
        public async Task ContinueEntersTheSavedRoomAndAMissingSaveLeavesTheHost()
        {
            using var fixture = new ApplicationFixture();
            // This coordinator is built before any save exists, so its continue is expected to
            // fail with SaveNotFound and stay in the host state. The second coordinator is built
            // after the save, over the same repository.
            var (missing, _, _, _) = CreateCoordinator(fixture);
            var notFound = await missing.ContinueAsync(CancellationToken.None);
            await fixture.Repository.SaveAsync(
                ApplicationFixture.CreateDocument(Guid.NewGuid(), 2, 70f, 30), CancellationToken.None);
            var (coordinator, _, gateway, _) = CreateCoordinator(fixture);

            var result = await coordinator.ContinueAsync(CancellationToken.None);

            Assert.Equal(AppRunOperationFailure.SaveNotFound, notFound.Error);
            Assert.Equal(AppRunState.Host, missing.State);
            // CreateDocument always checkpoints at RoomA, so continuing is expected to enter RoomA
            // rather than the route's start.
            Assert.Equal(ApplicationFixture.RoomA, result.Value.LoadResult.EntrySceneId);
            Assert.True(result.Value.CheckpointOutcome.IsSaved);
            Assert.Equal(AppRunState.Run, coordinator.State);
            Assert.Single(gateway.Reasons);
        }

        /// <summary>
        /// The app run coordinator as the app scope joins it, over the fixture's saves and meta
        /// progression, a recording scene flow and session host, and the run session it returns too.
        /// </summary>
        internal static (AppRunCoordinator, RecordingSceneFlow, CheckpointGateway, RunSessionCoordinator) CreateCoordinator(
            ApplicationFixture fixture)
        {
            var flow = new RecordingSceneFlow();
            var host = new RecordingRunSessionHost();
            // The route definition has no tutorial, so a new run's first transition is expected to
            // target Start.
            var routeFactory = new RunRouteFactory(ApplicationFixture.CreateRouteDefinition(), new NarrativeInteractionState());
            var session = new RunSessionCoordinator(
                fixture.Repository, new RunSaveOperationGate(), flow, host, routeFactory, fixture.Meta);
            var gateway = new CheckpointGateway();
            // The session fills two parameters of the app coordinator. The flow is also the source
            // SceneBackend reads, so the backend's active scene follows whatever transition was
            // last requested through either coordinator.
            var coordinator = new AppRunCoordinator(
                new ApplicationFixture.SceneCatalog(),
                routeFactory,
                flow,
                new SceneBackend(flow),
                new AppSceneHost(new SceneId("App")),
                host,
                session,
                session,
                gateway,
                fixture.Meta);
            return (coordinator, flow, gateway, session);
        }

        /// <summary>
        /// The active scene is the host until the flow enters a scene, then the last one entered.
        /// </summary>
        internal sealed class SceneBackend : ISceneBackend
        {
            private readonly RecordingSceneFlow _flow;

            public SceneBackend(RecordingSceneFlow flow) => _flow = flow;

            /// <summary>
            /// With no requests the host scene App is active. After one request to Start it reports
            /// (Start, 2), the same instance number RecordingSceneFlow gave that request's target
            /// handle. Later requests no longer line up, because the flow uses two numbers per
            /// transition.
            /// </summary>
            public bool TryGetActiveScene(out SceneHandle activeScene)
            {
                activeScene = new SceneHandle(
                    _flow.Requests.Count == 0 ? new SceneId("App") : _flow.Requests[_flow.Requests.Count - 1].TargetSceneId,
                    _flow.Requests.Count + 1);
                return true;
            }

            /// <summary>
            /// Loading, activating and unloading throw, so any test path that reaches them fails.
            /// </summary>
            public Task<Result<SceneHandle, SceneOperationError>> LoadAdditiveAsync(
                SceneId sceneId, RunSceneParent runParent, SceneTransitionId transitionId, CancellationToken cancellationToken) =>
                throw new NotSupportedException();

            public Task<Result<SceneHandle, SceneOperationError>> SetActiveAsync(
                SceneHandle scene, SceneTransitionId transitionId, CancellationToken cancellationToken) =>
                throw new NotSupportedException();

            public Task<Result<SceneHandle, SceneOperationError>> UnloadAsync(
                SceneHandle scene, SceneTransitionId transitionId, CancellationToken cancellationToken) =>
                throw new NotSupportedException();
        }

        internal sealed class CheckpointGateway : ICurrentRunCheckpointGateway
        {
            public List<RunCheckpointSaveReason> Reasons { get; } = new List<RunCheckpointSaveReason>();

            /// <summary>
            /// Never offers a current state, so callers see no checkpoint state to read.
            /// </summary>
            public bool TryGetCurrentState(out RunCheckpointStateSnapshot snapshot)
            {
                snapshot = default;
                return false;
            }

            public Task<Result<RunSessionSaveResult, RunSessionOperationFailure>> SaveAsync(
                RunCheckpointSaveReason reason, CancellationToken cancellationToken)
            {
                // Each reason is recorded, and the save succeeds at once with a fresh sequence-1
                // document, so tests assert on Reasons rather than on a file.
                Reasons.Add(reason);
                return Task.FromResult(Result<RunSessionSaveResult, RunSessionOperationFailure>.Success(
                    new RunSessionSaveResult(ApplicationFixture.CreateDocument(Guid.NewGuid(), 1, 1f, 0), false)));
            }
        }
    }
}
