/*
 * Holds a 2D aim direction as a unit vector by normalizing whatever finite, non-zero components
 * the constructor receives. The private flag separates constructed values from
 * default(AimDirection2D), whose zero components fail IsInitialized. FromFacing maps a horizontal
 * facing onto the Right or Left unit vectors. Equality, hashing and the operators compare the
 * normalized components exactly, together with the flag.
 */
using System;

namespace Raid.Gameplay.Aiming
{
    public readonly struct AimDirection2D : IEquatable<AimDirection2D>
    {
        /// <summary>
        /// Vector lengths at or below this count as zero, because normalizing them would give huge
        /// or meaningless components.
        /// </summary>
        private const double MinimumMagnitude = 0.000001d;
        private const float UnitLengthTolerance = 0.0001f;

        private readonly bool _isInitialized;

        public AimDirection2D(float x, float y)
        {
            EnsureFinite(x, nameof(x));
            EnsureFinite(y, nameof(y));

            // The squares are summed in double so that large finite floats such as 1e20f do not
            // overflow to infinity. For example, (3, 4) gives a magnitude of 5.
            double magnitude = Math.Sqrt(x * (double)x + y * (double)y);
            if (double.IsNaN(magnitude)
                || double.IsInfinity(magnitude)
                || magnitude <= MinimumMagnitude)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(x),
                    "Направление прицеливания не может быть нулевым.");
            }

            // Components are multiplied by the reciprocal of the magnitude. For (3, 4) the
            // reciprocal is 0.2, so the stored vector is (0.6, 0.8).
            float inverseMagnitude = (float)(1d / magnitude);

            X = x * inverseMagnitude;
            Y = y * inverseMagnitude;
            _isInitialized = true;
        }

        /// <summary>
        /// Each access builds a fresh value through the constructor, so Right and Left are
        /// normalized and flagged like any other direction.
        /// </summary>
        public static AimDirection2D Right => new AimDirection2D(1f, 0f);

        public static AimDirection2D Left => new AimDirection2D(-1f, 0f);

        public float X { get; }

        public float Y { get; }

        public float SqrMagnitude => X * X + Y * Y;

        /// <summary>
        /// The flag rejects default(AimDirection2D). The tolerance accepts float rounding left over
        /// from normalization, so 0.6² + 0.8² counts as unit length even if it is not exactly 1.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized
            && IsFinite(X)
            && IsFinite(Y)
            && Math.Abs(SqrMagnitude - 1f) <= UnitLengthTolerance;

        public static AimDirection2D FromFacing(
            Raid.Gameplay.Space.HorizontalFacing facing)
        {
            switch (facing)
            {
                case Raid.Gameplay.Space.HorizontalFacing.Right:
                    return Right;

                case Raid.Gameplay.Space.HorizontalFacing.Left:
                    return Left;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(facing),
                        facing,
                        "Направление взгляда должно быть Left или Right.");
            }
        }

        public bool Equals(AimDirection2D other)
        {
            // Exact float comparison is used, so two directions that differ only by rounding
            // compare unequal.
            return X.Equals(other.X)
                && Y.Equals(other.Y)
                && _isInitialized == other._isInitialized;
        }

        public override bool Equals(object obj)
        {
            return obj is AimDirection2D
                && Equals((AimDirection2D)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = X.GetHashCode();
                hashCode = (hashCode * 397) ^ Y.GetHashCode();
                hashCode = (hashCode * 397) ^ _isInitialized.GetHashCode();
                return hashCode;
            }
        }

        public override string ToString()
        {
            return $"({X}, {Y})";
        }

        public static bool operator ==(
            AimDirection2D left,
            AimDirection2D right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            AimDirection2D left,
            AimDirection2D right)
        {
            return !left.Equals(right);
        }

        private static void EnsureFinite(float value, string parameterName)
        {
            if (!IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Компонента направления должна быть конечным числом.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
