/*
 * Holds a requested world position for placing a body, plus a flag that tells a constructed
 * request apart from a default one. Equality and hashing cover both the flag and the position. A
 * default request therefore never equals a request built with the same default position.
 */
using System;
using Raid.Core.Space;

namespace Raid.Gameplay.Creatures
{
    public readonly struct BodyPlacementRequest : IEquatable<BodyPlacementRequest>
    {
        /// <summary>
        /// Set only by the constructor. default(BodyPlacementRequest) leaves it false, and that is
        /// how callers can tell an unset request from a real one.
        /// </summary>
        private readonly bool _isInitialized;

        public BodyPlacementRequest(WorldPosition2D position)
        {
            Position = position;
            _isInitialized = true;
        }

        public WorldPosition2D Position { get; }

        public bool IsInitialized => _isInitialized;

        public bool Equals(BodyPlacementRequest other)
        {
            return IsInitialized == other.IsInitialized
                && Position == other.Position;
        }

        public override bool Equals(object obj)
        {
            return obj is BodyPlacementRequest request && Equals(request);
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR, so this is (position hash * 397) ^ flag hash.
            return Position.GetHashCode() * 397 ^ IsInitialized.GetHashCode();
        }

        public static bool operator ==(
            BodyPlacementRequest left,
            BodyPlacementRequest right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            BodyPlacementRequest left,
            BodyPlacementRequest right)
        {
            return !left.Equals(right);
        }
    }
}
