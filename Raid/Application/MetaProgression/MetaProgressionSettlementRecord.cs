using System;

namespace Raid.Application.MetaProgression
{
    /// <summary>
    /// Compact durable proof о settlement одного Run с причиной и credited experience.
    /// </summary>
    public readonly struct MetaProgressionSettlementRecord
    {
        /// <summary>
        /// Создаёт запись settlement.
        /// </summary>
        /// <exception cref="ArgumentException"><paramref name="runId" /> пустой.</exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Причина не поддержана или credited experience отрицательный.
        /// </exception>
        public MetaProgressionSettlementRecord(
            Guid runId,
            RunMetaExperienceSettlementReason reason,
            long creditedExperience)
        {
            // Guid.Empty is refused because RunId is the key that keeps settlements idempotent.
            if (runId == Guid.Empty)
            {
                throw new ArgumentException(
                    "RunId settlement не может быть пустым.",
                    nameof(runId));
            }

            if (!IsSupportedReason(reason))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(reason),
                    reason,
                    "Неизвестная причина Meta settlement.");
            }

            // Zero is allowed and means a Run recorded with no credit yet; later settlements may
            // raise it up to the target.
            if (creditedExperience < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(creditedExperience));
            }

            RunId = runId;
            Reason = reason;
            CreditedExperience = creditedExperience;
        }

        /// <summary>
        /// Run identity settlement.
        /// </summary>
        public Guid RunId { get; }

        /// <summary>
        /// Причина settlement, которая не может измениться при повторе.
        /// </summary>
        public RunMetaExperienceSettlementReason Reason { get; }

        /// <summary>
        /// Experience, уже зачисленный за этот Run.
        /// </summary>
        public long CreditedExperience { get; }

        /// <summary>
        /// Shared with the coordinator's argument checks, so adding a reason means updating this
        /// method and CalculateTargetCredit together.
        /// </summary>
        public static bool IsSupportedReason(RunMetaExperienceSettlementReason reason)
        {
            return reason == RunMetaExperienceSettlementReason.Death
                   || reason == RunMetaExperienceSettlementReason.ManualRestart
                   || reason == RunMetaExperienceSettlementReason.Completed;
        }
    }
}
