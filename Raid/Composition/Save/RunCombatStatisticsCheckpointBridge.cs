/*
 * Converts between the gameplay combat statistics state and its save document. Capture copies a
 * state snapshot into a RunCombatStatisticsSaveDocument, and Restore builds a snapshot back from a
 * document and hands it to the state. The seven values (five defeat counts plus damage dealt and
 * taken) are passed by position in the same order both ways, so reordering either constructor's
 * parameters would swap values without an error.
 */
using System;
using Raid.Application.Save;
using Raid.Gameplay.Statistics;

namespace Raid.Composition.Save
{
    public sealed class RunCombatStatisticsCheckpointBridge :
        IRunCombatStatisticsCheckpointBridge
    {
        private readonly RunCombatStatisticsState _state;

        public RunCombatStatisticsCheckpointBridge(
            RunCombatStatisticsState state)
        {
            _state = state
                ?? throw new ArgumentNullException(nameof(state));
        }

        public RunCombatStatisticsSaveDocument Capture()
        {
            RunCombatStatisticsSnapshot snapshot = _state.CaptureSnapshot();
            return new RunCombatStatisticsSaveDocument(
                snapshot.MeleeDefeated,
                snapshot.RangedDefeated,
                snapshot.ThrowerDefeated,
                snapshot.BomberDefeated,
                snapshot.SummonerDefeated,
                snapshot.DamageDealt,
                snapshot.DamageTaken);
        }

        public void Restore(
            RunCombatStatisticsSaveDocument document)
        {
            // A null document throws instead of resetting the state.
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            _state.Restore(new RunCombatStatisticsSnapshot(
                document.MeleeDefeated,
                document.RangedDefeated,
                document.ThrowerDefeated,
                document.BomberDefeated,
                document.SummonerDefeated,
                document.DamageDealt,
                document.DamageTaken));
        }
    }
}
