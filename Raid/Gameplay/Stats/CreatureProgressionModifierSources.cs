using System;

namespace Raid.Gameplay.Stats
{
    /// <summary>
    /// Две отдельные области агентских модификаторов: решения метагейма и выбора в текущей вылазке.
    /// Порядок записи в буфер не влияет на порядок вычисления формулы.
    /// </summary>
    public sealed class CreatureProgressionModifierSources
    {
        private static readonly CreatureProgressionModifierSources EmptyInstance =
            new CreatureProgressionModifierSources(
                CreatureStatModifierSet.Empty,
                CreatureStatModifierSet.Empty);

        public CreatureProgressionModifierSources(CreatureStatModifierSet meta, CreatureStatModifierSet run)
        {
            // Both sets are required; use CreatureStatModifierSet.Empty for a missing side rather
            // than null.
            Meta = meta ?? throw new ArgumentNullException(nameof(meta));
            Run = run ?? throw new ArgumentNullException(nameof(run));
        }

        public static CreatureProgressionModifierSources Empty => EmptyInstance;
        public CreatureStatModifierSet Meta { get; }
        public CreatureStatModifierSet Run { get; }

        /// <summary>
        /// Meta and Run both add into the same per-stat groups, so their order here does not change
        /// the result: flat and percent values sum and multipliers multiply.
        /// </summary>
        public void FillModifierBuffer(CreatureStatModifierBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));

            Meta.FillModifierBuffer(buffer);
            Run.FillModifierBuffer(buffer);
        }
    }
}
