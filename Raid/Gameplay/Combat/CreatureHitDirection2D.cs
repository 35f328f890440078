/*
 * Holds a unit-length 2D hit direction: the constructor rejects NaN or infinite components and
 * vectors shorter than about 0.001, then scales the input to length 1. A default value keeps the
 * flag false, so IsInitialized, equality and ToString can tell it apart from a constructed
 * direction.
 */
using System;

namespace Raid.Gameplay.Combat {
    /// <summary>
    /// Нормированное двумерное направление попадания по существу.
    /// </summary>
    public readonly struct CreatureHitDirection2D : IEquatable<CreatureHitDirection2D> {
        private const float MinimumSqrMagnitude = 1.0e-6f;

        /// <summary>
        /// False only in a default value, whose components are both zero, which no constructed
        /// direction can have.
        /// </summary>
        private readonly bool _isInitialized;

        public CreatureHitDirection2D(float x, float y) {
            EnsureFinite(x, nameof(x));
            EnsureFinite(y, nameof(y));

            // Comparing squared length with 1e-6 avoids a square root; it matches a length of
            // 0.001.
            var sqrMagnitude = x * x + y * y;
            if (sqrMagnitude < MinimumSqrMagnitude) {
                throw new ArgumentOutOfRangeException(nameof(x), "Направление попадания не может быть нулевым.");
            }

            // Example: (3, 4) gives squared length 25, inverse magnitude 0.2 and stored components
            // (0.6, 0.8).
            var inverseMagnitude = 1.0f / (float)Math.Sqrt(sqrMagnitude);
            X = x * inverseMagnitude;
            Y = y * inverseMagnitude;
            _isInitialized = true;
        }

        public float X { get; }
        public float Y { get; }
        public bool IsInitialized => _isInitialized && IsFinite(X) && IsFinite(Y);

        /// <summary>
        /// Components are compared exactly with float.Equals, and the flag is compared too.
        /// </summary>
        public bool Equals(CreatureHitDirection2D other) =>
            X.Equals(other.X) && Y.Equals(other.Y) && _isInitialized == other._isInitialized;

        public override bool Equals(object obj) =>
            obj is CreatureHitDirection2D direction && Equals(direction);

        public override int GetHashCode() =>
            (((X.GetHashCode() * 397) ^ Y.GetHashCode()) * 397) ^ _isInitialized.GetHashCode();

        public override string ToString() {
            return IsInitialized ? $"({X}, {Y})" : string.Empty;
        }

        public static bool operator ==(CreatureHitDirection2D left, CreatureHitDirection2D right) =>
            left.Equals(right);

        public static bool operator !=(CreatureHitDirection2D left, CreatureHitDirection2D right) =>
            !left.Equals(right);

        private static void EnsureFinite(float value, string parameterName) {
            if (!IsFinite(value)) {
                throw new ArgumentOutOfRangeException(parameterName, value, "Компонента направления должна быть конечной.");
            }
        }

        private static bool IsFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
