/*
 * Pairs a weapon definition with a damage multiplier and builds each attack's effective stats on
 * demand. Nothing is computed in advance: each GetAttackAt call reads the attack definition,
 * multiplies its BaseDamage and creates a PlayerMeleeAttackEffectiveStats that carries the result.
 * A default instance reports IsInitialized false, because its wrapped definition is not
 * initialized.
 */
using System;
using Raid.Gameplay.BloodCrystals;

namespace Raid.Gameplay.Weapons.PlayerMelee
{
    public readonly struct PlayerMeleeWeaponEffectiveStats
    {
        public PlayerMeleeWeaponEffectiveStats(
            PlayerMeleeWeaponDefinition definition,
            float damageMultiplier)
        {
            if (!definition.IsInitialized)
            {
                throw new ArgumentException(
                    "Melee definition должен быть инициализирован.",
                    "definition");
            }

            // Zero is accepted and gives attacks with zero damage; negative values, NaN and
            // infinities throw.
            if (float.IsNaN(damageMultiplier) ||
                float.IsInfinity(damageMultiplier) ||
                damageMultiplier < 0f)
            {
                throw new ArgumentOutOfRangeException("damageMultiplier");
            }

            _definition = definition;
            _damageMultiplier = damageMultiplier;
        }

        public int AttackCount => _definition.AttackCount;

        public BloodCrystalProfileDefinition BloodCrystalProfile =>
            _definition.BloodCrystalProfile;

        public bool IsInitialized =>
            _definition.IsInitialized &&
            !float.IsNaN(_damageMultiplier) &&
            !float.IsInfinity(_damageMultiplier) &&
            _damageMultiplier >= 0f;

        public PlayerMeleeAttackEffectiveStats GetAttackAt(int index)
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException(
                    "Melee effective stats не инициализированы.");
            }

            // A bad index is passed on to the definition, which throws
            // ArgumentOutOfRangeException.
            PlayerMeleeAttackDefinition attack = _definition.GetAttackAt(index);
            // The product is computed in double, so a result too large for a float can still be
            // seen: BaseDamage 3e38 times 2 gives 6e38, above float.MaxValue (about 3.4e38), and
            // the check below throws instead of turning it into infinity.
            double damage = (double)attack.BaseDamage * _damageMultiplier;
            if (double.IsNaN(damage) ||
                double.IsInfinity(damage) ||
                damage > float.MaxValue)
            {
                throw new InvalidOperationException(
                    "Итоговый melee damage вышел за поддерживаемый диапазон.");
            }

            return new PlayerMeleeAttackEffectiveStats(attack, (float)damage);
        }

        private readonly PlayerMeleeWeaponDefinition _definition;

        private readonly float _damageMultiplier;
    }
}
