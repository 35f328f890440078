/*
 * Covers the run save repository and RunCheckpointService against files under the fixture's save
 * directory. The repository keeps a primary file and a backup: each save after the first keeps the
 * previous checkpoint as the backup. Loading and availability checks fall back to the backup when
 * the primary is unreadable, and report Invalid once neither file can be used. Loading also
 * validates the document against catalogs, so parseable JSON with out-of-range data is refused.
 * The checkpoint service gets its data from three stub bridges and shares a RunSaveOperationGate
 * whose held lease makes another save report Busy.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.Lifetime;
using Raid.Application.MetaProgression;
using Raid.Application.Save;
using Raid.Application.SceneFlow;
using Xunit;

namespace Raid.Tests.Application
{
    public sealed class RunSaveTests
    {
        [Fact]
        public async Task CheckpointIsSavedReadBackAndReportedWithBackupOfThePreviousOne()
        {
            using var fixture = new ApplicationFixture();
            Guid runId = Guid.NewGuid();

            // Two checkpoints of the same run, with sequences 1 and 2. Only the second finds an
            // earlier file to back up.
            var first = await fixture.Repository.SaveAsync(
                ApplicationFixture.CreateDocument(runId, 1, 80f, 5), CancellationToken.None);
            var second = await fixture.Repository.SaveAsync(
                ApplicationFixture.CreateDocument(runId, 2, 60f, 9), CancellationToken.None);
            // The second document is read back field by field, including nested player, effect,
            // modifier, combat and route data, to show the round trip keeps all of them.
            var loaded = await fixture.Repository.LoadAsync(CancellationToken.None);

            Assert.False(first.Value.BackupCreated);
            Assert.True(second.Value.BackupCreated);
            Assert.Equal(RunSaveLoadSource.Primary, loaded.Value.Source);
            RunSaveDocument document = loaded.Value.Document;
            Assert.Equal(runId, document.RunId);
            Assert.Equal(2, document.CheckpointSequence);
            Assert.Equal(ApplicationFixture.RoomA, document.SceneId);
            Assert.Equal(9, document.MetaExperienceEarned);
            Assert.Equal(60f, document.Player.CurrentHealth);
            Assert.Equal("card.blade", document.Player.GetRunCardIdAt(0));
            Assert.Equal(ApplicationFixture.PoisonEffectId, document.Player.GetPersistentEffectAt(0).EffectId);
            Assert.Equal(RunPlayerStatId.MaxHealth, document.Player.GetRunModifierAt(0).StatId);
            Assert.Equal(3, document.CombatStatistics.MeleeDefeated);
            Assert.Equal(ApplicationFixture.Boss, document.Route.Entries[2].SceneId);
            Assert.Equal(
                RunSaveAvailability.AvailablePrimary,
                await fixture.Repository.GetAvailabilityAsync(CancellationToken.None));
        }

        [Fact]
        public async Task CorruptPrimaryFallsBackToBackupAndMissingOrUnusableFilesAreReported()
        {
            using var fixture = new ApplicationFixture();
            // Before any save, the repository reports Missing.
            Assert.Equal(RunSaveAvailability.Missing, await fixture.Repository.GetAvailabilityAsync(CancellationToken.None));
            Guid runId = Guid.NewGuid();
            await fixture.Repository.SaveAsync(ApplicationFixture.CreateDocument(runId, 1, 80f, 5), CancellationToken.None);
            await fixture.Repository.SaveAsync(ApplicationFixture.CreateDocument(runId, 2, 60f, 9), CancellationToken.None);

            // A truncated JSON primary makes loading fall back to the backup, which still holds
            // sequence 1 from the first save.
            File.WriteAllText(fixture.RunSavePath, "{ \"formatVersion\": 10, ");
            var loaded = await fixture.Repository.LoadAsync(CancellationToken.None);

            Assert.Equal(RunSaveLoadSource.Backup, loaded.Value.Source);
            Assert.Equal(1, loaded.Value.Document.CheckpointSequence);
            Assert.Equal(RunSaveAvailability.AvailableBackup, await fixture.Repository.GetAvailabilityAsync(CancellationToken.None));

            // Once the backup holds JSON null as well, neither file is usable. Because files
            // exist, availability is Invalid rather than Missing.
            File.WriteAllText(Path.Combine(fixture.SaveDirectory, "run.backup.json"), "null");
            Assert.Equal(RunSaveAvailability.Invalid, await fixture.Repository.GetAvailabilityAsync(CancellationToken.None));
        }

        [Fact]
        public async Task SaveRejectedByTheCatalogsIsNotLoaded()
        {
            using var fixture = new ApplicationFixture();
            await fixture.Repository.SaveAsync(
                ApplicationFixture.CreateDocument(Guid.NewGuid(), 1, 80f, 5), CancellationToken.None);
            // The saved effect keeps more stacks than its definition allows (3).
            File.WriteAllText(
                fixture.RunSavePath,
                File.ReadAllText(fixture.RunSavePath).Replace("\"stackCount\": 2", "\"stackCount\": 4"));

            var loaded = await fixture.Repository.LoadAsync(CancellationToken.None);

            // The load result carries NoValidSave instead of the document.
            Assert.Equal(RunSaveLoadFailure.NoValidSave, loaded.Error);
        }

        [Fact]
        public async Task DeathCheckpointIsSavedWithoutPlayerAndSettlesRunExperience()
        {
            using var fixture = new ApplicationFixture();
            var routeState = new RunRouteState();
            // The route state starts at index 1 of the fixture route, so the checkpoint is taken
            // past the start entry.
            routeState.Initialize(ApplicationFixture.CreateRoute(), 1);
            var checkpointState = new RunCheckpointState();
            // MetaBridge(40) reports 40 experience earned in the run. The death checkpoint is
            // expected to settle that amount into the meta balance.
            var service = new RunCheckpointService(
                checkpointState,
                routeState,
                fixture.Repository,
                new RunSaveOperationGate(),
                new RunLifetime(),
                new PlayerBridge(),
                new MetaBridge(40),
                new CombatBridge(),
                fixture.Meta);

            // PlayerDeath is expected to write a DeathPending document with an uninitialized
            // player, even though PlayerBridge returns one. It should also raise the sequence to 1
            // and record the settlement under the Death reason.
            var result = await service.SaveAsync(
                new RunCheckpointSaveRequest(RunCheckpointSaveReason.PlayerDeath, ApplicationFixture.RoomA),
                CancellationToken.None);
            var loaded = await fixture.Repository.LoadAsync(CancellationToken.None);

            Assert.True(result.IsSuccess);
            Assert.Equal(RunSaveResumeState.DeathPending, loaded.Value.Document.ResumeState);
            Assert.False(loaded.Value.Document.Player.IsInitialized);
            Assert.Equal(1, checkpointState.CheckpointSequence);
            Assert.Equal(40, fixture.MetaState.CaptureSnapshot().ExperienceBalance);
            Assert.True(fixture.MetaState.TryGetSettlement(checkpointState.RunId, out var record));
            Assert.Equal(RunMetaExperienceSettlementReason.Death, record.Reason);
        }

        [Fact]
        public async Task SecondCheckpointWhileOneIsWritingIsBusy()
        {
            using var fixture = new ApplicationFixture();
            var routeState = new RunRouteState();
            routeState.Initialize(ApplicationFixture.CreateRoute(), 1);
            var gate = new RunSaveOperationGate();
            var service = new RunCheckpointService(
                new RunCheckpointState(), routeState, fixture.Repository, gate, new RunLifetime(),
                new PlayerBridge(), new MetaBridge(0), new CombatBridge(), fixture.Meta);
            // Holding the gate's lease stands for a save already in progress, so the service's own
            // attempt must come back as Busy.
            Assert.True(gate.TryEnter(out IDisposable lease));

            var busy = await service.SaveAsync(
                new RunCheckpointSaveRequest(RunCheckpointSaveReason.SceneRequest, ApplicationFixture.RoomA),
                CancellationToken.None);
            // Disposing the lease a second time must do no harm. Once the lease is released, the
            // next save succeeds.
            lease.Dispose();
            lease.Dispose();
            var saved = await service.SaveAsync(
                new RunCheckpointSaveRequest(RunCheckpointSaveReason.SceneRequest, ApplicationFixture.RoomA),
                CancellationToken.None);

            Assert.Equal(RunSessionOperationFailure.Busy, busy.Error);
            Assert.True(saved.IsSuccess);
        }

        /// <summary>
        /// The stub bridges return fixed data on capture and do nothing on restore, because these
        /// tests only save.
        /// </summary>
        private sealed class PlayerBridge : IRunPlayerCheckpointBridge
        {
            public RunPlayerSaveDocument Capture() => ApplicationFixture.CreatePlayer(50f);

            public void Restore(RunPlayerSaveDocument document)
            {
            }
        }

        private sealed class MetaBridge : IRunMetaProgressionStateBridge
        {
            /// <summary>
            /// The fixed experience total handed to the checkpoint on every capture.
            /// </summary>
            private readonly long _earned;

            public MetaBridge(long earned) => _earned = earned;

            public long CaptureExperienceEarnedTotal() => _earned;

            public void RestoreExperienceEarnedTotal(long experienceEarnedTotal)
            {
            }
        }

        private sealed class CombatBridge : IRunCombatStatisticsCheckpointBridge
        {
            public RunCombatStatisticsSaveDocument Capture() => RunCombatStatisticsSaveDocument.Empty;

            public void Restore(RunCombatStatisticsSaveDocument document)
            {
            }
        }
    }
}
