/*
 * Immutable per-step snapshot of player input: two movement axes, jump, dash,
 * pressed/held/released flags for a primary attack and a laser attack, and an optional horizontal
 * direction intent. The shorter constructors chain into the full one and fill every omitted flag
 * with false, so validation lives in one place. Both axes must be finite, and a direction intent
 * that is set must be Left or Right. The melee and ranged properties are aliases that read the
 * stored primary and laser flags.
 */
using System;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Player
{
    public readonly struct PlayerInputCommand
    {
        /// <summary>
        /// The single attack flag maps to the primary (melee) press. The six trailing false values
        /// clear the held and released flags, every laser flag and the direction intent.
        /// </summary>
        public PlayerInputCommand(
            float moveX,
            float moveY,
            bool jumpPressed,
            bool jumpHeld,
            bool dashPressed,
            bool attackPressed)
            : this(
                moveX,
                moveY,
                jumpPressed,
                jumpHeld,
                dashPressed,
                attackPressed,
                false,
                false,
                false,
                false,
                false,
                false)
        {
        }
        
        public PlayerInputCommand(
            float moveX,
            float moveY,
            bool jumpPressed,
            bool jumpHeld,
            bool dashPressed,
            bool primaryAttackPressed,
            bool primaryAttackHeld,
            bool primaryAttackReleased)
            : this(
                moveX,
                moveY,
                jumpPressed,
                jumpHeld,
                dashPressed,
                primaryAttackPressed,
                primaryAttackHeld,
                primaryAttackReleased,
                false,
                false,
                false)
        {
        }

        /// <summary>
        /// The axes are only checked for being finite, not for range. PlayerMovementCalculator
        /// clamps MoveX to [-1, 1] itself, but MoveY reaches consumers such as the fast-fall
        /// threshold unclamped.
        /// </summary>
        public PlayerInputCommand(
            float moveX,
            float moveY,
            bool jumpPressed,
            bool jumpHeld,
            bool dashPressed,
            bool meleeAttackPressed,
            bool meleeAttackHeld,
            bool meleeAttackReleased,
            bool rangedAttackPressed,
            bool rangedAttackHeld,
            bool rangedAttackReleased,
            bool hasHorizontalDirectionIntent = false,
            HorizontalFacing horizontalDirectionIntent = HorizontalFacing.Left)
        {
            EnsureFinite(moveX, nameof(moveX), "Горизонтальный ввод");
            EnsureFinite(moveY, nameof(moveY), "Вертикальный ввод");

            // The direction value is only validated when the intent flag is set, so any value
            // passes while the flag is cleared.
            if (hasHorizontalDirectionIntent &&
                horizontalDirectionIntent != HorizontalFacing.Left &&
                horizontalDirectionIntent != HorizontalFacing.Right)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(horizontalDirectionIntent),
                    horizontalDirectionIntent,
                    "Направление горизонтального input intent должно быть Left или Right.");
            }

            MoveX = moveX;
            MoveY = moveY;
            JumpPressed = jumpPressed;
            JumpHeld = jumpHeld;
            DashPressed = dashPressed;
            PrimaryAttackPressed = meleeAttackPressed;
            PrimaryAttackHeld = meleeAttackHeld;
            PrimaryAttackReleased = meleeAttackReleased;
            LaserAttackPressed = rangedAttackPressed;
            LaserAttackHeld = rangedAttackHeld;
            LaserAttackReleased = rangedAttackReleased;
            HasHorizontalDirectionIntent = hasHorizontalDirectionIntent;
            HorizontalDirectionIntent = horizontalDirectionIntent;
        }

        /// <summary>
        /// Shorthand for movement and jump only: MoveY is 0 and every other flag is false.
        /// </summary>
        public PlayerInputCommand(float moveX, bool jumpPressed)
            : this(moveX, 0f, jumpPressed, false, false, false, false, false, false, false, false)
        {
        }

        /// <summary>
        /// The default struct has zero axes, all flags false and no direction intent, and it never
        /// goes through constructor validation.
        /// </summary>
        public static PlayerInputCommand None => default;

        public float MoveX { get; }

        public float MoveY { get; }

        public bool JumpPressed { get; }

        public bool JumpHeld { get; }

        public bool DashPressed { get; }

        public bool PrimaryAttackPressed { get; }

        public bool PrimaryAttackHeld { get; }

        public bool PrimaryAttackReleased { get; }

        public bool LaserAttackPressed { get; }

        public bool LaserAttackHeld { get; }

        public bool LaserAttackReleased { get; }
public bool HasHorizontalDirectionIntent { get; }

        public HorizontalFacing HorizontalDirectionIntent { get; }
/// <summary>
/// These aliases have no storage of their own. A command built with meleeAttackPressed true reports
/// both MeleeAttackPressed and PrimaryAttackPressed as true.
/// </summary>
public bool MeleeAttackPressed => PrimaryAttackPressed;

        public bool MeleeAttackHeld => PrimaryAttackHeld;

        public bool MeleeAttackReleased => PrimaryAttackReleased;

        public bool RangedAttackPressed => LaserAttackPressed;

        public bool RangedAttackHeld => LaserAttackHeld;

        public bool RangedAttackReleased => LaserAttackReleased;

        /// <summary>
        /// AttackPressed reads only the primary flag, so a laser-only press leaves it false.
        /// </summary>
        public bool AttackPressed => PrimaryAttackPressed;

        private static void EnsureFinite(float value, string parameterName, string valueName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    $"{valueName} должен быть конечным числом.");
            }
        }
    }
}
