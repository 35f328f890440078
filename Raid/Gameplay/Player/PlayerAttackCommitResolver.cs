/*
 * Turns one player attack into an outgoing damage value. It checks the inputs and spends the
 * attack's health cost from the player's creature runtime. It then scales the weapon damage by a
 * multiplier computed from the runtime's state after that spend, and clamps the result to the
 * float range.
 */
using System;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Weapons;

namespace Raid.Gameplay.Player
{
    // Игровой адаптер разрешает только стоимость и текущий урон выбранного оружия.
    // Он обращается к существующей HP-логике игрока, но не содержит
    // canonical combat rules и не интерпретирует InputCommand.
    internal sealed class PlayerAttackCommitResolver : IPlayerAttackCommitResolver
    {
        private readonly CreatureRuntime _creatureRuntime;

        public PlayerAttackCommitResolver(CreatureRuntime creatureRuntime)
        {
            _creatureRuntime =
                creatureRuntime
                ?? throw new ArgumentNullException(nameof(creatureRuntime));
        }

        public float ResolveOutgoingDamage(
            float healthCost,
            float weaponDamage,
            float maximumHealthDamageMultiplier)
        {
            // All three checks run before SpendHealth, so an invalid argument throws without
            // taking any health.
            EnsureNonNegativeFinite(healthCost, nameof(healthCost));
            EnsureNonNegativeFinite(weaponDamage, nameof(weaponDamage));
            EnsureDamageMultiplier(
                maximumHealthDamageMultiplier,
                nameof(maximumHealthDamageMultiplier));

            // Spending first means the multiplier below is computed from combat state that already
            // includes this cost.
            _creatureRuntime.SpendHealth(healthCost);

            float healthDamageMultiplier =
                PlayerHealthDamageMultiplierCalculator.Calculate(
                    _creatureRuntime.CombatState,
                    _creatureRuntime.EffectiveStats,
                    maximumHealthDamageMultiplier);
            // The product is taken in double so a large weapon damage times the multiplier does
            // not overflow to float infinity; for example, 10 damage with a multiplier of 1.5
            // gives 15.
            double damage = (double)weaponDamage * healthDamageMultiplier;

            if (double.IsNaN(damage) || damage < 0d)
            {
                throw new InvalidOperationException(
                    "Расчёт итогового урона игрока вернул неподдерживаемое значение.");
            }

            // Values beyond the float range, including an infinite product, saturate at
            // float.MaxValue instead of throwing.
            if (double.IsInfinity(damage) || damage > float.MaxValue)
            {
                return float.MaxValue;
            }

            return (float)damage;
        }

        private static void EnsureNonNegativeFinite(
            float value,
            string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
            }
        }

        private static void EnsureDamageMultiplier(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 1f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Множитель урона должен быть конечным и не меньше единицы.");
            }
        }
    }
}
