/*
 * Exposes the run meta-progression state's earned-experience total: capture reads
 * ExperienceEarnedTotal, and restore passes a value to the state's Restore. Both act on the one
 * state instance given at construction.
 */
using System;
using Raid.Application.MetaProgression;
using Raid.Gameplay.MetaProgression;

namespace Raid.Composition.MetaProgression
{
    /// <summary>
    /// Мост только для полного опыта текущего run.
    /// </summary>
    public sealed class RunMetaProgressionStateBridge :
        IRunMetaProgressionStateBridge
    {
        private readonly RunMetaProgressionState _state;

        public RunMetaProgressionStateBridge(
            RunMetaProgressionState state)
        {
            _state = state
                ?? throw new ArgumentNullException(nameof(state));
        }

        public long CaptureExperienceEarnedTotal()
        {
            return _state.ExperienceEarnedTotal;
        }

        public void RestoreExperienceEarnedTotal(
            long experienceEarnedTotal)
        {
            _state.Restore(experienceEarnedTotal);
        }
    }
}
