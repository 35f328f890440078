/*
 * Holds a copy of one player's run cards, one entry per slot, together with the number of
 * completed rewards, so that a progression state can be captured and later restored. The
 * constructor clones the slot array, so later writes to the caller's array do not show up in the
 * snapshot. A default-constructed snapshot has a null array. For it, SlotCount reports 0 and both
 * lookups return false instead of throwing.
 */
using System;

namespace Raid.Gameplay.RunProgression
{
    /// <summary>
    /// Неизменяемый снимок всех Run-слотов игрока.
    /// </summary>
    public readonly struct PlayerRunProgressionSnapshot
    {
        private readonly RunCardId[] _cardsBySlot;

        /// <summary>
        /// Shorthand for a snapshot whose completed reward count starts at zero.
        /// </summary>
        public PlayerRunProgressionSnapshot(RunCardId[] cardsBySlot)
            : this(cardsBySlot, 0)
        {
        }

        public PlayerRunProgressionSnapshot(
            RunCardId[] cardsBySlot,
            int completedRewardCount)
        {
            if (cardsBySlot == null)
            {
                throw new ArgumentNullException(nameof(cardsBySlot));
            }

            // The length must match RunCardSlotRules.SlotCount so that every index returned by
            // RunCardSlotRules.GetIndex falls inside the array.
            if (cardsBySlot.Length != RunCardSlotRules.SlotCount)
            {
                throw new ArgumentException(
                    "Снимок должен содержать " +
                    $"{RunCardSlotRules.SlotCount} Run-слотов.",
                    nameof(cardsBySlot));
            }

            if (completedRewardCount < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(completedRewardCount),
                    completedRewardCount,
                    "Количество завершённых выдач " +
                    "не может быть отрицательным.");
            }

            // Clone makes a new array, so the live array that PlayerRunProgressionState.Capture
            // passes in can keep changing without affecting this snapshot.
            _cardsBySlot = (RunCardId[])cardsBySlot.Clone();
            CompletedRewardCount = completedRewardCount;
        }

        /// <summary>
        /// The null check covers a default struct, where the constructor never ran.
        /// </summary>
        public int SlotCount => _cardsBySlot?.Length ?? 0;

        public int CompletedRewardCount { get; }

        public bool TryGetCard(
            RunCardSlot slot,
            out RunCardId cardId)
        {
            if (_cardsBySlot == null)
            {
                cardId = default;
                return false;
            }

            // An uninitialized entry means the slot is empty. In that case cardId still receives
            // that default value and the method returns false.
            int index = RunCardSlotRules.GetIndex(slot);
            cardId = _cardsBySlot[index];
            return cardId.IsInitialized;
        }

        /// <summary>
        /// Scans every slot in turn. An uninitialized id returns false at once, so it can never
        /// match the default values held by empty slots.
        /// </summary>
        public bool HasCard(RunCardId cardId)
        {
            if (!cardId.IsInitialized || _cardsBySlot == null)
            {
                return false;
            }

            for (
                int index = 0;
                index < _cardsBySlot.Length;
                index++)
            {
                if (_cardsBySlot[index] == cardId)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
