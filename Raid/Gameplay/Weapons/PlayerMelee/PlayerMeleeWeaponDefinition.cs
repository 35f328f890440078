/*
 * Describes a melee weapon as an ordered, non-empty list of attack definitions plus a
 * blood-crystal profile, with indices running from 0 to AttackCount - 1. The constructor copies
 * the caller's array into its own, so later changes to that array do not reach the weapon. Default
 * builds a weapon with a single basic attack. Equality compares the profile and each attack in
 * order, and the hash mixes them in the same order.
 */
using System;
using Raid.Gameplay.BloodCrystals;

namespace Raid.Gameplay.Weapons.PlayerMelee
{
    public readonly struct PlayerMeleeWeaponDefinition : IEquatable<PlayerMeleeWeaponDefinition>
    {
        public PlayerMeleeWeaponDefinition(
            PlayerMeleeAttackDefinition[] attacks,
            BloodCrystalProfileDefinition bloodCrystalProfile = default)
        {
            // A null array and an empty array fail with different exception types:
            // ArgumentNullException for null and ArgumentException for empty.
            if (attacks == null)
            {
                throw new ArgumentNullException("attacks");
            }

            if (attacks.Length == 0)
            {
                throw new ArgumentException(
                    "Melee weapon должен содержать хотя бы одну атаку.",
                    "attacks");
            }

            // Writing into a new array means the weapon keeps its own copy of the attacks, apart
            // from the caller's array.
            _attacks = new PlayerMeleeAttackDefinition[attacks.Length];

            for (int i = 0; i < attacks.Length; i++)
            {
                // A default entry is refused, and its index goes into the message; the checks run
                // in array order, so the first bad entry is the one reported.
                if (!attacks[i].IsInitialized)
                {
                    throw new ArgumentException(
                        "Melee attack " + i + " не инициализирован.",
                        "attacks");
                }

                _attacks[i] = attacks[i];
            }

            BloodCrystalProfile = bloodCrystalProfile;
        }

        /// <summary>
        /// Builds a new instance on each access: one horizontal attack with 10 damage, no health
        /// cost and 0.05 + 0.2 + 0.3 = 0.55 seconds from preparation to the end of recovery.
        /// </summary>
        public static PlayerMeleeWeaponDefinition Default
        {
            get
            {
                return new PlayerMeleeWeaponDefinition(
                    new[]
                    {
                        new PlayerMeleeAttackDefinition(
                            baseDamage: 10f,
                            healthCost: 0f,
                            maximumHealthDamageMultiplier: 1f,
                            preparationDuration: 0.05f,
                            activeDuration: 0.2f,
                            recoveryDuration: 0.3f,
                            followUpWindowDuration: 0f,
                            geometryMode: PlayerMeleeAttackGeometryMode.HorizontalFromWeaponMount,
                            forwardOffset: 0f,
                            verticalOffset: 0f,
                            width: 1f,
                            height: 1f,
                            baseKnockbackVelocity: 3f,
                            knockbackAngleDegrees: 45f,
                            hitReactionDuration: 0.2f,
                            followWeaponMount: true,
                            canAttackInAir: false,
                            activeMovementMultiplier: 1f)
                    });
            }
        }

        /// <summary>
        /// A default weapon has no array, so it reports 0 in place of throwing.
        /// </summary>
        public int AttackCount => _attacks == null ? 0 : _attacks.Length;

        public BloodCrystalProfileDefinition BloodCrystalProfile { get; }

        /// <summary>
        /// Checks every element again, although the constructor has already refused uninitialized
        /// ones.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                if (_attacks == null || _attacks.Length == 0)
                {
                    return false;
                }

                for (int i = 0; i < _attacks.Length; i++)
                {
                    if (!_attacks[i].IsInitialized)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// A default weapon throws InvalidOperationException before the index is checked, and an
        /// index outside 0 to AttackCount - 1 throws ArgumentOutOfRangeException.
        /// </summary>
        public PlayerMeleeAttackDefinition GetAttackAt(int index)
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("Melee weapon definition не инициализирован.");
            }

            if (index < 0 || index >= _attacks.Length)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            return _attacks[index];
        }

        public bool Equals(PlayerMeleeWeaponDefinition other)
        {
            // Two default weapons have a count of 0 and equal default profiles, so they compare
            // equal. The loop runs only for counts above 0, which only the validating constructor
            // produces, so GetAttackAt does not throw inside it.
            if (AttackCount != other.AttackCount ||
                !BloodCrystalProfile.Equals(other.BloodCrystalProfile))
            {
                return false;
            }

            for (int i = 0; i < AttackCount; i++)
            {
                if (!GetAttackAt(i).Equals(other.GetAttackAt(i)))
                {
                    return false;
                }
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            return obj is PlayerMeleeWeaponDefinition other && Equals(other);
        }

        public override int GetHashCode()
        {
            // For a default weapon the loop is skipped and the result is the profile's hash alone.
            int hash = BloodCrystalProfile.GetHashCode();
            for (int i = 0; i < AttackCount; i++)
            {
                hash = unchecked(hash * 397 ^ GetAttackAt(i).GetHashCode());
            }
            return hash;
        }

        /// <summary>
        /// Both operators delegate to Equals, so they follow the same comparison of count, profile
        /// and attacks.
        /// </summary>
        public static bool operator ==(
            PlayerMeleeWeaponDefinition left,
            PlayerMeleeWeaponDefinition right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            PlayerMeleeWeaponDefinition left,
            PlayerMeleeWeaponDefinition right)
        {
            return !left.Equals(right);
        }

        private readonly PlayerMeleeAttackDefinition[] _attacks;
    }
}
