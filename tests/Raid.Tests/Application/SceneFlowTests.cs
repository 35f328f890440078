/*
 * Tests SceneFlowOrchestrator with in-memory fakes. SceneBackend hands out handles with rising
 * instance numbers and records the names of unloaded scenes. Barrier decides whether a loaded
 * scene finishes booting, and Overlay and Lease do nothing. A transition loads its target
 * additively while input is blocked and unloads the room it replaces, and returning to the host
 * runs a commit callback. When bootstrap fails, the target is unloaded. When unloading the old
 * scene fails, the transition still commits, but the next one reports PreviousCleanupFailed while
 * unloading keeps failing.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.Input;
using Raid.Application.Lifetime;
using Raid.Application.SceneFlow;
using Raid.Core.Results;
using Xunit;

namespace Raid.Tests.Application
{
    public sealed class SceneFlowTests
    {
        /// <summary>
        /// The host scene, which SceneBackend starts with as the active scene at instance 1.
        /// </summary>
        private static readonly SceneId AppScene = new SceneId("App");

        [Fact]
        public async Task TransitionsBlockInputLoadBetweenRoomsAndReturnToHost()
        {
            var backend = new SceneBackend();
            var inputGate = new InputGate();
            // The backend and the orchestrator share one InputGate, so the backend can see whether
            // input is blocked during a load.
            using var flow = CreateFlow(backend, inputGate, new Barrier());
            bool committed = false;

            var toRoomA = await flow.TransitionAsync(
                new SceneTransitionRequest(ApplicationFixture.RoomA, RunSceneParent.CandidateRun), CancellationToken.None);
            var toRoomB = await flow.TransitionAsync(
                new SceneTransitionRequest(ApplicationFixture.RoomB, RunSceneParent.CurrentRun), CancellationToken.None);
            // Returning to the host unloads RoomB and runs the callback. The App scene is never
            // unloaded, so Unloaded ends as RoomA, then RoomB.
            var toHost = await flow.ReturnToHostAsync(CancellationToken.None, () => committed = true);

            Assert.Equal(SceneTransitionCompletion.Completed, toRoomA.Value.Completion);
            Assert.Equal(ApplicationFixture.RoomA, toRoomB.Value.SourceScene.SceneId);
            Assert.Equal(AppScene, toHost.Value.TargetScene.SceneId);
            Assert.True(committed);
            Assert.True(backend.InputBlockedDuringLoad);
            Assert.False(inputGate.IsBlocked);
            Assert.Equal(new[] { "RoomA", "RoomB" }, backend.Unloaded);
        }

        [Fact]
        public async Task FailedBootstrapUnloadsTheTargetAndFailedCleanupIsRetriedBeforeTheNextLoad()
        {
            var backend = new SceneBackend();
            // The barrier fails bootstrap only for RoomB.
            using var flow = CreateFlow(backend, new InputGate(), new Barrier { FailFor = "RoomB" });
            await flow.TransitionAsync(
                new SceneTransitionRequest(ApplicationFixture.RoomA, RunSceneParent.CandidateRun), CancellationToken.None);

            // RoomB fails bootstrap and is unloaded while RoomA stays loaded, so Unloaded holds
            // only RoomB.
            var failed = await flow.TransitionAsync(
                new SceneTransitionRequest(ApplicationFixture.RoomB, RunSceneParent.CurrentRun), CancellationToken.None);
            // From here on every unload fails. The Boss transition commits without being able to
            // unload RoomA, and the transition after it is refused.
            backend.FailUnload = true;
            var deferred = await flow.TransitionAsync(
                new SceneTransitionRequest(ApplicationFixture.Boss, RunSceneParent.CurrentRun), CancellationToken.None);
            var blocked = await flow.TransitionAsync(
                new SceneTransitionRequest(ApplicationFixture.RoomA, RunSceneParent.CurrentRun), CancellationToken.None);

            Assert.Equal(SceneTransitionFailure.TargetBootstrapFailed, failed.Error);
            Assert.Equal(new[] { "RoomB" }, backend.Unloaded);
            Assert.Equal(SceneTransitionCompletion.CommittedWithCleanupFailure, deferred.Value.Completion);
            Assert.Equal(SceneTransitionFailure.PreviousCleanupFailed, blocked.Error);
        }

        private static SceneFlowOrchestrator CreateFlow(SceneBackend backend, InputGate inputGate, Barrier barrier)
        {
            backend.InputGate = inputGate;
            return new SceneFlowOrchestrator(
                inputGate, backend, barrier, new Overlay(), new AppSceneHost(AppScene), new AppLifetime());
        }

        private sealed class SceneBackend : ISceneBackend
        {
            /// <summary>
            /// Numbering starts at 2 because instance 1 is the host scene held in _active.
            /// </summary>
            private long _nextInstance = 2;
            private SceneHandle _active = new SceneHandle(AppScene, 1);

            public InputGate InputGate { get; set; }

            public bool InputBlockedDuringLoad { get; private set; }

            public bool FailUnload { get; set; }

            public List<string> Unloaded { get; } = new List<string>();

            public bool TryGetActiveScene(out SceneHandle activeScene)
            {
                activeScene = _active;
                return true;
            }

            public Task<Result<SceneHandle, SceneOperationError>> LoadAdditiveAsync(
                SceneId sceneId, RunSceneParent runParent, SceneTransitionId transitionId, CancellationToken cancellationToken)
            {
                // Records whether the gate was blocked at load time. Each load overwrites the
                // flag, so only the last load counts.
                InputBlockedDuringLoad = InputGate.IsBlocked;
                return Task.FromResult(Result<SceneHandle, SceneOperationError>.Success(
                    new SceneHandle(sceneId, _nextInstance++)));
            }

            public Task<Result<SceneHandle, SceneOperationError>> SetActiveAsync(
                SceneHandle scene, SceneTransitionId transitionId, CancellationToken cancellationToken)
            {
                _active = scene;
                return Task.FromResult(Result<SceneHandle, SceneOperationError>.Success(scene));
            }

            public Task<Result<SceneHandle, SceneOperationError>> UnloadAsync(
                SceneHandle scene, SceneTransitionId transitionId, CancellationToken cancellationToken)
            {
                // While FailUnload is set, nothing is added to Unloaded.
                if (FailUnload)
                {
                    return Task.FromResult(Result<SceneHandle, SceneOperationError>.Failure(SceneOperationError.UnloadFailed));
                }

                Unloaded.Add(scene.SceneId.Value);
                return Task.FromResult(Result<SceneHandle, SceneOperationError>.Success(scene));
            }
        }

        private sealed class Barrier : ISceneBootstrapBarrier
        {
            public string FailFor { get; set; }

            public Task<Result<ISceneScopeLease, SceneOperationError>> WaitUntilReadyAsync(
                SceneTransitionId transitionId, SceneHandle scene, CancellationToken cancellationToken)
            {
                // Matches on the scene name string, so every instance of the named scene fails,
                // not just one handle.
                return Task.FromResult(scene.SceneId.Value == FailFor
                    ? Result<ISceneScopeLease, SceneOperationError>.Failure(SceneOperationError.BootstrapFailed)
                    : Result<ISceneScopeLease, SceneOperationError>.Success(new Lease(scene)));
            }
        }

        private sealed class Lease : ISceneScopeLease
        {
            public Lease(SceneHandle scene) => Scene = scene;

            public SceneHandle Scene { get; }

            public void Dispose()
            {
            }
        }

        private sealed class Overlay : ITransitionOverlay
        {
            public Task ShowLoadingAsync(SceneTransitionId transitionId, SceneTransitionStage initialStage, CancellationToken cancellationToken) => Task.CompletedTask;

            public Task SetStageAsync(SceneTransitionId transitionId, SceneTransitionStage stage, CancellationToken cancellationToken) => Task.CompletedTask;

            public Task ShowErrorAsync(SceneTransitionId transitionId, SceneTransitionFailure failure, CancellationToken cancellationToken) => Task.CompletedTask;

            public Task HideAsync(SceneTransitionId transitionId, CancellationToken cancellationToken) => Task.CompletedTask;
        }
    }
}
