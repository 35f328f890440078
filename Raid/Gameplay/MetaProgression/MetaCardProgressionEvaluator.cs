/*
 * Sums the modifiers of a list of active Meta cards into one set with a single total per modifier
 * id. Each id is validated and looked up in the catalog, and AddModifiers folds that card's
 * modifiers into a dictionary. The dictionary is then copied into a new
 * MetaProgressionModifierSet. Apart from the catalog reference the evaluator keeps no state, so
 * calls do not affect each other.
 */
using System;
using System.Collections.Generic;
using Raid.Core.MetaProgression;

namespace Raid.Gameplay.MetaProgression
{
    /// <summary>
    /// Чистый вычислитель итогового набора значений из модификаторов
    /// активных Meta-карточек. Класс ничего не знает о способах применения и
    /// не изменяет состояние.
    /// </summary>
    public sealed class MetaCardProgressionEvaluator
    {
        public MetaCardProgressionEvaluator(MetaCardCatalog catalog)
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        }

        public MetaProgressionModifierSet Evaluate(
            IReadOnlyList<MetaCardId> activeCardIds)
        {
            if (activeCardIds == null)
                throw new ArgumentNullException(nameof(activeCardIds));
            // An empty list returns the shared Empty set without allocating.
            if (activeCardIds.Count == 0)
                return MetaProgressionModifierSet.Empty;

            var seenCardIds = new HashSet<MetaCardId>();
            var valuesById = new Dictionary<MetaProgressionModifierId, float>();

            for (int i = 0; i < activeCardIds.Count; i++)
            {
                MetaCardId cardId = activeCardIds[i];
                if (!cardId.IsInitialized)
                    throw new ArgumentException(
                        "Список активных Meta-карточек содержит " +
                        "неинициализированный Id.",
                        nameof(activeCardIds));

                // A repeated id throws instead of counting that card's modifiers twice.
                if (!seenCardIds.Add(cardId))
                    throw new ArgumentException(
                        $"Meta-карточка '{cardId}' " +
                        "повторяется в active set.",
                        nameof(activeCardIds));

                if (!_catalog.TryGet(
                        cardId,
                        out MetaCardDefinition card))
                    throw new InvalidOperationException(
                        $"Активная Meta-карточка '{cardId}' " +
                        "отсутствует в каталоге.");

                AddModifiers(card.Modifiers, valuesById);
            }

            // Each total is built again as a new MetaProgressionModifier, so the summed value
            // passes the constructor checks a second time. BloodCapacity values of 1 and 2 become
            // 3, but a negative summed BloodCapacity would throw.
            MetaProgressionModifier[] results =
                new MetaProgressionModifier[valuesById.Count];
            int targetIndex = 0;
            foreach (KeyValuePair<MetaProgressionModifierId, float> pair
                     in valuesById)
            {
                results[targetIndex] = new MetaProgressionModifier(
                    pair.Key,
                    pair.Value);
                targetIndex++;
            }

            return new MetaProgressionModifierSet(results);
        }

        /// <summary>
        /// Adds each modifier value to the running total for its id and starts a new entry the
        /// first time an id appears. Example: MaxHealth 0.1 from one card and 0.15 from another
        /// leave one entry of 0.25.
        /// </summary>
        private static void AddModifiers(
            MetaProgressionModifierSet modifiers,
            Dictionary<MetaProgressionModifierId, float> valuesById)
        {
            for (int i = 0; i < modifiers.Count; i++)
            {
                MetaProgressionModifier modifier = modifiers.GetAt(i);
                if (valuesById.TryGetValue(
                        modifier.Id,
                        out float currentValue))
                {
                    valuesById[modifier.Id] = currentValue + modifier.Value;
                    continue;
                }

                valuesById.Add(modifier.Id, modifier.Value);
            }
        }

        private readonly MetaCardCatalog _catalog;
    }
}
