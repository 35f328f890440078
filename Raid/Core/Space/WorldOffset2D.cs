/*
 * Holds an immutable displacement in world units, compared by exact float equality;
 * WorldPosition2D applies it through its + operator.
 */
using System;

namespace Raid.Core.Space
{
    /// <summary>
    /// A displacement in gameplay world space, in world units.
    /// </summary>
    public readonly struct WorldOffset2D : IEquatable<WorldOffset2D>
    {
        public WorldOffset2D(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; }

        public float Y { get; }

        /// <summary>
        /// float.Equals counts NaN as equal to NaN, and 0 as equal to -0.
        /// </summary>
        public bool Equals(WorldOffset2D other) => X.Equals(other.X) && Y.Equals(other.Y);

        public override bool Equals(object obj) => obj is WorldOffset2D other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(X, Y);
    }
}
