/*
 * Turns a motion intent into the horizontal velocity change for one fixed step: the current X
 * speed moves toward the target speed by at most acceleration times delta time, and only the
 * difference is returned, with Y zero, so the caller applies it as a velocity delta.
 */
using System;
using Raid.Gameplay.Motion;
using Raid.Gameplay.Space;
using UnityEngine;

namespace Raid.Gameplay.Unity.Physics
{
    public static class HorizontalVelocityChangeCalculator
    {
        public static LinearVelocity2D CalculateVelocityChange(
            LinearVelocity2D currentVelocity,
            MotionIntent intent,
            float fixedDeltaTime)
        {
            EnsureDeltaTime(fixedDeltaTime);

            // Zero delta short-circuits so an infinite acceleration cannot make NaN; an infinite
            // product is capped so MoveTowards snaps to the target. Example: X 2, target 6,
            // acceleration 50, delta 0.02 gives step 1, next 3, change 1.
            var accelerationStep = fixedDeltaTime == 0f
                ? 0f
                : intent.HorizontalAcceleration * fixedDeltaTime;
            if (float.IsInfinity(accelerationStep))
                accelerationStep = float.MaxValue;

            var nextVelocity = Mathf.MoveTowards(
                currentVelocity.X,
                intent.TargetHorizontalSpeed,
                accelerationStep);
            return new LinearVelocity2D(nextVelocity - currentVelocity.X, 0f);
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
