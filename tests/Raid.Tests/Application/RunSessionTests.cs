/*
 * Drives RunSessionCoordinator's continue path and the progress wipe against saves written through
 * the fixture's repository. A recording host and a recording scene flow capture what the
 * coordinator does. The host sees prepare, then commit, with the candidate's checkpoint, route
 * index, player and meta experience, and the scene flow receives the transition request. A normal
 * checkpoint resumes in its saved room under the candidate run. A death checkpoint instead settles
 * its experience and starts a new route at the start scene. CreateCoordinator gives each
 * coordinator a fresh gate and a route factory over an empty narrative state.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.MetaProgression;
using Raid.Application.Narrative;
using Raid.Application.Progress;
using Raid.Application.Save;
using Raid.Application.SceneFlow;
using Xunit;

namespace Raid.Tests.Application
{
    public sealed class RunSessionTests
    {
        [Fact]
        public async Task ContinueRestoresTheSavedRunIntoTheCandidateAndEntersItsRoom()
        {
            using var fixture = new ApplicationFixture();
            Guid runId = Guid.NewGuid();
            // Sequence 3, health 55 and 12 experience. Each of these values is checked on the
            // candidate after loading.
            await fixture.Repository.SaveAsync(ApplicationFixture.CreateDocument(runId, 3, 55f, 12), CancellationToken.None);
            var host = new RecordingRunSessionHost();
            var flow = new RecordingSceneFlow();

            var result = await CreateCoordinator(fixture, host, flow).LoadAsync(CancellationToken.None);

            Assert.Equal(ApplicationFixture.RoomA, result.Value.EntrySceneId);
            Assert.Equal(RunSaveLoadSource.Primary, result.Value.Source);
            // The room is loaded under the candidate run, and the host is expected to see exactly
            // prepare, then commit.
            Assert.Equal(RunSceneParent.CandidateRun, flow.Requests[0].RunParent);
            Assert.Equal(new[] { "prepare", "commit" }, host.Steps);
            Assert.Equal(runId, host.CandidateCheckpoint.RunId);
            Assert.Equal(3, host.CandidateCheckpoint.CheckpointSequence);
            Assert.Equal(1, host.CandidateRouteIndex);
            Assert.Equal(55f, host.CandidatePlayer.CurrentHealth);
            Assert.Equal(12, host.CandidateMetaExperience);
        }

        [Fact]
        public async Task ContinuingADeathCheckpointSettlesItAndStartsANewRoute()
        {
            using var fixture = new ApplicationFixture();
            // A death-pending checkpoint with no player state, 25 earned experience and route
            // index 1.
            var dead = new RunSaveDocument(
                ApplicationFixture.RoomA, Guid.NewGuid(), 4, new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc),
                RunSaveResumeState.DeathPending, RunPlayerSaveDocument.Uninitialized, 25,
                ApplicationFixture.CreateRoute(), 1);
            await fixture.Repository.SaveAsync(dead, CancellationToken.None);
            var host = new RecordingRunSessionHost();

            var result = await CreateCoordinator(fixture, host, new RecordingSceneFlow()).LoadAsync(CancellationToken.None);

            // Continue does not resume RoomA. It begins a new run: Start scene, index 0, a new run
            // id and no player, with the 25 experience settled into the meta balance.
            Assert.Equal(ApplicationFixture.Start, result.Value.EntrySceneId);
            Assert.Equal(0, host.CandidateRouteIndex);
            Assert.NotEqual(dead.RunId, host.CandidateCheckpoint.RunId);
            Assert.Null(host.CandidatePlayer);
            Assert.Equal(25, fixture.MetaState.CaptureSnapshot().ExperienceBalance);
        }

        [Fact]
        public async Task MissingSaveFailsContinueAndYieldsNoSettlementPlan()
        {
            using var fixture = new ApplicationFixture();
            var host = new RecordingRunSessionHost();
            RunSessionCoordinator coordinator = CreateCoordinator(fixture, host, new RecordingSceneFlow());

            // With no save, continue fails with SaveNotFound and the settlement plan reports no
            // stored run. The host is never asked to prepare anything.
            var load = await coordinator.LoadAsync(CancellationToken.None);
            var plan = await coordinator.CaptureStoredRunSettlementPlanAsync(CancellationToken.None);

            Assert.Equal(RunSessionOperationFailure.SaveNotFound, load.Error);
            Assert.False(plan.Value.HasStoredRun);
            Assert.Empty(host.Steps);
        }

        [Fact]
        public async Task ProgressWipeDeletesRunSaveAndMetaProgress()
        {
            using var fixture = new ApplicationFixture();
            await fixture.Repository.SaveAsync(
                ApplicationFixture.CreateDocument(Guid.NewGuid(), 1, 80f, 5), CancellationToken.None);
            // Settles 40 experience so that the wipe has meta progress to remove.
            await fixture.Meta.SettleRunAsync(
                new RunMetaExperienceSettlementSource(Guid.NewGuid(), 40, null),
                RunMetaExperienceSettlementReason.ManualRestart,
                CancellationToken.None);
            var wipe = new ProgressDataWipeService(
                CreateCoordinator(fixture, new RecordingRunSessionHost(), new RecordingSceneFlow()),
                fixture.Meta);

            // The wipe is expected to delete both the run save and meta.json, reset the in-memory
            // balance to 0, and leave the repository reporting Missing.
            var result = await wipe.WipeAsync(CancellationToken.None);

            Assert.True(result.IsSuccess);
            Assert.False(File.Exists(fixture.RunSavePath));
            Assert.False(File.Exists(Path.Combine(fixture.Root, "meta.json")));
            Assert.Equal(0, fixture.MetaState.CaptureSnapshot().ExperienceBalance);
            Assert.Equal(RunSaveAvailability.Missing, await fixture.Repository.GetAvailabilityAsync(CancellationToken.None));
        }

        private static RunSessionCoordinator CreateCoordinator(
            ApplicationFixture fixture,
            IRunSessionHost host,
            ISceneFlow sceneFlow)
        {
            return new RunSessionCoordinator(
                fixture.Repository,
                new RunSaveOperationGate(),
                sceneFlow,
                host,
                new RunRouteFactory(ApplicationFixture.CreateRouteDefinition(), new NarrativeInteractionState()),
                fixture.Meta);
        }
    }
}
