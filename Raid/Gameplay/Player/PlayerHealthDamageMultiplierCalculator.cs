/*
 * Turns how much health a creature is missing into a damage multiplier. The multiplier grows
 * linearly from 1 at full health to the given maximum at zero health. Both inputs must be
 * initialized, and the maximum must be finite and at least 1, or the method throws. The result is
 * kept within [1, float.MaxValue].
 */
using System;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Player
{
    public static class PlayerHealthDamageMultiplierCalculator
    {
        private const float MinimumDamageMultiplier = 1f;

        public static float Calculate(
            CreatureCombatState combatState,
            CreatureEffectiveStats effectiveStats,
            float maximumHealthDamageMultiplier)
        {
            if (!combatState.IsInitialized)
            {
                throw new ArgumentException(
                    "Боевое состояние должно быть инициализировано.",
                    nameof(combatState));
            }

            if (!effectiveStats.IsInitialized)
            {
                throw new ArgumentException(
                    "Итоговые статы должны быть инициализированы.",
                    nameof(effectiveStats));
            }

            if (float.IsNaN(maximumHealthDamageMultiplier) || float.IsInfinity(maximumHealthDamageMultiplier) ||
                maximumHealthDamageMultiplier < MinimumDamageMultiplier)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumHealthDamageMultiplier),
                    maximumHealthDamageMultiplier,
                    "Максимальный множитель урона должен быть конечным и не меньше единицы.");
            }

            // The health ratio is computed in double. For example, 25 of 100 health gives a ratio
            // of 0.25 and a missing ratio of 0.75, and with a maximum of 3 the multiplier is 1 +
            // 0.75 * 2 = 2.5.
            double healthRatio = combatState.CurrentHealth / (double)effectiveStats.MaxHealth;
            // Clamping keeps overhealed or negative health inside [0, 1]. A zero MaxHealth with
            // positive health gives infinity, which clamps to 1 and so yields a multiplier of 1.
            healthRatio = Clamp01(healthRatio);
            double missingHealthRatio = 1d - healthRatio;
            double damageMultiplier = MinimumDamageMultiplier + missingHealthRatio * (maximumHealthDamageMultiplier - MinimumDamageMultiplier);

            // A ratio of 0/0 is NaN, which passes through Clamp01 unchanged and makes the
            // multiplier NaN; that case falls back to the neutral multiplier 1.
            if (double.IsNaN(damageMultiplier) || damageMultiplier < MinimumDamageMultiplier)
            {
                return MinimumDamageMultiplier;
            }

            if (double.IsInfinity(damageMultiplier) || damageMultiplier > float.MaxValue)
            {
                return float.MaxValue;
            }

            float finiteDamageMultiplier = (float)damageMultiplier;

            if (float.IsNaN(finiteDamageMultiplier) || float.IsInfinity(finiteDamageMultiplier) ||
                finiteDamageMultiplier < MinimumDamageMultiplier)
            {
                return MinimumDamageMultiplier;
            }

            return finiteDamageMultiplier;
        }

        private static double Clamp01(double value)
        {
            if (value <= 0d)
            {
                return 0d;
            }

            if (value >= 1d)
            {
                return 1d;
            }

            return value;
        }
    }
}
