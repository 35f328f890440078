using System;

namespace Raid.Application.MetaProgression
{
    /// <summary>
    /// Результат safe load с явным различием missing/recognized data и immutable snapshot.
    /// </summary>
    public sealed class MetaProgressionLoadResult
    {
        /// <summary>
        /// Создаёт load result и guards snapshot reference.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="snapshot" /> равен null.</exception>
        public MetaProgressionLoadResult(
            MetaProgressionSnapshot snapshot,
            MetaProgressionLoadStatus status)
        {
            // A null snapshot is refused, so Snapshot and ExperienceBalance can always be read
            // without a null check.
            Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            Status = status;
        }

        /// <summary>
        /// Создаёт load result без settlement journal для compatibility/test constructions.
        /// </summary>
        public MetaProgressionLoadResult(
            long experienceBalance,
            MetaProgressionLoadStatus status)
            : this(
                new MetaProgressionSnapshot(experienceBalance, Array.Empty<MetaProgressionSettlementRecord>()),
                status)
        {
        }

        /// <summary>
        /// Immutable effective snapshot для application bootstrap.
        /// </summary>
        public MetaProgressionSnapshot Snapshot { get; }

        /// <summary>
        /// Compatibility convenience над <see cref="Snapshot" />.
        /// </summary>
        public long ExperienceBalance => Snapshot.ExperienceBalance;

        /// <summary>
        /// Low-risk status без storage internals.
        /// </summary>
        public MetaProgressionLoadStatus Status { get; }
    }
}
