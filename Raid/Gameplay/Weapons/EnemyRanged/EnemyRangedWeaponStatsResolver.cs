using System;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Weapons.EnemyRanged
{
    /// <summary>
    /// Объединяет базовый урон дальнего оружия врага с наступательными статами владельца.
    /// </summary>
    public static class EnemyRangedWeaponStatsResolver
    {
        public static EnemyRangedWeaponEffectiveStats Resolve(
            EnemyRangedWeaponDefinition definition,
            CreatureEffectiveStats ownerStats)
        {
            if (!definition.IsInitialized)
                throw new ArgumentException("Ranged definition должен быть инициализирован.", nameof(definition));

            if (!ownerStats.IsInitialized)
                throw new ArgumentException("Итоговые статы владельца должны быть инициализированы.", nameof(ownerStats));

            // The product is taken in double so that large factors are caught before they reach
            // float infinity.
            double damage = (double)definition.BaseDamage
                            * ownerStats.GeneralDamageMultiplier
                            * ownerStats.RangedDamageMultiplier;
            if (double.IsNaN(damage) || double.IsInfinity(damage) || damage > float.MaxValue)
            {
                throw new InvalidOperationException(
                    "Ranged damage врага вышел за поддерживаемый диапазон.");
            }

            return new EnemyRangedWeaponEffectiveStats(definition, (float)damage);
        }
    }
}
