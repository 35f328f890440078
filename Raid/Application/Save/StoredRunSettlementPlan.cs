/*
 * Derives, from a saved run document, the reason and source for settling meta experience, and uses
 * the default value to mean there is no stored run. FromDocument maps the document's resume state
 * to a settlement reason. It packs the run id, earned meta experience and resume state into the
 * source, and the private constructor validates both.
 */
namespace Raid.Application.Save
{
    using System;
    using Raid.Application.MetaProgression;

    /// <summary>
    /// План обязательного settlement из checkpoint активного/прерванного run.
    /// </summary>
    public readonly struct StoredRunSettlementPlan
    {
        /// <summary>
        /// Only the private constructor sets this to true, so None and any default instance report
        /// HasStoredRun as false, with default Source and Reason.
        /// </summary>
        private readonly bool _hasStoredRun;

        private StoredRunSettlementPlan(
            RunMetaExperienceSettlementSource source,
            RunMetaExperienceSettlementReason reason)
        {
            if (!source.IsInitialized)
            {
                throw new ArgumentException(
                    "Источник settlement должен быть инициализирован.",
                    nameof(source));
            }

            if (!MetaProgressionSettlementRecord.IsSupportedReason(reason))
            {
                throw new ArgumentOutOfRangeException(nameof(reason));
            }

            Source = source;
            Reason = reason;
            _hasStoredRun = true;
        }

        public bool HasStoredRun => _hasStoredRun;

        public RunMetaExperienceSettlementSource Source { get; }

        public RunMetaExperienceSettlementReason Reason { get; }

        public static StoredRunSettlementPlan None => default;

        public static StoredRunSettlementPlan FromDocument(RunSaveDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // A checkpoint still at RoomEntry is settled as ManualRestart, while DeathPending and
            // CompletedPending map to Death and Completed. Any other resume state throws instead
            // of producing a plan.
            var reason = document.ResumeState switch
            {
                RunSaveResumeState.RoomEntry =>
                    RunMetaExperienceSettlementReason.ManualRestart,
                RunSaveResumeState.DeathPending =>
                    RunMetaExperienceSettlementReason.Death,
                RunSaveResumeState.CompletedPending =>
                    RunMetaExperienceSettlementReason.Completed,
                _ => throw new InvalidOperationException(
                    "Checkpoint содержит неизвестное состояние settlement."),
            };
            var source = new RunMetaExperienceSettlementSource(
                document.RunId,
                document.MetaExperienceEarned,
                document.ResumeState);
            return new StoredRunSettlementPlan(source, reason);
        }
    }
}
