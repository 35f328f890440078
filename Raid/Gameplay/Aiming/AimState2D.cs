/*
 * Pairs a validated aim direction with a horizontal facing. The constructor rejects uninitialized
 * directions and any facing other than Left or Right. The direction and the facing are stored
 * independently and are never required to agree, so a left-pointing direction with facing Right is
 * accepted. FromFacing builds a state whose direction points along the given facing.
 */
using System;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Aiming
{
    public readonly struct AimState2D : IEquatable<AimState2D>
    {
        private readonly bool _isInitialized;

        public AimState2D(
            AimDirection2D direction,
            HorizontalFacing horizontalFacing)
        {
            // This rejects default(AimDirection2D) and any direction that fails the unit-length
            // check.
            if (!direction.IsInitialized)
            {
                throw new ArgumentException(
                    "Направление прицеливания должно быть инициализировано.",
                    nameof(direction));
            }

            EnsureFacing(horizontalFacing);

            Direction = direction;
            HorizontalFacing = horizontalFacing;
            _isInitialized = true;
        }

        public AimDirection2D Direction { get; }

        public HorizontalFacing HorizontalFacing { get; }

        /// <summary>
        /// default(AimState2D) reports false here because its flag is unset, even though the
        /// default enum value might be a defined facing.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized
            && Direction.IsInitialized
            && IsDefinedFacing(HorizontalFacing);

        public static AimState2D FromFacing(HorizontalFacing facing)
        {
            return new AimState2D(AimDirection2D.FromFacing(facing), facing);
        }

        public bool Equals(AimState2D other)
        {
            return Direction.Equals(other.Direction)
                && HorizontalFacing == other.HorizontalFacing
                && _isInitialized == other._isInitialized;
        }

        public override bool Equals(object obj)
        {
            return obj is AimState2D
                && Equals((AimState2D)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = Direction.GetHashCode();
                // The enum is cast to its integer value so it can be mixed into the hash.
                hashCode = (hashCode * 397) ^ (int)HorizontalFacing;
                hashCode = (hashCode * 397) ^ _isInitialized.GetHashCode();
                return hashCode;
            }
        }

        public override string ToString()
        {
            return $"Direction: {Direction}, "
                + $"Facing: {HorizontalFacing}";
        }

        public static bool operator ==(
            AimState2D left,
            AimState2D right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            AimState2D left,
            AimState2D right)
        {
            return !left.Equals(right);
        }

        private static void EnsureFacing(HorizontalFacing facing)
        {
            if (!IsDefinedFacing(facing))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(facing),
                    facing,
                    "Горизонтальная сторона должна быть Left или Right.");
            }
        }

        /// <summary>
        /// Only the two named members pass. Any other enum member, or an integer cast to
        /// HorizontalFacing, is treated as undefined.
        /// </summary>
        private static bool IsDefinedFacing(HorizontalFacing facing)
        {
            return facing == HorizontalFacing.Left
                || facing == HorizontalFacing.Right;
        }
    }
}
