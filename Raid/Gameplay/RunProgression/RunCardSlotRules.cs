/*
 * Defines the six run slots as enum values 0 through 5 and which card type each accepts: one slot
 * each for Laser, Ranged and Dash, and three for Utility. GetIndex and GetAt convert between slot
 * and index by plain casts; the evaluator uses GetAt to walk every slot, and the offer generator
 * checks a snapshot's slot count against SlotCount.
 */
using System;

namespace Raid.Gameplay.RunProgression
{
    /// <summary>
    /// Правила размещения Run-карточек по шести слотам забега.
    /// </summary>
    public static class RunCardSlotRules
    {
        /// <summary>
        /// Общее количество слотов Run-карточек в одном забеге.
        /// </summary>
        public const int SlotCount = 6;

        public static bool CanEquip(RunCardType cardType, RunCardSlot slot)
        {
            EnsureSupportedType(cardType);
            EnsureSupportedSlot(slot);

            // Utility cards may go in any of the three utility slots; every other slot takes only
            // its own type.
            return slot switch
            {
                RunCardSlot.Laser => cardType == RunCardType.Laser,
                RunCardSlot.Ranged => cardType == RunCardType.Ranged,
                RunCardSlot.Dash => cardType == RunCardType.Dash,
                RunCardSlot.Utility1
                    or RunCardSlot.Utility2
                    or RunCardSlot.Utility3 => cardType == RunCardType.Utility,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(slot), slot, "Run-слот не поддерживается."),
            };
        }

        public static int GetIndex(RunCardSlot slot)
        {
            EnsureSupportedSlot(slot);
            return (int)slot;
        }

        public static RunCardSlot GetAt(int index)
        {
            // The uint cast also rejects negative indexes.
            if ((uint)index >= SlotCount)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    index,
                    "Индекс Run-слота находится за пределами доступных слотов.");
            }

            return (RunCardSlot)index;
        }

        private static void EnsureSupportedType(RunCardType cardType)
        {
            if (cardType != RunCardType.Laser
                && cardType != RunCardType.Ranged
                && cardType != RunCardType.Dash
                && cardType != RunCardType.Utility)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(cardType), cardType, "Тип Run-карточки не поддерживается.");
            }
        }

        private static void EnsureSupportedSlot(RunCardSlot slot)
        {
            // Only the numeric range is checked, so any integer from 0 to 5 cast to RunCardSlot
            // passes.
            if ((int)slot is < 0 or >= SlotCount)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(slot), slot, "Run-слот не поддерживается.");
            }
        }
    }
}
