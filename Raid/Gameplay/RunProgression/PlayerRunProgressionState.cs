/*
 * Tracks which run card occupies each slot for one player, and how many rewards have been
 * completed. Cards come in through Acquire, which picks the first free slot that suits the card's
 * catalog type, or through Equip, which writes to a chosen slot. Remove and Clear empty slots.
 * Every writer checks the card against the catalog and keeps one rule: a card occupies at most one
 * slot. Capture copies the state into a PlayerRunProgressionSnapshot. Restore checks the whole
 * snapshot in a temporary array before touching the live fields, so a rejected snapshot leaves the
 * state unchanged.
 */
using System;

namespace Raid.Gameplay.RunProgression
{
    /// <summary>
    /// Изменяемое состояние Build полученных Run-карточек одного Player Pawn.
    /// </summary>
    public sealed class PlayerRunProgressionState
    {
        /// <summary>
        /// Catalog used to find each card's type and to reject unknown ids. The constructor
        /// guarantees it is not null.
        /// </summary>
        private readonly RunCardCatalog _catalog;
        /// <summary>
        /// Indexed through RunCardSlotRules.GetIndex. An uninitialized entry marks an empty slot,
        /// which is why a new array starts with every slot empty.
        /// </summary>
        private readonly RunCardId[] _cardsBySlot =
            new RunCardId[RunCardSlotRules.SlotCount];

        /// <summary>
        /// Also the only rewardSequenceIndex that CompleteReward will accept next.
        /// </summary>
        private int _completedRewardCount;

        public PlayerRunProgressionState(
            RunCardCatalog catalog)
        {
            _catalog = catalog
                       ?? throw new ArgumentNullException(
                           nameof(catalog));
        }

        /// <summary>
        /// Возвращает количество завершённых единых выдач.
        /// </summary>
        public int CompletedRewardCount => _completedRewardCount;

        public bool TryGetCard(
            RunCardSlot slot,
            out RunCardId cardId)
        {
            // GetIndex maps the slot to its array position. The return value tells whether that
            // position holds a real card.
            int index = RunCardSlotRules.GetIndex(slot);
            cardId = _cardsBySlot[index];
            return cardId.IsInitialized;
        }

        public bool HasCard(RunCardId cardId)
        {
            // Prevents an uninitialized id from matching the default values stored in empty slots.
            if (!cardId.IsInitialized)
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

        /// <summary>
        /// Runs the same checks as Acquire but returns false instead of throwing: for an
        /// uninitialized id, a card already held, an id missing from the catalog, or no free slot
        /// of the right kind. TryResolveAcquisitionSlot can still throw for a card type its switch
        /// does not handle.
        /// </summary>
        public bool CanAcquire(RunCardId cardId)
        {
            if (
                !cardId.IsInitialized ||
                HasCard(cardId) ||
                !_catalog.TryGet(
                    cardId,
                    out RunCardDefinition definition))
            {
                return false;
            }

            // Only whether a slot exists matters here, so the chosen slot is discarded.
            return TryResolveAcquisitionSlot(
                definition.Type,
                out _);
        }

        /// <summary>
        /// Получает карточку и автоматически выбирает первый подходящий
        /// свободный Run-слот.
        /// </summary>
        public RunCardSlot Acquire(RunCardId cardId)
        {
            // Checks run in this order: id, catalog, duplicate, free slot. The first one that
            // fails throws, and nothing is written before the assignment at the end.
            if (!cardId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор карточки должен быть инициализирован.",
                    nameof(cardId));
            }

            if (!_catalog.TryGet(
                    cardId,
                    out RunCardDefinition definition))
            {
                throw new ArgumentException(
                    $"Карточка '{cardId}' отсутствует " +
                    "в Run Card Catalog.",
                    nameof(cardId));
            }

            if (HasCard(cardId))
            {
                throw new InvalidOperationException(
                    $"Карточка '{cardId}' уже получена.");
            }

            // Example: a Utility card while Utility1 and Utility2 are taken lands in Utility3.
            // With all three taken, this throws.
            if (!TryResolveAcquisitionSlot(
                    definition.Type,
                    out RunCardSlot slot))
            {
                throw new InvalidOperationException(
                    $"Для карточки '{cardId}' типа " +
                    $"'{definition.Type}' отсутствует " +
                    "свободный Run-слот.");
            }

            int index = RunCardSlotRules.GetIndex(slot);
            // Only reached when the chosen slot is empty, so Acquire never overwrites a card.
            _cardsBySlot[index] = cardId;
            return slot;
        }

