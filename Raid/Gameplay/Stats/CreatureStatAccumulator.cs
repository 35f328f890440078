/*
 * Folds all modifiers of one stat into three parts: flat amounts are summed, percent amounts are
 * summed, and multipliers are multiplied together. The resolver later combines the three parts.
 * Add returns a new value and leaves the current one unchanged.
 */
using System;

namespace Raid.Gameplay.Stats
{
    /// <summary>
    /// Агрегат одной фиксированной группы эффективного стата.
    /// </summary>
    public readonly struct CreatureStatAccumulator
    {
        internal CreatureStatAccumulator(float flat, float percentAdd, float multiplier)
        {
            Flat = flat;
            PercentAdd = percentAdd;
            Multiplier = multiplier;
        }

        /// <summary>
        /// The starting values leave a base value unchanged, since (base + 0) * (1 + 0) * 1 equals
        /// base.
        /// </summary>
        public static CreatureStatAccumulator Identity => new CreatureStatAccumulator(0f, 0f, 1f);
        public float Flat { get; }
        public float PercentAdd { get; }
        public float Multiplier { get; }

        internal CreatureStatAccumulator Add(CreatureStatModifier modifier)
        {
            switch (modifier.Mode)
            {
                case CreatureStatModifierMode.Flat:
                    return new CreatureStatAccumulator(Flat + modifier.Value, PercentAdd, Multiplier);
                case CreatureStatModifierMode.PercentAdd:
                    return new CreatureStatAccumulator(Flat, PercentAdd + modifier.Value, Multiplier);
                case CreatureStatModifierMode.Multiplier:
                    // Multipliers compound while percents add. For example, multipliers 1.5 and 2
                    // give 3, whereas PercentAdd values 0.5 and 0.5 sum to 1.
                    return new CreatureStatAccumulator(Flat, PercentAdd, Multiplier * modifier.Value);
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(modifier),
                        modifier.Mode,
                        "Режим модификатора не поддерживается.");
            }
        }
    }
}
