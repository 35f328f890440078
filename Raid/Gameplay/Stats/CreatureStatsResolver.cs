/*
 * Turns base creature stats plus the modifiers accumulated in a buffer into effective stats, one
 * stat at a time. Each value is (base + flat) * (1 + percent) * multiplier; a result that is not
 * finite throws, and a finite one is clamped to a range chosen for that stat. Seven stats start
 * from the definition's base values and the other seven start from a fixed 1 or 0. The buffer is
 * only read.
 */
using System;

namespace Raid.Gameplay.Stats
{
    /// <summary>
    /// Чистый resolver итогового состояния; не владеет ресурсами и не изменяет исходные статы.
    /// </summary>
    public static class CreatureStatsResolver
    {
        /// <summary>
        /// This is the lowest value max health can resolve to, so modifiers cannot drive it to zero
        /// or below.
        /// </summary>
        private const float MinimumMaxHealth = 0.01f;

        public static CreatureEffectiveStats Resolve(
            CreatureStatsDefinition baseStats,
            CreatureStatModifierBuffer modifiers)
        {
            if (!baseStats.IsInitialized)
            {
                throw new ArgumentException("Базовые статы должны быть инициализированы.", nameof(baseStats));
            }

            if (modifiers == null) throw new ArgumentNullException(nameof(modifiers));

            // Arguments are positional in the CreatureEffectiveStats constructor's order, so
            // swapping two lines silently swaps two stats. Movement speed, dash distance and both
            // damage-taken multipliers start from 1. Dodge chance, extra drops and kill shield
            // start from 0, so they only have effect through modifiers.
            return new CreatureEffectiveStats(
                ResolveValue(CreatureStatId.MaxHealth, baseStats.MaxHealth, modifiers),
                ResolveValue(CreatureStatId.GeneralDamageMultiplier, baseStats.GeneralDamageMultiplier, modifiers),
                ResolveValue(CreatureStatId.MeleeDamageMultiplier, baseStats.MeleeDamageMultiplier, modifiers),
                ResolveValue(CreatureStatId.RangedDamageMultiplier, baseStats.RangedDamageMultiplier, modifiers),
                ResolveValue(CreatureStatId.InvulnerabilityDuration, baseStats.InvulnerabilityDuration, modifiers),
                ResolveValue(CreatureStatId.KnockbackResistance, baseStats.KnockbackResistance, modifiers),
                ResolveValue(CreatureStatId.HitReactionResistance, baseStats.HitReactionResistance, modifiers),
                ResolveValue(CreatureStatId.MovementSpeedMultiplier, 1f, modifiers),
                ResolveValue(CreatureStatId.DashDistanceMultiplier, 1f, modifiers),
                ResolveValue(CreatureStatId.DamageTakenMultiplier, 1f, modifiers),
                ResolveValue(CreatureStatId.RangedDamageTakenMultiplier, 1f, modifiers),
                ResolveValue(CreatureStatId.DodgeChance, 0f, modifiers),
                ResolveValue(CreatureStatId.ExtraBloodCrystalDropsOnKill, 0f, modifiers),
                ResolveValue(CreatureStatId.KillShieldDuration, 0f, modifiers));
        }

        private static float ResolveValue(
            CreatureStatId statId,
            float baseValue,
            CreatureStatModifierBuffer modifiers)
        {
            CreatureStatAccumulator accumulator = modifiers.Get(statId);
            // For example, base 100 with flat +20, percent +0.5 and multiplier 0.8 gives 120 * 1.5
            // * 0.8 = 144. A percent of -1 zeroes the result, and a percent below -1 flips its
            // sign before clamping.
            float resolvedValue = (baseValue + accumulator.Flat) *
                                  (1f + accumulator.PercentAdd) *
                                  accumulator.Multiplier;

            // This check must come before clamping. NaN fails every comparison in Clamp and
            // Clamp01 and would pass through unchanged, while an infinite result would otherwise
            // pass through or be silently capped.
            if (!IsFinite(resolvedValue))
            {
                throw new InvalidOperationException(
                    $"Вычисление стата '{statId}' " +
                    "вернуло неконечное значение.");
            }

            return Clamp(statId, resolvedValue);
        }

        private static float Clamp(CreatureStatId statId, float value)
        {
            switch (statId)
            {
                case CreatureStatId.MaxHealth:
                    // For example, a resolved -5 becomes 0.01.
                    return value < MinimumMaxHealth ? MinimumMaxHealth : value;

                case CreatureStatId.GeneralDamageMultiplier:
                case CreatureStatId.MeleeDamageMultiplier:
                case CreatureStatId.RangedDamageMultiplier:
                case CreatureStatId.InvulnerabilityDuration:
                case CreatureStatId.MovementSpeedMultiplier:
                case CreatureStatId.DashDistanceMultiplier:
                case CreatureStatId.DamageTakenMultiplier:
                case CreatureStatId.RangedDamageTakenMultiplier:
                case CreatureStatId.ExtraBloodCrystalDropsOnKill:
                case CreatureStatId.KillShieldDuration:
                    return value < 0f ? 0f : value;

                case CreatureStatId.KnockbackResistance:
                case CreatureStatId.HitReactionResistance:
                case CreatureStatId.DodgeChance:
                    // These stats are treated as fractions, so 1.3 becomes 1 and -0.2 becomes 0.
                    return Clamp01(value);

                // A stat id not listed here throws. A new id therefore needs a case here as well
                // as room within CreatureStatCatalog.Count.
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(statId),
                        statId,
                        "Идентификатор стата не поддерживается.");
            }
        }

        private static float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
