/*
 * Holds the three attack-button flags a weapon reads: pressed, held and released. None is the
 * default with all flags false. Equality and hashing cover all three flags.
 */
using System;

namespace Raid.Gameplay.Weapons
{
    public readonly struct WeaponInputState : IEquatable<WeaponInputState>
    {
        public WeaponInputState(bool attackPressed, bool attackHeld, bool attackReleased)
        {
            AttackPressed = attackPressed;
            AttackHeld = attackHeld;
            AttackReleased = attackReleased;
        }

        public static WeaponInputState None => default;
        public bool AttackPressed { get; }
        public bool AttackHeld { get; }
        public bool AttackReleased { get; }

        /// <summary>
        /// True when the button is pressed or held. A release by itself never requests an attack,
        /// and neither does None.
        /// </summary>
        public bool RequestsAttack => AttackPressed || AttackHeld;

        public bool Equals(WeaponInputState other)
        {
            return AttackPressed == other.AttackPressed
                   && AttackHeld == other.AttackHeld
                   && AttackReleased == other.AttackReleased;
        }

        public override bool Equals(object obj)
        {
            return obj is WeaponInputState other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Combines the flags in the same order Equals compares them, with multiply-by-397 then
            // XOR.
            unchecked
            {
                int hashCode = AttackPressed.GetHashCode();
                hashCode = (hashCode * 397) ^ AttackHeld.GetHashCode();
                hashCode = (hashCode * 397) ^ AttackReleased.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(WeaponInputState left, WeaponInputState right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(WeaponInputState left, WeaponInputState right)
        {
            return !left.Equals(right);
        }
    }
}
