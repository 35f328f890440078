/*
 * Computes the next vertical velocity for one fixed step from a motion intent: a jump replaces the
 * current speed, a jump cut scales any upward speed, extra fall acceleration is added only while
 * not rising, and the result is clamped to the maximum fall speed.
 */
using System;
using Raid.Gameplay.Motion;
using UnityEngine;

namespace Raid.Gameplay.Unity.Physics
{
    public static class VerticalVelocityChangeCalculator
    {
        public static float CalculateNextVelocity(
            float currentVerticalVelocity,
            MotionIntent intent,
            float fixedDeltaTime)
        {
            EnsureFinite(currentVerticalVelocity, nameof(currentVerticalVelocity));
            EnsureDeltaTime(fixedDeltaTime);

            var nextVelocity = currentVerticalVelocity;
            // Order matters: when a jump and a cut arrive in the same step, the cut scales the
            // fresh jump speed.
            if (intent.JumpRequested)
                nextVelocity = intent.JumpSpeed;

            if (intent.JumpCutRequested && nextVelocity > 0f)
                nextVelocity *= intent.JumpCutMultiplier;

            // Only the extra acceleration is applied here, and only at zero or downward speed.
            // Example: -3 with 20 extra and delta 0.02 gives -3.4; with maximum fall speed 10,
            // anything below -10 is clamped to -10.
            if (nextVelocity <= 0f && intent.AdditionalFallAcceleration > 0f)
                nextVelocity -= intent.AdditionalFallAcceleration * fixedDeltaTime;

            if (nextVelocity < -intent.MaximumFallSpeed)
                nextVelocity = -intent.MaximumFallSpeed;

            // The result is checked too, since intent values such as jump speed and multiplier are
            // not validated on the way in.
            EnsureFinite(nextVelocity, "nextVerticalVelocity");
            return nextVelocity;
        }

        private static void EnsureFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Вертикальный параметр должен быть конечным числом.");
            }
        }

        private static void EnsureDeltaTime(float fixedDeltaTime)
        {
            if (float.IsNaN(fixedDeltaTime)
                || float.IsInfinity(fixedDeltaTime)
                || fixedDeltaTime < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(fixedDeltaTime),
                    "Fixed delta time должен быть конечным и неотрицательным.");
            }
        }
    }
}
