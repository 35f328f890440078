/*
 * Holds the capsule-shaped damage area for one moment of an enemy melee attack: the attack origin,
 * the capsule center, its full length, its thickness and its world rotation in degrees. The
 * constructor rejects non-finite or non-positive sizes, a thickness larger than the length, and a
 * non-finite angle. None gives an uninitialized value for when no area is active. Values are
 * compared and hashed by all fields, including the initialized flag.
 */
using System;
using Raid.Core.Space;

namespace Raid.Gameplay.Weapons.EnemyMelee
{
    public readonly struct EnemyMeleeDamageGeometry : IEquatable<EnemyMeleeDamageGeometry>
    {
        /// <summary>
        /// False only for default instances such as None, which IsInitialized then reports as not
        /// initialized.
        /// </summary>
        private readonly bool _isInitialized;

        public EnemyMeleeDamageGeometry(
            WorldPosition2D attackOrigin,
            WorldPosition2D center,
            float length,
            float thickness,
            float angleDegrees)
        {
            EnsurePositiveFinite(length, nameof(length));
            EnsurePositiveFinite(thickness, nameof(thickness));

            // Thickness equal to length is allowed. This check runs only after both sizes are
            // known to be positive and finite, so it never compares NaN.
            if (thickness > length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(thickness),
                    thickness,
                    "Толщина capsule не может превышать её полную длину.");
            }

            EnsureFinite(angleDegrees, nameof(angleDegrees));

            AttackOrigin = attackOrigin;
            Center = center;
            Length = length;
            Thickness = thickness;
            AngleDegrees = angleDegrees;
            _isInitialized = true;
        }

        /// <summary>
        /// Equal to default: every size is zero and the flag is false, so IsInitialized is false
        /// and this value equals no constructed geometry.
        /// </summary>
        public static EnemyMeleeDamageGeometry None => default;

        public WorldPosition2D AttackOrigin { get; }
        public WorldPosition2D Center { get; }
        public float Length { get; }
        public float Thickness { get; }
        public float AngleDegrees { get; }
        /// <summary>
        /// Re-applies the constructor rules to the stored values, so it gives the same answer for
        /// any instance, including default ones.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized &&
            IsPositiveFinite(Length) &&
            IsPositiveFinite(Thickness) &&
            Thickness <= Length &&
            IsFinite(AngleDegrees);

        public bool Equals(EnemyMeleeDamageGeometry other)
        {
            return
                AttackOrigin.Equals(other.AttackOrigin) &&
                Center.Equals(other.Center) &&
                Length.Equals(other.Length) &&
                Thickness.Equals(other.Thickness) &&
                AngleDegrees.Equals(other.AngleDegrees) &&
                _isInitialized == other._isInitialized;
        }

        public override bool Equals(object obj)
        {
            return obj is EnemyMeleeDamageGeometry other && Equals(other);
        }

        /// <summary>
        /// Mixes the fields Equals uses with a multiply-by-397 XOR chain; unchecked lets the
        /// products wrap on overflow.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hash = AttackOrigin.GetHashCode();

                hash = (hash * 397) ^ Center.GetHashCode();
                hash = (hash * 397) ^ Length.GetHashCode();
                hash = (hash * 397) ^ Thickness.GetHashCode();
                hash = (hash * 397) ^ AngleDegrees.GetHashCode();
                hash = (hash * 397) ^ _isInitialized.GetHashCode();

                return hash;
            }
        }

        public static bool operator ==(
            EnemyMeleeDamageGeometry left,
            EnemyMeleeDamageGeometry right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            EnemyMeleeDamageGeometry left,
            EnemyMeleeDamageGeometry right)
        {
            return !left.Equals(right);
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsPositiveFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Размер области урона должен быть конечным и положительным.");
            }
        }

        private static void EnsureFinite(float value, string parameterName)
        {
            if (!IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Угол области урона должен быть конечным.");
            }
        }

        /// <summary>
        /// Zero counts as invalid here, as do NaN and both infinities.
        /// </summary>
        private static bool IsPositiveFinite(float value)
        {
            return IsFinite(value) && value > 0f;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
