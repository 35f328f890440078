/*
 * Describes the circular reach of an explosion as a single radius that must be finite and greater
 * than zero. A flag set only by the constructor lets IsInitialized tell a built value from a
 * default one, whose radius is 0. The flag also takes part in equality and hashing, so a default
 * value never equals a constructed one.
 */
using System;

namespace Raid.Gameplay.Explosions
{
    public readonly struct ExplosiveAreaHitDefinition : IEquatable<ExplosiveAreaHitDefinition>
    {
        private readonly bool _isInitialized;

        public ExplosiveAreaHitDefinition(float radius)
        {
            EnsurePositiveFinite(radius, nameof(radius));

            Radius = radius;
            _isInitialized = true;
        }

        public float Radius { get; }

        /// <summary>
        /// Rechecks the radius as well as the flag, so only a value that went through the
        /// constructor reports true.
        /// </summary>
        public bool IsInitialized => _isInitialized && IsPositiveFinite(Radius);

        public bool Equals(ExplosiveAreaHitDefinition other) =>
            Radius == other.Radius &&
            _isInitialized == other._isInitialized;

        public override bool Equals(object obj) =>
            obj is ExplosiveAreaHitDefinition other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                return Radius.GetHashCode() * 397 ^ _isInitialized.GetHashCode();
            }
        }

        public static bool operator ==(
            ExplosiveAreaHitDefinition left,
            ExplosiveAreaHitDefinition right) =>
            left.Equals(right);

        public static bool operator !=(
            ExplosiveAreaHitDefinition left,
            ExplosiveAreaHitDefinition right) =>
            !left.Equals(right);

        /// <summary>
        /// Zero, negative, NaN and infinite radii all throw here, under the parameter name the
        /// caller passes in.
        /// </summary>
        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsPositiveFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Радиус area-hit должен быть конечным и положительным.");
            }
        }

        private static bool IsPositiveFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value) && value > 0.0f;
    }
}
