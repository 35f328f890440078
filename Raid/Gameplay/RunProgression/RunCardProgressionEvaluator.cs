/*
 * Turns the cards in a run snapshot into stat modifiers by looking each equipped card up in the
 * catalog. EvaluateRun walks the slots in index order and appends each card's modifiers in that
 * order; Evaluate pairs that result with meta modifiers supplied by the caller.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.RunProgression
{
    /// <summary>
    /// Вычисляет Run-модификаторы из активных карточек текущего забега.
    /// </summary>
    public sealed class RunCardProgressionEvaluator
    {
        private readonly RunCardCatalog _catalog;

        public RunCardProgressionEvaluator(RunCardCatalog catalog)
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        }

        public CreatureStatModifierSet EvaluateRun(
            in PlayerRunProgressionSnapshot snapshot)
        {
            var result = new List<CreatureStatModifier>();

            // Empty slots are skipped; a card missing from the catalog throws instead of being
            // ignored.
            for (var index = 0; index < RunCardSlotRules.SlotCount; index++)
            {
                var slot = RunCardSlotRules.GetAt(index);
                if (!snapshot.TryGetCard(slot, out var cardId))
                {
                    continue;
                }

                if (!_catalog.TryGet(cardId, out var definition))
                {
                    throw new InvalidOperationException(
                        $"Активная Run-карточка '{cardId}' "
                        + "отсутствует в каталоге.");
                }

                var modifiers = definition.StatModifiers;
                for (var modifierIndex = 0; modifierIndex < modifiers.Count; modifierIndex++)
                {
                    result.Add(modifiers.GetAt(modifierIndex));
                }
            }

            // No modifiers yields the shared Empty set instead of a new empty one.
            return result.Count == 0
                ? CreatureStatModifierSet.Empty
                : new CreatureStatModifierSet(result.ToArray());
        }

        public CreatureProgressionModifierSources Evaluate(
            CreatureStatModifierSet metaModifiers,
            in PlayerRunProgressionSnapshot snapshot)
        {
            // Checked before EvaluateRun, so a null argument fails without walking the slots.
            if (metaModifiers is null)
            {
                throw new ArgumentNullException(nameof(metaModifiers));
            }

            return new CreatureProgressionModifierSources(
                metaModifiers,
                EvaluateRun(in snapshot));
        }
    }
}
