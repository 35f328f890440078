/*
 * Runs the meta-progression coordinator end to end against files in the fixture's root folder. It
 * covers experience settled per run, state changes committed through a callback, narrative
 * completion, and reloading through a fresh coordinator over the same folder. Each reload builds a
 * new MetaProgressionState and FileMetaProgressionRepository, so the assertions check what was
 * written to disk rather than what sits in memory. The failure cases are a corrupt primary file
 * falling back to a backup, a storage path that is a file so every write fails, and a first load
 * cancelled before it starts.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.MetaProgression;
using Raid.Application.Save;
using Raid.Core.MetaProgression;
using Raid.Core.Narrative;
using Raid.Infrastructure.MetaProgression;
using Xunit;

namespace Raid.Tests.Application
{
    public sealed class MetaProgressionTests
    {
        /// <summary>
        /// One card id shared by every test, so the unlock and activate calls and the checks after
        /// reload all refer to the same key.
        /// </summary>
        private static readonly MetaCardId DashCard = new MetaCardId("meta.dash");

        [Fact]
        public async Task ExperienceIsSettledSpentOnACardSavedAndLoadedAgain()
        {
            using var fixture = new ApplicationFixture();
            // A run that earned 120 experience. The same source object is settled three times
            // below, which lets the test check how a run id that is already settled is handled.
            var source = new RunMetaExperienceSettlementSource(Guid.NewGuid(), 120, RunSaveResumeState.RoomEntry);

            var credited = await fixture.Meta.SettleRunAsync(
                source, RunMetaExperienceSettlementReason.ManualRestart, CancellationToken.None);
            // Settling the same run again with the same reason is expected to succeed but credit
            // 0. Settling it with a different reason is expected to throw.
            var repeated = await fixture.Meta.SettleRunAsync(
                source, RunMetaExperienceSettlementReason.ManualRestart, CancellationToken.None);
            await Assert.ThrowsAsync<InvalidOperationException>(() => fixture.Meta.SettleRunAsync(
                source, RunMetaExperienceSettlementReason.Death, CancellationToken.None));
            // The lambda's three changes are applied and saved as one commit. The result value is
            // the balance left afterwards: 120 − 50 = 70.
            var spent = await fixture.Meta.CommitMutationAsync(
                state =>
                {
                    state.SpendExperience(50);
                    state.UnlockCard(DashCard);
                    state.ActivateCard(DashCard);
                },
                CancellationToken.None);
            await fixture.Meta.CompleteNarrativeInteractionAsync(
                new NarrativeInteractionId("gameplay.first_death"), CancellationToken.None);

            // A fresh state and coordinator over the same root prove the data came from disk.
            // LoadedPrimary means the main file was read, not the backup.
            var reloadedState = new MetaProgressionState();
            var reloaded = new MetaProgressionCoordinator(reloadedState, new FileMetaProgressionRepository(fixture.Root));
            await reloaded.InitializeAsync(CancellationToken.None);

            Assert.Equal(120, credited.Value);
            Assert.Equal(0, repeated.Value);
            Assert.Equal(70, spent.Value);
            Assert.Equal(MetaProgressionLoadStatus.LoadedPrimary, reloaded.LastLoadStatus);
            Assert.Equal(70, reloadedState.CaptureSnapshot().ExperienceBalance);
            Assert.True(reloadedState.IsCardUnlocked(DashCard));
            Assert.True(reloadedState.IsCardActive(DashCard));
            Assert.True(reloadedState.TryGetSettlement(source.RunId, out _));
            // Completing the same interaction again returns false, which shows the earlier
            // completion was saved and reloaded.
            var narrative = await reloaded.CompleteNarrativeInteractionAsync(
                new NarrativeInteractionId("gameplay.first_death"), CancellationToken.None);
            Assert.False(narrative.Value);
        }

        [Fact]
        public async Task CorruptPrimaryLoadsBackupAndMissingFilesLoadEmpty()
        {
            using var fixture = new ApplicationFixture();
            // With nothing written yet, initialization reports Missing instead of failing.
            await fixture.Meta.InitializeAsync(CancellationToken.None);
            Assert.Equal(MetaProgressionLoadStatus.Missing, fixture.Meta.LastLoadStatus);
            // Two separate commits. After the second one, the backup still holds the state from
            // the first, with the card unlocked but not active.
            await fixture.Meta.CommitMutationAsync(state => state.UnlockCard(DashCard), CancellationToken.None);
            await fixture.Meta.CommitMutationAsync(state => state.ActivateCard(DashCard), CancellationToken.None);

            // Unparseable text in meta.json forces the reload onto the backup. That is why the
            // card is unlocked there but not yet active.
            File.WriteAllText(Path.Combine(fixture.Root, "meta.json"), "{ broken");
            var state = new MetaProgressionState();
            var reloaded = new MetaProgressionCoordinator(state, new FileMetaProgressionRepository(fixture.Root));
            await reloaded.InitializeAsync(CancellationToken.None);

            Assert.Equal(MetaProgressionLoadStatus.LoadedBackup, reloaded.LastLoadStatus);
            Assert.True(state.IsCardUnlocked(DashCard));
            Assert.False(state.IsCardActive(DashCard));
        }

        [Fact]
        public async Task FailedSaveRollsMutationBackAndKeepsSettlementPending()
        {
            using var fixture = new ApplicationFixture();
            // A file where the storage folder should be makes every write fail.
            string blockedRoot = Path.Combine(fixture.Root, "blocked");
            File.WriteAllText(blockedRoot, string.Empty);
            var state = new MetaProgressionState();
            var coordinator = new MetaProgressionCoordinator(state, new FileMetaProgressionRepository(blockedRoot));
            // A death-pending run that earned 30 experience. Because its settlement cannot be
            // written, the balance is expected to stay at 0.
            var source = new RunMetaExperienceSettlementSource(Guid.NewGuid(), 30, RunSaveResumeState.DeathPending);

            var settlement = await coordinator.SettleRunAsync(
                source, RunMetaExperienceSettlementReason.Death, CancellationToken.None);
            var mutation = await coordinator.CommitMutationAsync(s => s.UnlockCard(DashCard), CancellationToken.None);

            // A failed write comes back as IoFailure in the result instead of an exception. The
            // in-memory changes are rolled back, and the settlement is still held as pending.
            Assert.Equal(MetaProgressionSaveFailure.IoFailure, settlement.Error);
            Assert.True(mutation.IsFailure);
            Assert.True(coordinator.HasPendingSettlement);
            Assert.Equal(0, state.CaptureSnapshot().ExperienceBalance);
            Assert.False(state.IsCardUnlocked(DashCard));
        }

        [Fact]
        public async Task AFirstLoadCancelledAtStartupDoesNotStopLaterSaves()
        {
            using var fixture = new ApplicationFixture();
            // An already cancelled token makes the first load throw. The commit that follows is
            // still expected to initialize the coordinator and write meta.json.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => fixture.Meta.InitializeAsync(new CancellationToken(canceled: true)));

            var saved = await fixture.Meta.CommitMutationAsync(state => state.UnlockCard(DashCard), CancellationToken.None);

            Assert.True(saved.IsSuccess);
            Assert.True(fixture.Meta.IsInitialized);
            Assert.True(File.Exists(Path.Combine(fixture.Root, "meta.json")));
        }
    }
}