        /// <summary>
        /// Фиксирует завершение очередной Run-выдачи.
        /// </summary>
        public void CompleteReward(int rewardSequenceIndex)
        {
            // Rewards must be completed strictly in sequence. After two completions only index 2
            // is accepted; repeating 1 or jumping to 3 throws.
            if (rewardSequenceIndex < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(rewardSequenceIndex));
            }

            if (rewardSequenceIndex != _completedRewardCount)
            {
                throw new InvalidOperationException(
                    "Нельзя завершить Run-выдачу " +
                    $"с индексом {rewardSequenceIndex}. " +
                    "Ожидается индекс " +
                    $"{_completedRewardCount}.");
            }

            // Stops the increment from wrapping to a negative count.
            if (_completedRewardCount == int.MaxValue)
            {
                throw new InvalidOperationException(
                    "Количество завершённых Run-выдач " +
                    "достигло предельного значения.");
            }

            _completedRewardCount++;
        }

        /// <summary>
        /// Unlike Acquire, Equip overwrites whatever the target slot holds, and the card does not
        /// need to be acquired first. Re-equipping a card into the slot it already occupies is
        /// allowed.
        /// </summary>
        public void Equip(
            RunCardSlot slot,
            RunCardId cardId)
        {
            if (!cardId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор карточки должен быть инициализирован.",
                    nameof(cardId));
            }

            if (!_catalog.TryGet(
                    cardId,
                    out RunCardDefinition definition))
            {
                throw new ArgumentException(
                    $"Карточка '{cardId}' отсутствует " +
                    "в Run Card Catalog.",
                    nameof(cardId));
            }

            // RunCardSlotRules.CanEquip decides whether the card's type is allowed in the slot.
            if (!RunCardSlotRules.CanEquip(definition.Type, slot))
            {
                throw new InvalidOperationException(
                    $"Карточка '{cardId}' типа " +
                    $"'{definition.Type}' несовместима " +
                    $"со слотом '{slot}'.");
            }

