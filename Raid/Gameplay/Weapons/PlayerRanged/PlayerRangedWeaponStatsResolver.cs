/*
 * Turns a ranged weapon definition and the owner's combat stats into the stats a shot uses. Only
 * damage is scaled, by the general and ranged multipliers; every other value is copied from the
 * definition unchanged.
 */
using System;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Weapons.PlayerRanged
{
    /// <summary>
    /// Объединяет базовый урон дальнего оружия игрока с наступательными статами владельца.
    /// </summary>
    public static class PlayerRangedWeaponStatsResolver
    {
        public static PlayerRangedWeaponEffectiveStats Resolve(
            PlayerRangedWeaponDefinition definition,
            CreatureEffectiveStats ownerStats)
        {
            // Both inputs must report IsInitialized. A default struct for either one throws
            // ArgumentException before any arithmetic runs.
            if (!definition.IsInitialized)
                throw new ArgumentException("Ranged definition должен быть инициализирован.", nameof(definition));

            if (!ownerStats.IsInitialized)
                throw new ArgumentException("Итоговые статы владельца должны быть инициализированы.", nameof(ownerStats));

            // The product is taken in double so that large factors are caught before they reach
            // float infinity. For example, 10 × 1.5 × 1.2 = 18.
            double damage = (double)definition.BaseDamage
                            * ownerStats.GeneralDamageMultiplier
                            * ownerStats.RangedDamageMultiplier;
            // The float.MaxValue test catches a finite double product that is too large for float,
            // which the cast below would turn into infinity. Such input throws
            // InvalidOperationException instead.
            if (double.IsNaN(damage) || double.IsInfinity(damage) || damage > float.MaxValue)
            {
                throw new InvalidOperationException(
                    "Ranged damage вышел за поддерживаемый диапазон.");
            }

            // The argument order must match the effective-stats constructor, because many adjacent
            // parameters share the float type and a swapped pair would still compile.
            return new PlayerRangedWeaponEffectiveStats(
                (float)damage,
                definition.HealthCost,
                definition.MaximumHealthDamageMultiplier,
                definition.PreparationDuration,
                definition.RecoveryDuration,
                definition.MaxDistance,
                definition.ProjectileSpawnOffset,
                definition.ProjectileRadius,
                definition.ProjectileLength,
                definition.ProjectileSpeed,
                definition.ProjectileLifetime,
                definition.BaseKnockbackVelocity,
                definition.HitReactionDuration,
                definition.BloodCrystalProfile,
                definition.ActiveMovementMultiplier);
        }
    }
}
