using System;

namespace Raid.Gameplay.Space
{
    /// <summary>
    /// Линейная скорость тела в мировых единицах за секунду.
    /// </summary>
    public readonly struct LinearVelocity2D : IEquatable<LinearVelocity2D>
    {
        public LinearVelocity2D(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; }

        public float Y { get; }

        /// <summary>
        /// Squared length, so speed thresholds can be compared without a square root.
        /// </summary>
        public float SqrMagnitude => X * X + Y * Y;

        public bool Equals(LinearVelocity2D other) => X.Equals(other.X) && Y.Equals(other.Y);

        public override bool Equals(object obj) => obj is LinearVelocity2D other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(X, Y);

        public override string ToString() => $"({X}, {Y})";

        public static bool operator ==(LinearVelocity2D left, LinearVelocity2D right) => left.Equals(right);

        public static bool operator !=(LinearVelocity2D left, LinearVelocity2D right) => !left.Equals(right);
    }
}
