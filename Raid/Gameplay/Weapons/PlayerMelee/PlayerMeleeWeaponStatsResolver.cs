/*
 * Merges the owner's general and melee damage multipliers into one float multiplier and pairs it
 * with the melee definition. Both inputs must be initialized. The product is taken in double so
 * that overflow past the float range is caught before narrowing.
 */
using System;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Weapons.PlayerMelee
{
    /// <summary>
    /// Объединяет базовую melee-дистанцию с готовыми множителями наступательных статов владельца.
    /// </summary>
    public static class PlayerMeleeWeaponStatsResolver
    {
        public static PlayerMeleeWeaponEffectiveStats Resolve(
            PlayerMeleeWeaponDefinition definition,
            CreatureEffectiveStats ownerStats)
        {
            if (!definition.IsInitialized)
                throw new ArgumentException("Melee definition должен быть инициализирован.", nameof(definition));

            if (!ownerStats.IsInitialized)
                throw new ArgumentException("Итоговые статы владельца должны быть инициализированы.", nameof(ownerStats));

            // Multiplying in double keeps the product exact enough to check against the float
            // range, for example 2.5 × 1.2 = 3.0.
            double damageMultiplier = (double)ownerStats.GeneralDamageMultiplier
                                    * (double)ownerStats.MeleeDamageMultiplier;

            // Casting a value above float.MaxValue to float would give infinity, so such values
            // are rejected here along with NaN and infinity.
            if (double.IsNaN(damageMultiplier)
                || double.IsInfinity(damageMultiplier)
                || damageMultiplier > float.MaxValue)
            {
                throw new InvalidOperationException(
                    "Melee damage multiplier вышел за поддерживаемый диапазон.");
            }

            return new PlayerMeleeWeaponEffectiveStats(
                definition,
                (float)damageMultiplier);
        }
    }
}
