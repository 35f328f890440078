/*
 * Carries one enemy's control request for a step: a horizontal input, an attack flag and a facing.
 * The constructor rejects inputs outside their ranges, so any instance built through it, including
 * the one from Stopped, holds MoveX in [-1, 1] and a facing of Left or Right. Equality and hashing
 * compare all three values exactly.
 */
using System;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Enemies
{
    public readonly struct EnemyControlIntent : IEquatable<EnemyControlIntent>
    {
        public EnemyControlIntent(
            float moveX,
            bool attackRequested,
            HorizontalFacing facing)
        {
            // NaN and infinities fail here, as do magnitudes above 1, so 1.0 and -1.0 pass but
            // 1.01 throws.
            if (!IsNormalizedFinite(moveX))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(moveX),
                    moveX,
                    "Горизонтальное управление должно быть конечным и находиться в диапазоне от -1 до 1.");
            }

            // Only Left and Right pass; any other value of the enum, such as one made by casting
            // an integer, throws.
            if (!IsDefinedFacing(facing))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(facing),
                    facing,
                    "Направление взгляда должно быть Left или Right.");
            }

            MoveX = moveX;
            AttackRequested = attackRequested;
            Facing = facing;
        }

        public float MoveX { get; }

        public bool AttackRequested { get; }

        public HorizontalFacing Facing { get; }

        /// <summary>
        /// Zero input and no attack, keeping the given facing; the facing is still validated by the
        /// constructor.
        /// </summary>
        public static EnemyControlIntent Stopped(
            HorizontalFacing facing) =>
            new EnemyControlIntent(
                0.0f,
                attackRequested: false,
                facing);

        public bool Equals(EnemyControlIntent other) =>
            MoveX == other.MoveX &&
            AttackRequested == other.AttackRequested &&
            Facing == other.Facing;

        public override bool Equals(object obj) =>
            obj is EnemyControlIntent other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiply-by-397 and XOR inside unchecked folds the three fields together, and
                // overflow wraps rather than throwing.
                var hashCode = MoveX.GetHashCode();

                hashCode = hashCode * 397 ^
                           AttackRequested.GetHashCode();

                return hashCode * 397 ^
                       (int)Facing;
            }
        }

        public static bool operator ==(
            EnemyControlIntent left,
            EnemyControlIntent right) =>
            left.Equals(right);

        public static bool operator !=(
            EnemyControlIntent left,
            EnemyControlIntent right) =>
            !left.Equals(right);

        private static bool IsNormalizedFinite(float value) =>
            !float.IsNaN(value) &&
            !float.IsInfinity(value) &&
            value >= -1.0f &&
            value <= 1.0f;

        private static bool IsDefinedFacing(
            HorizontalFacing facing) =>
            facing == HorizontalFacing.Left ||
            facing == HorizontalFacing.Right;
    }
}