            int targetIndex = RunCardSlotRules.GetIndex(slot);
            // Runs before the write, so a card already sitting in another slot throws and leaves
            // the array unchanged. The target index is skipped so that equipping a card into its
            // own slot is not rejected.
            EnsureNotEquippedInOtherSlot(cardId, targetIndex);
            _cardsBySlot[targetIndex] = cardId;
        }

        /// <summary>
        /// Returns false when the slot was already empty; otherwise it resets the entry to default,
        /// which marks the slot empty.
        /// </summary>
        public bool Remove(RunCardSlot slot)
        {
            int index = RunCardSlotRules.GetIndex(slot);
            if (!_cardsBySlot[index].IsInitialized)
            {
                return false;
            }

            _cardsBySlot[index] = default;
            return true;
        }

        public void Clear()
        {
            Array.Clear(
                _cardsBySlot,
                0,
                _cardsBySlot.Length);
            // Clear resets both the slots and the reward count, returning the state to how it was
            // constructed.
            _completedRewardCount = 0;
        }

        public PlayerRunProgressionSnapshot Capture()
        {
            // Passes the live array; the snapshot constructor clones it.
            return new PlayerRunProgressionSnapshot(
                _cardsBySlot,
                _completedRewardCount);
        }

        public void Restore(
            in PlayerRunProgressionSnapshot snapshot)
        {
            // A default snapshot reports SlotCount 0, so it is rejected here.
            if (
                snapshot.SlotCount !=
                RunCardSlotRules.SlotCount)
            {
                throw new ArgumentException(
                    "Snapshot Run-прогрессии имеет некорректное число слотов.",
                    nameof(snapshot));
            }

            // Validated cards collect here first. The live array is copied over only after every
            // slot passes.
            RunCardId[] restored =
                new RunCardId[_cardsBySlot.Length];

            for (
                int slotIndex = 0;
                slotIndex <
                RunCardSlotRules.SlotCount;
                slotIndex++)
            {
                // Walks the slots in index order, so the duplicate check below only needs to look
                // at slots already processed.
                RunCardSlot slot =
                    RunCardSlotRules.GetAt(slotIndex);

                // Empty slots in the snapshot stay empty in the restored state.
                if (!snapshot.TryGetCard(
                        slot,
                        out RunCardId cardId))
                {
                    continue;
                }

                // Unknown ids and type-incompatible placements are rejected with the same rules
                // Equip uses.
                if (!_catalog.TryGet(
                        cardId,
                        out RunCardDefinition definition))
                {
                    throw new ArgumentException(
                        $"Карточка '{cardId}' отсутствует " +
                        "в Run Card Catalog.",
                        nameof(snapshot));
                }

                if (!RunCardSlotRules.CanEquip(
                        definition.Type,
                        slot))
                {
                    throw new ArgumentException(
                        $"Карточка '{cardId}' несовместима " +
                        $"со слотом '{slot}'.",
                        nameof(snapshot));
                }

                // Compares only with earlier slots. For example, the same card in slots 0 and 3 is
                // rejected when slot 3 is reached.
                for (
                    int previousIndex = 0;
                    previousIndex < slotIndex;
                    previousIndex++)
                {
                    if (restored[previousIndex] == cardId)
                    {
                        throw new ArgumentException(
                            $"Карточка '{cardId}' занимает " +
                            "несколько Run-слотов.",
                            nameof(snapshot));
                    }
                }

                restored[slotIndex] = cardId;
            }

            // Commit point: the slot contents and the reward count are replaced only after the
            // whole snapshot has passed.
            Array.Copy(
                restored,
                _cardsBySlot,
                restored.Length);
            _completedRewardCount =
                snapshot.CompletedRewardCount;
        }

        private bool TryResolveAcquisitionSlot(
            RunCardType cardType,
            out RunCardSlot slot)
        {
            // Laser, Ranged and Dash cards each have one fixed slot. Utility cards try Utility1,
            // Utility2 and Utility3 in that order and take the first free one.
            switch (cardType)
            {
                case RunCardType.Laser:
                    return TryUseEmptySlot(
                        RunCardSlot.Laser,
                        out slot);

                case RunCardType.Ranged:
                    return TryUseEmptySlot(
                        RunCardSlot.Ranged,
                        out slot);

                case RunCardType.Dash:
                    return TryUseEmptySlot(
                        RunCardSlot.Dash,
                        out slot);

                case RunCardType.Utility:
                    if (TryUseEmptySlot(
                            RunCardSlot.Utility1,
                            out slot))
                    {
                        return true;
                    }

                    if (TryUseEmptySlot(
                            RunCardSlot.Utility2,
                            out slot))
                    {
                        return true;
                    }

                    return TryUseEmptySlot(
                        RunCardSlot.Utility3,
                        out slot);

                // Any card type without a case throws instead of returning false.
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(cardType),
                        cardType,
                        "Тип Run-карточки не поддерживается.");
            }
        }

        /// <summary>
        /// Reports the candidate as usable when its entry is uninitialized. It writes nothing, so
        /// Acquire stores the card itself.
        /// </summary>
        private bool TryUseEmptySlot(
            RunCardSlot candidate,
            out RunCardSlot slot)
        {
            int index = RunCardSlotRules.GetIndex(candidate);
            if (_cardsBySlot[index].IsInitialized)
            {
                slot = RunCardSlot.Laser;
                return false;
            }

            slot = candidate;
            return true;
        }

        private void EnsureNotEquippedInOtherSlot(
            RunCardId cardId,
            int targetIndex)
        {
            // Throws with the name of the slot that already holds the card, found by mapping the
            // index back through RunCardSlotRules.GetAt.
            for (
                int index = 0;
                index < _cardsBySlot.Length;
                index++)
            {
                if (
                    index != targetIndex &&
                    _cardsBySlot[index] == cardId)
                {
                    throw new InvalidOperationException(
                        $"Карточка '{cardId}' уже занимает " +
                        $"слот " +
                        $"'{RunCardSlotRules.GetAt(index)}'.");
                }
            }
        }
    }
}
