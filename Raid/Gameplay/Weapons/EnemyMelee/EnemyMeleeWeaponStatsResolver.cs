/*
 * Builds the effective stats of an enemy melee weapon. Damage is the base damage times the owner's
 * general and melee damage multipliers, and every timing, sweep, knockback and movement value is
 * copied unchanged from the definition.
 */
using System;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Weapons.EnemyMelee
{
    /// <summary>
    /// Объединяет базовый урон ближнего оружия врага с наступательными статами владельца.
    /// </summary>
    public static class EnemyMeleeWeaponStatsResolver
    {
        public static EnemyMeleeWeaponEffectiveStats Resolve(
            EnemyMeleeWeaponDefinition definition,
            CreatureEffectiveStats ownerStats)
        {
            if (!definition.IsInitialized)
                throw new ArgumentException("Melee definition должен быть инициализирован.", nameof(definition));

            if (!ownerStats.IsInitialized)
                throw new ArgumentException("Итоговые статы владельца должны быть инициализированы.", nameof(ownerStats));

            // The product is computed in double so it cannot overflow partway through. Example: a
            // base damage of 10 with multipliers of 1.5 and 2 gives 30.
            double damage = (double)definition.BaseDamage
                            * ownerStats.GeneralDamageMultiplier
                            * ownerStats.MeleeDamageMultiplier;
            // The result is checked before it is narrowed to float, so NaN, infinities and values
            // above float.MaxValue throw instead of reaching the stats.
            if (double.IsNaN(damage) || double.IsInfinity(damage) || damage > float.MaxValue)
            {
                throw new InvalidOperationException(
                    "Melee damage врага вышел за поддерживаемый диапазон.");
            }

            return new EnemyMeleeWeaponEffectiveStats(
                (float)damage,
                definition.PreparationDuration,
                definition.ActiveDuration,
                definition.RecoveryDuration,
                definition.Sweep,
                definition.BaseKnockbackVelocity,
                definition.KnockbackAngleDegrees,
                definition.HitReactionDuration,
                definition.ActiveMovementMultiplier,
                definition.PreparationMovementMultiplier);
        }
    }
}
