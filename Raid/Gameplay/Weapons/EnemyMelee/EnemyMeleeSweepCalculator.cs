/*
 * Turns an enemy melee sweep definition into concrete hit shapes and reach checks.
 * CreateDamageGeometry interpolates the sweep's local angle by progress through the active window
 * and mirrors it for the facing via ResolveWorldDirection. It then places a capsule as long as the
 * sweep radius, centered halfway out from the attack origin. CanReachTarget tells in advance
 * whether an observed target lies inside the area the whole sweep covers. Local angles are
 * measured from the facing direction, with positive angles toward +Y.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Enemies;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Weapons.EnemyMelee
{
    public static class EnemyMeleeSweepCalculator
    {
        /// <summary>
        /// Equals 180 / π, used to turn Atan2 and Asin results from radians into degrees.
        /// </summary>
        private const float DegreesPerRadian = 57.295776f;

        public static EnemyMeleeDamageGeometry CreateDamageGeometry(
            WorldPosition2D attackOrigin,
            HorizontalFacing facing,
            EnemyMeleeSweepDefinition sweep,
            float activeProgress01)
        {
            EnsureFacing(facing);
            EnsureSweep(sweep);
            EnsureProgress(activeProgress01);

            // With start 60, end -30 and progress 0.5, the angle is 60 + (-90 × 0.5) = 15 degrees.
            // Progress 0 and 1 give exactly the start and end angles.
            var localAngle = Lerp(
                sweep.SweepStartAngleDegrees,
                sweep.SweepEndAngleDegrees,
                activeProgress01);

            ResolveWorldDirection(facing, localAngle, out var directionX, out var directionY);

            // The center sits halfway along the direction and the length equals AttackRadius, so
            // the capsule runs from the origin out to AttackRadius.
            var centerDistance = sweep.AttackRadius * 0.5f;
            var center = new WorldPosition2D(
                attackOrigin.X + directionX * centerDistance,
                attackOrigin.Y + directionY * centerDistance);
            // Converts the mirrored direction back to a world angle: Right at 15 degrees stays 15,
            // while Left at 15 becomes 165 because its X component is negated.
            var worldAngle = (float)Math.Atan2(
                directionY,
                directionX) * DegreesPerRadian;

            return new EnemyMeleeDamageGeometry(
                attackOrigin,
                center,
                sweep.AttackRadius,
                sweep.CapsuleThickness,
                worldAngle);
        }

        /// <summary>
        /// Returns false without throwing for an uninitialized observation. Once the observation is
        /// valid, it still throws for an invalid facing or sweep.
        /// </summary>
        public static bool CanReachTarget(
            EnemyTargetingObservation observation,
            HorizontalFacing facing,
            EnemyMeleeSweepDefinition sweep)
        {
            if (!observation.IsInitialized)
            {
                return false;
            }

            EnsureFacing(facing);
            EnsureSweep(sweep);

            if (observation.Distance > sweep.AttackRadius)
            {
                return false;
            }

            // A target within half the thickness of the origin is inside the capsule at any angle.
            // This also keeps the division below from using a zero distance.
            var capsuleRadius = sweep.CapsuleThickness * 0.5f;

            if (observation.Distance <= capsuleRadius)
            {
                return true;
            }

            var facingSign = facing == HorizontalFacing.Left
                ? -1f
                : 1f;
            // Mirroring the horizontal delta for Left puts the target into the same local frame as
            // the sweep angles.
            var localX = observation.HorizontalDelta * facingSign;
            var localAngle = (float)Math.Atan2(
                observation.VerticalDelta,
                localX) * DegreesPerRadian;
            // asin(capsuleRadius / distance) is the angular allowance at which the capsule's
            // half-thickness still reaches the target. For example, thickness 1 gives radius 0.5,
            // and at distance 1 the ratio is 0.5, giving 30 degrees.
            var ratio = capsuleRadius / observation.Distance;

            // Here the distance already exceeds capsuleRadius, so the clamp only keeps the Asin
            // argument within its domain.
            if (ratio > 1f)
            {
                ratio = 1f;
            }

            var angularRadius = (float)Math.Asin(ratio) * DegreesPerRadian;

            // Accepts local angles from SweepEndAngleDegrees minus the allowance up to
            // SweepStartAngleDegrees plus it, so it matches a sweep whose start angle is not below
            // its end angle. With start 60, end -30 and a 30 degree allowance, any angle from -60
            // to 90 passes.
            return
                localAngle <= sweep.SweepStartAngleDegrees + angularRadius &&
                localAngle >= sweep.SweepEndAngleDegrees - angularRadius;
        }

        /// <summary>
        /// Produces a unit vector because it is a cosine and sine pair. Facing Left negates only X,
        /// so the vertical component is the same for both facings.
        /// </summary>
        public static void ResolveWorldDirection(
            HorizontalFacing facing,
            float localAngleDegrees,
            out float directionX,
            out float directionY)
        {
            EnsureFacing(facing);

            if (float.IsNaN(localAngleDegrees) ||
                float.IsInfinity(localAngleDegrees))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(localAngleDegrees),
                    localAngleDegrees,
                    "Угол направления должен быть конечным.");
            }

            var radians = localAngleDegrees * Math.PI / 180.0;
            var facingSign = facing == HorizontalFacing.Left
                ? -1f
                : 1f;

            directionX = facingSign * (float)Math.Cos(radians);
            directionY = (float)Math.Sin(radians);
        }

        private static float Lerp(
            float start,
            float end,
            float progress01)
        {
            return start + (end - start) * progress01;
        }

        private static void EnsureSweep(EnemyMeleeSweepDefinition sweep)
        {
            if (!sweep.IsInitialized)
            {
                throw new ArgumentException(
                    "Melee sweep должен быть инициализирован.",
                    nameof(sweep));
            }
        }

        /// <summary>
        /// Both ends are inclusive. NaN is tested explicitly because it would slip through the
        /// range comparisons.
        /// </summary>
        private static void EnsureProgress(float progress01)
        {
            if (float.IsNaN(progress01) ||
                float.IsInfinity(progress01) ||
                progress01 < 0f ||
                progress01 > 1f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(progress01),
                    progress01,
                    "Прогресс melee sweep должен быть в диапазоне от 0 до 1.");
            }
        }

        private static void EnsureFacing(HorizontalFacing facing)
        {
            if (facing != HorizontalFacing.Left &&
                facing != HorizontalFacing.Right)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(facing),
                    facing,
                    "Направление должно быть Left или Right.");
            }
        }
    }
}
