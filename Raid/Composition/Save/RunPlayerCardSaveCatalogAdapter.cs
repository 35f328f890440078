/*
 * Answers whether a saved card id may sit in a given slot. It checks the id's text shape, the slot
 * range, id construction, catalog presence and the slot rule for the card's type, in that order,
 * and returns false at the first failure.
 */
using System;
using Raid.Application.Save;
using Raid.Gameplay.RunProgression;

namespace Raid.Composition.Save
{
    /// <summary>
    /// Узкий типизированный мост каталога карт к правилам loadout-a.
    /// Неизвестный id и неверный слот всегда явно false, без образования
    /// реестра в composition root.
    /// </summary>
    public sealed class RunPlayerCardSaveCatalogAdapter :
        IRunPlayerCardSaveCatalog
    {
        private readonly RunCardCatalog _catalog;

        public RunPlayerCardSaveCatalogAdapter(
            RunCardCatalog catalog)
        {
            _catalog = catalog
                ?? throw new ArgumentNullException(nameof(catalog));
        }

        public bool CanEquip(string cardId, int slotIndex)
        {
            // Rejects ids with surrounding whitespace: " a" differs ordinally from its trimmed
            // form "a", so it returns false.
            if (string.IsNullOrWhiteSpace(cardId) ||
                !string.Equals(cardId, cardId.Trim(), StringComparison.Ordinal))
            {
                return false;
            }

            // The uint cast turns negative indices into huge values, so -1 also fails this single
            // upper-bound check.
            if ((uint)slotIndex >= RunCardSlotRules.SlotCount)
            {
                return false;
            }

            RunCardId id;
            try
            {
                id = new RunCardId(cardId);
            }
            catch (ArgumentException)
            {
                return false;
            }

            if (!_catalog.TryGet(
                    id,
                    out RunCardDefinition definition))
            {
                return false;
            }

            RunCardSlot slot = RunCardSlotRules.GetAt(slotIndex);
            return RunCardSlotRules.CanEquip(definition.Type, slot);
        }
    }
}
