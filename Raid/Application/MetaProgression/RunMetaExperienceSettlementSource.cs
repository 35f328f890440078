using System;
using Raid.Application.Save;

namespace Raid.Application.MetaProgression
{
    /// <summary>
    /// Run, чей заработанный experience переводится в meta-balance.
    /// </summary>
    public readonly struct RunMetaExperienceSettlementSource
    {
        /// <summary>
        /// False in default(RunMetaExperienceSettlementSource); only the constructor sets it.
        /// </summary>
        private readonly bool _isInitialized;

        public RunMetaExperienceSettlementSource(
            Guid runId,
            long experienceEarnedTotal,
            RunSaveResumeState? lastResumeState)
        {
            if (runId == Guid.Empty)
            {
                throw new ArgumentException(
                    "RunId settlement не может быть пустым.",
                    nameof(runId));
            }

            if (experienceEarnedTotal < 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(experienceEarnedTotal));
            }

            RunId = runId;
            ExperienceEarnedTotal = experienceEarnedTotal;
            LastResumeState = lastResumeState;
            _isInitialized = true;
        }

        public Guid RunId { get; }

        public long ExperienceEarnedTotal { get; }

        /// <summary>
        /// Null while the run has no saved checkpoint yet.
        /// </summary>
        public RunSaveResumeState? LastResumeState { get; }

        public bool IsInitialized => _isInitialized;
    }
}
