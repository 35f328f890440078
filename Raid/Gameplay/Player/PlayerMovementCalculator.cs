/*
 * Turns player input into a horizontal MotionIntent for one step: a target speed, the rate at
 * which to approach it, and a facing. MoveX is clamped to [-1, 1], scaled by maximum speed and by
 * the weapon, speed and backpedal multipliers, and zeroed when pushing into a wall. The
 * acceleration or deceleration rate is then picked by comparing current and target speeds, with
 * separate rates for ground and air.
 */
using System;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Motion;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Player
{
    public static class PlayerMovementCalculator
    {
        public static MotionIntent Calculate(
            PlayerState state,
            CreatureMovementDefinition definition,
            PlayerInputCommand command,
            float weaponMovementMultiplier = 1f,
            float movementSpeedMultiplier = 1f)
        {
            // The weapon multiplier must lie in [0, 1], so a weapon can only slow the player. The
            // general speed multiplier only needs to be finite and non-negative and may exceed 1.
            EnsureUnitInterval(
                weaponMovementMultiplier,
                nameof(weaponMovementMultiplier));
            EnsureNonNegativeFinite(
                movementSpeedMultiplier,
                nameof(movementSpeedMultiplier));

            float moveX = ClampMoveInput(command.MoveX);
            float movementMultiplier = ResolveMovementMultiplier(
                state,
                definition,
                moveX,
                weaponMovementMultiplier,
                movementSpeedMultiplier);
            float targetHorizontalSpeed = ResolveTargetHorizontalSpeed(
                state,
                definition,
                moveX,
                movementMultiplier);
            bool isGrounded = state.Body.Contacts.IsGrounded;
            // Despite its name, this holds either an acceleration or a deceleration rate, as
            // chosen by ResolveHorizontalRate.
            float acceleration = ResolveHorizontalRate(
                definition,
                state.Body.LinearVelocity2D.X,
                targetHorizontalSpeed,
                isGrounded);
            // Facing follows the movement input, not the aim; with no horizontal input the current
            // facing is kept.
            HorizontalFacing facing = ResolveFacing(moveX, state.Facing);

            // The fourth argument is always false, and the jump speed is passed through unchanged
            // from the definition.
            return new MotionIntent(
                state.Id,
                targetHorizontalSpeed,
                acceleration,
                false,
                definition.JumpSpeed,
                facing);
        }

        private static float ResolveMovementMultiplier(
            PlayerState state,
            CreatureMovementDefinition definition,
            float moveX,
            float weaponMovementMultiplier,
            float movementSpeedMultiplier)
        {
            // Backpedaling means moving against the aim direction. For example,
            // MaximumHorizontalSpeed 8, MoveX -1 with aim facing Right,
            // BackpedalMovementMultiplier 0.5 and a weapon multiplier of 0.8 give a target of 8 *
            // -1 * 0.4 = -3.2.
            bool isBackpedaling = IsBackpedaling(state, moveX);

            float backpedalMultiplier = isBackpedaling
                ? definition.BackpedalMovementMultiplier
                : 1f;

            return weaponMovementMultiplier *
                   movementSpeedMultiplier *
                   backpedalMultiplier;
        }
        private static bool IsBackpedaling(
            PlayerState state,
            float moveX)
        {
            if (moveX < 0f)
            {
                return state.Aim.HorizontalFacing
                       == HorizontalFacing.Right;
            }

            if (moveX > 0f)
            {
                return state.Aim.HorizontalFacing
                       == HorizontalFacing.Left;
            }

            // Zero input is never backpedaling, so the backpedal multiplier stays 1.
            return false;
        }

        private static float ResolveTargetHorizontalSpeed(
            PlayerState state,
            CreatureMovementDefinition definition,
            float moveX,
            float movementMultiplier)
        {
            // Pushing into a touched wall targets 0 instead of driving into it; moving away from
            // that wall is unaffected.
            if (moveX < 0f && state.Body.Contacts.TouchesWallLeft)
            {
                return 0f;
            }

            if (moveX > 0f && state.Body.Contacts.TouchesWallRight)
            {
                return 0f;
            }

            return definition.MaximumHorizontalSpeed * moveX * movementMultiplier;
        }

        /// <summary>
        /// Ground and air use separate rate pairs, picked by the grounded contact flag.
        /// </summary>
        private static float ResolveHorizontalRate(
            CreatureMovementDefinition definition,
            float currentHorizontalSpeed,
            float targetHorizontalSpeed,
            bool isGrounded)
        {
            bool decelerating = ShouldDecelerate(
                currentHorizontalSpeed,
                targetHorizontalSpeed);

            if (isGrounded)
            {
                return decelerating
                    ? definition.GroundDeceleration
                    : definition.GroundAcceleration;
            }

            return decelerating
                ? definition.AirDeceleration
                : definition.AirAcceleration;
        }

        private static bool ShouldDecelerate(
            float currentHorizontalSpeed,
            float targetHorizontalSpeed)
        {
            // A zero target always decelerates, even from rest.
            if (targetHorizontalSpeed == 0f)
            {
                return true;
            }

            // From rest, any non-zero target accelerates.
            if (currentHorizontalSpeed == 0f)
            {
                return false;
            }

            // Reversing direction, or moving faster than the target, uses the deceleration rate.
            // Current 5 toward target 3 decelerates, current -2 toward target 3 decelerates, and
            // current 2 toward target 3 accelerates.
            bool opposingDirections = (currentHorizontalSpeed < 0f && targetHorizontalSpeed > 0f) ||
                                      (currentHorizontalSpeed > 0f && targetHorizontalSpeed < 0f);

            return opposingDirections ||
                   Math.Abs(currentHorizontalSpeed) > Math.Abs(targetHorizontalSpeed);
        }

        /// <summary>
        /// Inputs beyond ±1 are clamped, because the command only checks that they are finite. For
        /// example, MoveX 1.5 becomes 1 and so cannot exceed MaximumHorizontalSpeed.
        /// </summary>
        private static float ClampMoveInput(float moveX)
        {
            return Math.Max(-1f, Math.Min(1f, moveX));
        }

        private static HorizontalFacing ResolveFacing(float moveX, HorizontalFacing fallback)
        {
            if (moveX < 0f)
            {
                return HorizontalFacing.Left;
            }

            if (moveX > 0f)
            {
                return HorizontalFacing.Right;
            }

            return fallback;
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Множитель движения должен быть конечным и неотрицательным.");
            }
        }

        private static void EnsureUnitInterval(float value, string parameterName)
        {
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value < 0f ||
                value > 1f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Множитель движения должен быть в диапазоне от 0 до 1.");
            }
        }
    }
}
