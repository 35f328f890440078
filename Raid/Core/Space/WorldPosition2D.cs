/*
 * Holds an immutable world point compared by exact float equality; adding a WorldOffset2D returns
 * a new position and leaves the old one unchanged.
 */
using System;

namespace Raid.Core.Space
{
    /// <summary>
    /// A point in gameplay world space, in world units.
    /// </summary>
    public readonly struct WorldPosition2D : IEquatable<WorldPosition2D>
    {
        public WorldPosition2D(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; }

        public float Y { get; }

        public bool Equals(WorldPosition2D other) => X.Equals(other.X) && Y.Equals(other.Y);

        public override bool Equals(object obj) => obj is WorldPosition2D other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(X, Y);

        /// <summary>
        /// Formats with the current culture's number format, e.g. "(1.5, -2)".
        /// </summary>
        public override string ToString() => $"({X}, {Y})";

        public static bool operator ==(WorldPosition2D left, WorldPosition2D right) => left.Equals(right);

        public static bool operator !=(WorldPosition2D left, WorldPosition2D right) => !left.Equals(right);

        /// <summary>
        /// Adds componentwise: (1, 2) plus offset (0.5, -3) gives (1.5, -1).
        /// </summary>
        public static WorldPosition2D operator +(WorldPosition2D position, WorldOffset2D offset) =>
            new WorldPosition2D(position.X + offset.X, position.Y + offset.Y);
    }
}
