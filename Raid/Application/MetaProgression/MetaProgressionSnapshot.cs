/*
 * Holds a validated, unchangeable copy of Meta progression. The constructor chain fills in empty
 * card and interaction lists, checks every input, clones the arrays into private fields, and then
 * exposes them only through counts and indexed getters. Checks run in a fixed order: balance,
 * settlement journal, unlocked cards, active cards against unlocked ones, then completed
 * interactions. The first broken rule throws, so a partly checked snapshot is never returned.
 * WithCompletedInteractionIds builds a new snapshot through the same checks rather than mutating
 * this one.
 */
using System;
using System.Collections.Generic;
using Raid.Core.MetaProgression;
using Raid.Core.Narrative;

namespace Raid.Application.MetaProgression
{
    /// <summary>
    /// Immutable persistent snapshot Meta progression: balance, settlement journal, карты и
    /// завершённые narrative interactions.
    /// </summary>
    public sealed class MetaProgressionSnapshot
    {
        /// <summary>
        /// These arrays are never handed out; each getter returns a single element, so readers
        /// cannot alter what is stored.
        /// </summary>
        private readonly MetaProgressionSettlementRecord[] _settlements;
        private readonly MetaCardId[] _unlockedCardIds;
        private readonly MetaCardId[] _activeCardIds;
        private readonly NarrativeInteractionId[] _completedInteractionIds;

        /// <summary>
        /// For snapshots with no Meta Cards and no completed interactions; both lists become empty
        /// arrays.
        /// </summary>
        public MetaProgressionSnapshot(
            long experienceBalance,
            MetaProgressionSettlementRecord[] settlements)
            : this(experienceBalance, settlements, Array.Empty<MetaCardId>(), Array.Empty<MetaCardId>())
        {
        }

        public MetaProgressionSnapshot(
            long experienceBalance,
            MetaProgressionSettlementRecord[] settlements,
            MetaCardId[] unlockedCardIds,
            MetaCardId[] activeCardIds)
            : this(
                experienceBalance,
                settlements,
                unlockedCardIds,
                activeCardIds,
                Array.Empty<NarrativeInteractionId>())
        {
        }

        /// <summary>
        /// Arrays are copied, so later changes to the caller's arrays cannot alter the snapshot.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">Balance отрицательный.</exception>
        /// <exception cref="ArgumentException">
        /// Пустая запись, повторный RunId или Id, неинициализированный Id, активная карта не
        /// unlocked.
        /// </exception>
        public MetaProgressionSnapshot(
            long experienceBalance,
            MetaProgressionSettlementRecord[] settlements,
            MetaCardId[] unlockedCardIds,
            MetaCardId[] activeCardIds,
            NarrativeInteractionId[] completedInteractionIds)
        {
            if (experienceBalance < 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(experienceBalance));
            }

            if (settlements == null)
            {
                throw new ArgumentNullException(nameof(settlements));
            }

            // Holds the RunIds seen so far; Add returns false on a repeat, so RunIds A, B, A throw
            // at index 2.
            var runIds = new HashSet<Guid>();
            for (int index = 0; index < settlements.Length; index++)
            {
                // default(MetaProgressionSettlementRecord) has an empty RunId.
                if (!runIds.Add(settlements[index].RunId) || settlements[index].RunId == Guid.Empty)
                {
                    throw new ArgumentException(
                        "Settlement journal содержит пустую или повторную запись Run.",
                        nameof(settlements));
                }
            }

            // Each list is deduplicated on its own, so a card may appear in both lists, and every
            // active card must.
            MetaCardId[] unlocked = CopyUniqueIds(unlockedCardIds, id => id.IsInitialized, nameof(unlockedCardIds));
            MetaCardId[] active = CopyUniqueIds(activeCardIds, id => id.IsInitialized, nameof(activeCardIds));
            // Unlocked [A, B] with active [B] passes, while active [C] throws; Array.IndexOf
            // compares with default equality and scans the unlocked array once per active card.
            for (int index = 0; index < active.Length; index++)
            {
                if (Array.IndexOf(unlocked, active[index]) < 0)
                {
                    throw new ArgumentException(
                        $"Meta Card '{active[index]}' активна, но не unlocked.",
                        nameof(activeCardIds));
                }
            }

            ExperienceBalance = experienceBalance;
            // Settlements were only checked in place, so they are cloned here; the card arrays are
            // already copies made by CopyUniqueIds.
            _settlements = (MetaProgressionSettlementRecord[])settlements.Clone();
            _unlockedCardIds = unlocked;
            _activeCardIds = active;
            // This list is checked last, but a bad interaction id still throws from the
            // constructor, so no snapshot carrying the earlier fields escapes.
            _completedInteractionIds = CopyUniqueIds(
                completedInteractionIds,
                id => id.IsInitialized,
                nameof(completedInteractionIds));
        }

        public long ExperienceBalance { get; }

        public int SettlementCount => _settlements.Length;

        public int UnlockedCardCount => _unlockedCardIds.Length;

        public int ActiveCardCount => _activeCardIds.Length;

        public int CompletedInteractionCount => _completedInteractionIds.Length;

        public MetaProgressionSettlementRecord GetSettlementAt(int index)
        {
            return _settlements[CheckIndex(index, _settlements.Length)];
        }

        public MetaCardId GetUnlockedCardAt(int index)
        {
            return _unlockedCardIds[CheckIndex(index, _unlockedCardIds.Length)];
        }

        public MetaCardId GetActiveCardAt(int index)
        {
            return _activeCardIds[CheckIndex(index, _activeCardIds.Length)];
        }

        public NarrativeInteractionId GetCompletedInteractionAt(int index)
        {
            return _completedInteractionIds[CheckIndex(index, _completedInteractionIds.Length)];
        }

        /// <summary>
        /// Returns a copy with the same Meta data and the given completed interactions.
        /// </summary>
        public MetaProgressionSnapshot WithCompletedInteractionIds(
            NarrativeInteractionId[] completedInteractionIds)
        {
            // Passes this snapshot's own arrays back through the validating constructor, which
            // clones them, so the two snapshots share no array and the unchanged parts are checked
            // again.
            return new MetaProgressionSnapshot(
                ExperienceBalance,
                _settlements,
                _unlockedCardIds,
                _activeCardIds,
                completedInteractionIds);
        }

        /// <summary>
        /// Index -1 becomes 4294967295 as uint, which is not below any length, so it throws; with
        /// length 3, index 3 also throws and only 0 to 2 pass.
        /// </summary>
        private static int CheckIndex(int index, int length)
        {
            // The unsigned cast rejects negative and too-large indexes in one comparison.
            if ((uint)index >= (uint)length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return index;
        }

        /// <summary>
        /// Rejects a null array, any element the predicate reports as uninitialized, and any repeat
        /// under the element type's default equality. It then returns a clone, so the caller's
        /// array stays separate; an empty array passes and yields an empty copy.
        /// </summary>
        private static TId[] CopyUniqueIds<TId>(
            TId[] ids,
            Func<TId, bool> isInitialized,
            string parameterName)
        {
            if (ids == null)
            {
                throw new ArgumentNullException(parameterName);
            }

            var unique = new HashSet<TId>();
            for (int index = 0; index < ids.Length; index++)
            {
                if (!isInitialized(ids[index]) || !unique.Add(ids[index]))
                {
                    throw new ArgumentException(
                        "Snapshot содержит неинициализированный или повторный Id.",
                        parameterName);
                }
            }

            return (TId[])ids.Clone();
        }
    }
}
