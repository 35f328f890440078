using System;

namespace Raid.Core.Space
{
    /// <summary>
    /// A point on the screen, in pixels.
    /// </summary>
    public readonly struct ScreenPoint : IEquatable<ScreenPoint>
    {
        public ScreenPoint(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; }

        public float Y { get; }

        public bool Equals(ScreenPoint other) => X.Equals(other.X) && Y.Equals(other.Y);

        public override bool Equals(object obj) => obj is ScreenPoint other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(X, Y);

        public override string ToString() => $"({X}, {Y})";

        public static bool operator ==(ScreenPoint left, ScreenPoint right) => left.Equals(right);

        public static bool operator !=(ScreenPoint left, ScreenPoint right) => !left.Equals(right);
    }
}
