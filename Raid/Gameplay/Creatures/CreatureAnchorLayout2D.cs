/*
 * Stores two offsets relative to a creature's body position and turns them into world points. The
 * target point ignores facing. The weapon mount offset is authored for facing right and mirrored
 * horizontally when facing left. Both resolvers throw on a default, unconstructed layout, so a
 * layout must come from the constructor before any Resolve call.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Creatures
{
    public readonly struct CreatureAnchorLayout2D
        : IEquatable<CreatureAnchorLayout2D>
    {
        /// <summary>
        /// False only for default(CreatureAnchorLayout2D). It also takes part in equality, so a
        /// default layout never equals a layout built with default offsets.
        /// </summary>
        private readonly bool _isInitialized;

        public CreatureAnchorLayout2D(
            WorldOffset2D targetPointOffset,
            WorldOffset2D weaponMountRightOffset)
        {
            TargetPointOffset = targetPointOffset;
            WeaponMountRightOffset = weaponMountRightOffset;
            _isInitialized = true;
        }

        public WorldOffset2D TargetPointOffset { get; }

        /// <summary>
        /// Offset for a right-facing creature; ResolveWeaponMountPoint negates only its X when
        /// facing Left.
        /// </summary>
        public WorldOffset2D WeaponMountRightOffset { get; }

        public bool IsInitialized => _isInitialized;

        public WorldPosition2D ResolveTargetPoint(
            WorldPosition2D bodyPosition)
        {
            EnsureInitialized();
            return bodyPosition + TargetPointOffset;
        }

        public WorldPosition2D ResolveWeaponMountPoint(
            WorldPosition2D bodyPosition,
            HorizontalFacing facing)
        {
            EnsureInitialized();
            EnsureFacing(facing);

            // Only X is flipped and Y stays as authored. Example: offset (0.5, 1.2), body at (10,
            // 3), facing Left gives (10 - 0.5, 3 + 1.2) = (9.5, 4.2).
            var directionSign = facing == HorizontalFacing.Left ? -1f : 1f;
            var offset = new WorldOffset2D(
                WeaponMountRightOffset.X * directionSign,
                WeaponMountRightOffset.Y);
            return bodyPosition + offset;
        }

        public bool Equals(CreatureAnchorLayout2D other)
        {
            return TargetPointOffset.Equals(other.TargetPointOffset)
                && WeaponMountRightOffset.Equals(
                    other.WeaponMountRightOffset)
                && _isInitialized == other._isInitialized;
        }

        public override bool Equals(object obj)
        {
            return obj is CreatureAnchorLayout2D layout && Equals(layout);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = TargetPointOffset.GetHashCode();
                hashCode = (hashCode * 397)
                    ^ WeaponMountRightOffset.GetHashCode();
                return (hashCode * 397) ^ _isInitialized.GetHashCode();
            }
        }

        public static bool operator ==(
            CreatureAnchorLayout2D left,
            CreatureAnchorLayout2D right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            CreatureAnchorLayout2D left,
            CreatureAnchorLayout2D right)
        {
            return !left.Equals(right);
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    "Layout пространственных точек существа не инициализирован.");
            }
        }

        /// <summary>
        /// Any facing other than Left or Right, such as an out-of-range cast, throws here before
        /// the sign is chosen. Without this check the ternary above would treat such a value as
        /// Right.
        /// </summary>
        private static void EnsureFacing(HorizontalFacing facing)
        {
            if (facing != HorizontalFacing.Left
                && facing != HorizontalFacing.Right)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(facing),
                    facing,
                    "Facing должен быть Left или Right.");
            }
        }
    }
}
