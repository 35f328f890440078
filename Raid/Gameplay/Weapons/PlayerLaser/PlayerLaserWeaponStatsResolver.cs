using System;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Weapons.PlayerLaser
{
    /// <summary>
    /// Объединяет урон тика лазера с наступательными статами владельца.
    /// </summary>
    public static class PlayerLaserWeaponStatsResolver
    {
        /// <summary>
        /// The laser holds the player's close-weapon slot, so it scales with the melee multiplier
        /// as the melee weapon did. For example, 50 × 1.2 × 1.5 = 90.
        /// </summary>
        public static float ResolveDamagePerTick(
            PlayerLaserWeaponDefinition definition,
            CreatureEffectiveStats ownerStats)
        {
            if (!definition.IsInitialized)
                throw new ArgumentException("Laser definition должен быть инициализирован.", nameof(definition));

            if (!ownerStats.IsInitialized)
                throw new ArgumentException("Итоговые статы владельца должны быть инициализированы.", nameof(ownerStats));

            double damage = (double)definition.DamagePerTick
                            * ownerStats.GeneralDamageMultiplier
                            * ownerStats.MeleeDamageMultiplier;
            if (double.IsNaN(damage) || double.IsInfinity(damage) || damage > float.MaxValue)
            {
                throw new InvalidOperationException(
                    "Laser damage вышел за поддерживаемый диапазон.");
            }

            return (float)damage;
        }
    }
}
