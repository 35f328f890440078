/*
 * Immutable result of one PlayerJumpCalculator step: the next jump state, whether to start or cut
 * a jump, and the extra fall acceleration and fall speed cap to apply.
 */
using System;

namespace Raid.Gameplay.Player
{
    public readonly struct PlayerJumpStep
    {
        public PlayerJumpStep(
            PlayerJumpState state,
            bool jumpRequested,
            bool jumpCutRequested,
            float additionalFallAcceleration,
            float maximumFallSpeed)
        {
            // The extra fall acceleration may be 0 (no fast fall) but not negative, and the fall
            // speed cap must be strictly positive. A movement definition with a zero or negative
            // MaximumFallSpeed or MaximumFastFallSpeed therefore makes the calculator throw here.
            EnsureNonNegativeFinite(
                additionalFallAcceleration,
                nameof(additionalFallAcceleration));
            EnsurePositiveFinite(maximumFallSpeed, nameof(maximumFallSpeed));

            State = state;
            JumpRequested = jumpRequested;
            JumpCutRequested = jumpCutRequested;
            AdditionalFallAcceleration = additionalFallAcceleration;
            MaximumFallSpeed = maximumFallSpeed;
        }

        public PlayerJumpState State { get; }

        public bool JumpRequested { get; }

        public bool JumpCutRequested { get; }

        public float AdditionalFallAcceleration { get; }

        public float MaximumFallSpeed { get; }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f)
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }
    }
}
