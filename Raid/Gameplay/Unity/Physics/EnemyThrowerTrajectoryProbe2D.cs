/*
 * Searches for a ballistic arc that carries a thrower's projectile from an attack origin to a
 * target without touching colliders on the configured layers. TryFindTrajectory tries the
 * preferred arc height first, then heights stepping outward below and above it, and finally any
 * bound the stepping did not land on. Each candidate goes through TryArcHeight, which solves the
 * launch either for a fixed gravity or for the fixed projectile speed, rejects launches that are
 * too fast or outlive the projectile, and only then sweeps the path with capsule casts in
 * IsTrajectoryClear. The first clear height wins and is returned with its solution. Every cast
 * reuses one single-slot hit buffer held by the instance.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Enemies;
using Raid.Gameplay.Enemies.Thrower;
using Raid.Gameplay.Projectiles;
using UnityEngine;

namespace Raid.Gameplay.Unity.Physics
{
    public sealed class EnemyThrowerTrajectoryProbe2D
    {
        /// <summary>
        /// Spacing between the candidate arc heights tried on each side of the preferred height.
        /// </summary>
        private const float ArcHeightSearchStep = 0.2f;
        /// <summary>
        /// Tolerance for matching a candidate height to the minimum or maximum bound, and for
        /// letting a step that lands just past a bound still count.
        /// </summary>
        private const float ArcHeightEpsilon = 0.0001f;
        /// <summary>
        /// Slack allowed when a fixed-gravity launch speed is compared with the projectile speed.
        /// </summary>
        private const float ProjectileSpeedEpsilon = 0.0001f;
        /// <summary>
        /// Longest flight time covered by one capsule cast; shorter segments follow the curve more
        /// closely.
        /// </summary>
        private const float MaximumSegmentDuration = 0.04f;
        /// <summary>
        /// Chords shorter than this are rejected, which also keeps the direction normalisation from
        /// dividing by a near-zero length.
        /// </summary>
        private const float MinimumSegmentDistance = 0.00001f;
        /// <summary>
        /// Caps the casts per candidate: at 0.04 s per segment, flights longer than about 5.12 s
        /// are rejected outright.
        /// </summary>
        private const int MaximumTrajectorySegmentCount = 128;

        private readonly float _projectileRadius;
        private readonly float _projectileLength;
        private readonly float _projectileSpeed;
        private readonly float _projectileLifetime;
        /// <summary>
        /// When set, launches are solved for this gravity and the projectile speed is only an upper
        /// limit; when null, launches are solved for exactly the projectile speed.
        /// </summary>
        private readonly float? _fixedGravity;
        private readonly float _minimumArcHeight;
        private readonly float _preferredArcHeight;
        private readonly float _maximumArcHeight;
        /// <summary>
        /// Limits casts to the configured layers and excludes trigger colliders.
        /// </summary>
        private readonly ContactFilter2D _contactFilter;
        /// <summary>
        /// Single slot is enough because a cast only has to report whether anything was hit, not
        /// what.
        /// </summary>
        private readonly RaycastHit2D[] _castResults = new RaycastHit2D[1];

        public EnemyThrowerTrajectoryProbe2D(
            float projectileRadius,
            float projectileLength,
            float projectileSpeed,
            float projectileLifetime,
            float minimumArcHeight,
            float preferredArcHeight,
            float maximumArcHeight,
            LayerMask collisionLayers,
            float? fixedGravity = null)
        {
            EnsurePositiveFinite(projectileRadius, nameof(projectileRadius));
            EnsureProjectileLength(projectileLength, projectileRadius);
            EnsurePositiveFinite(projectileSpeed, nameof(projectileSpeed));
            EnsurePositiveFinite(projectileLifetime, nameof(projectileLifetime));
            EnsurePositiveFinite(minimumArcHeight, nameof(minimumArcHeight));
            EnsurePositiveFinite(preferredArcHeight, nameof(preferredArcHeight));
            EnsurePositiveFinite(maximumArcHeight, nameof(maximumArcHeight));
            if (fixedGravity.HasValue)
                EnsurePositiveFinite(fixedGravity.Value, nameof(fixedGravity));
            // The heights must satisfy minimum ≤ preferred ≤ maximum; equal values are allowed and
            // leave fewer candidates to try.
            if (preferredArcHeight < minimumArcHeight)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(preferredArcHeight),
                    preferredArcHeight,
                    "Предпочтительная высота дуги не может быть меньше минимальной.");
            }

            if (maximumArcHeight < preferredArcHeight)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumArcHeight),
                    maximumArcHeight,
                    "Максимальная высота дуги не может быть меньше предпочтительной.");
            }

            // An empty mask would make every cast miss, so every trajectory would look clear.
            if (collisionLayers.value == 0)
                throw new ArgumentException("Маска trajectory probe не должна быть пустой.", nameof(collisionLayers));

            _projectileRadius = projectileRadius;
            _projectileLength = projectileLength;
            _projectileSpeed = projectileSpeed;
            _projectileLifetime = projectileLifetime;
            _fixedGravity = fixedGravity;
            _minimumArcHeight = minimumArcHeight;
            _preferredArcHeight = preferredArcHeight;
            _maximumArcHeight = maximumArcHeight;
            // Starts from default so that only the layer mask filters; SetLayerMask also switches
            // layer filtering on.
            _contactFilter = default;
            _contactFilter.SetLayerMask(collisionLayers);
            _contactFilter.useTriggers = false;
        }

        public bool TryFindTrajectory(
            EnemyTargetingObservation targetingObservation,
            out EnemyThrowerTrajectoryObservation trajectoryObservation)
        {
            // Only absolute origin and target points can be passed to the ballistic solver, so any
            // other observation is a caller error rather than a failed search.
            if (!targetingObservation.IsInitialized || !targetingObservation.HasAbsolutePoints)
            {
                throw new ArgumentException(
                    "Targeting observation должно содержать абсолютные точки.",
                    nameof(targetingObservation));
            }

            trajectoryObservation = EnemyThrowerTrajectoryObservation.None;
            // The preferred height is tried first, so it wins whenever its path is clear.
            if (TryArcHeight(targetingObservation, _preferredArcHeight, out trajectoryObservation))
                return true;

            // A bound equal to the preferred height has just been tried, so the final fallback
            // must not try it again.
            var checkedMinimum = ApproximatelyEqual(_minimumArcHeight, _preferredArcHeight);
            var checkedMaximum = ApproximatelyEqual(_maximumArcHeight, _preferredArcHeight);
            // Enough steps to reach the farther bound; the nearer side simply stops producing
            // candidates once it passes its bound. Example: minimum 1, preferred 1.5, maximum 2.5
            // gives ceil(1.0 / 0.2) = 5 steps.
            var searchSteps = Mathf.CeilToInt(Math.Max(
                                   _preferredArcHeight - _minimumArcHeight,
                                   _maximumArcHeight - _preferredArcHeight)
                               / ArcHeightSearchStep);

            // Each step tries the lower height before the upper one, so at equal distance lower
            // arcs win. Continuing the example: 1.3 and 1.7, then 1.1 and 1.9; at step 3 the lower
            // value 0.9 is below the minimum and skipped, while the upper side goes on through 2.1
            // and 2.3 to 2.5.
            for (var searchStep = 1; searchStep <= searchSteps; searchStep++)
            {
                var arcHeightOffset = searchStep * ArcHeightSearchStep;
                var lowerArcHeight = _preferredArcHeight - arcHeightOffset;
                // A value up to ArcHeightEpsilon below the minimum still counts and is clamped
                // onto it, so float drift in the step product does not lose the bound.
                if (lowerArcHeight >= _minimumArcHeight - ArcHeightEpsilon)
                {
                    lowerArcHeight = Math.Max(lowerArcHeight, _minimumArcHeight);
                    // Граница может совпасть с отсчётом следующего шага из-за float-округления.
                    // Тогда она уже проверена как нижняя граница и не должна попасть в верхний fallback.
                    if (ApproximatelyEqual(lowerArcHeight, _minimumArcHeight))
                        checkedMinimum = true;
                    if (TryArcHeight(targetingObservation, lowerArcHeight, out trajectoryObservation))
                        return true;
                }

                var upperArcHeight = _preferredArcHeight + arcHeightOffset;
                if (upperArcHeight <= _maximumArcHeight + ArcHeightEpsilon)
                {
                    upperArcHeight = Math.Min(upperArcHeight, _maximumArcHeight);
                    if (ApproximatelyEqual(upperArcHeight, _maximumArcHeight))
                        checkedMaximum = true;
                    if (TryArcHeight(targetingObservation, upperArcHeight, out trajectoryObservation))
                        return true;
                }
            }

            // Bounds the stepping never landed on get one last try; in the example, 1.0 is tried
            // here because the lower steps went from 1.1 straight to 0.9. The minimum is tried
            // before the maximum.
            if (!checkedMinimum
                && TryArcHeight(targetingObservation, _minimumArcHeight, out trajectoryObservation))
            {
                return true;
            }

            if (!checkedMaximum
                && TryArcHeight(targetingObservation, _maximumArcHeight, out trajectoryObservation))
            {
                return true;
            }

            trajectoryObservation = EnemyThrowerTrajectoryObservation.None;
            return false;
        }

        /// <summary>
        /// Tests a single arc height: solve, check speed and lifetime, then sweep for obstacles.
        /// The observation stays None on any rejection and is built from the targeting observation,
        /// solution and height only after the path is clear.
        /// </summary>
        private bool TryArcHeight(
            EnemyTargetingObservation targetingObservation,
            float arcHeight,
            out EnemyThrowerTrajectoryObservation trajectoryObservation)
        {
            trajectoryObservation = EnemyThrowerTrajectoryObservation.None;

            var attackOrigin = targetingObservation.OriginPoint;
            var targetPoint = targetingObservation.TargetPoint;
            bool solved;
            ProjectileBallisticSolution2D solution;
            if (_fixedGravity.HasValue)
            {
                solved = ProjectileBallistics2D.TrySolveLaunchWithArcHeightAndGravity(
                    attackOrigin,
                    targetPoint,
                    _fixedGravity.Value,
                    arcHeight,
                    out solution);
                // With fixed gravity the solver picks whatever speed the height demands, so a
                // launch faster than the projectile can travel is rejected here.
                if (solved && solution.LaunchSpeed > _projectileSpeed + ProjectileSpeedEpsilon)
                    solved = false;
            }
            else
            {
                solved = ProjectileBallistics2D.TrySolveLaunchWithArcHeight(
                    attackOrigin,
                    targetPoint,
                    _projectileSpeed,
                    arcHeight,
                    out solution);
            }

            // A flight longer than the projectile lifetime would end before the target is reached.
            if (!solved || solution.FlightTime > _projectileLifetime)
                return false;

            // The physics sweep runs last, only for solutions that passed the arithmetic checks.
            if (!IsTrajectoryClear(attackOrigin, solution))
                return false;

            trajectoryObservation = new EnemyThrowerTrajectoryObservation(
                targetingObservation,
                solution,
                arcHeight);
            return true;
        }

        /// <summary>
        /// Approximates the parabola with straight chords of equal duration and casts a capsule
        /// along each one; any hit, degenerate chord or excessive segment count counts as blocked.
        /// Example: a 0.5 s flight gives ceil(12.5) = 13 segments of about 0.038 s each.
        /// </summary>
        private bool IsTrajectoryClear(
            WorldPosition2D attackOrigin,
            ProjectileBallisticSolution2D solution)
        {
            var segmentCount = Mathf.CeilToInt(solution.FlightTime / MaximumSegmentDuration);
            // Guards a zero flight time, which would otherwise give no segments and report a clear
            // path without casting.
            if (segmentCount < 1)
                segmentCount = 1;

            // Все сегменты проверяются всегда, чтобы тяжёлый frame-time не создал отличающуюся геометрию.
            if (segmentCount > MaximumTrajectorySegmentCount)
                return false;

            // The capsule is as long as the projectile and as tall as its diameter, matching the
            // horizontal capsule direction used in the cast.
            var castSize = new Vector2(_projectileLength, _projectileRadius * 2f);
            var previousPoint = attackOrigin;
            var previousTime = 0f;

            for (var segmentIndex = 1; segmentIndex <= segmentCount; segmentIndex++)
            {
                // Each time is computed from the segment index rather than accumulated, so
                // rounding error does not build up from step to step.
                var currentTime = solution.FlightTime * segmentIndex / segmentCount;
                var currentPoint = ProjectileBallistics2D.EvaluatePosition(
                    attackOrigin,
                    solution.InitialVelocity,
                    solution.Gravity,
                    currentTime);
                // Each chord starts at the previous sampled point, so consecutive casts join end
                // to end along the arc.
                var deltaX = currentPoint.X - previousPoint.X;
                var deltaY = currentPoint.Y - previousPoint.Y;
                var distanceSquared = (double)deltaX * deltaX + (double)deltaY * deltaY;
                // The length test is done squared in double precision, so the square root is taken
                // only for chords that pass.
                if (distanceSquared <= (double)MinimumSegmentDistance * MinimumSegmentDistance)
                    return false;

                var segmentDistance = (float)Math.Sqrt(distanceSquared);
                var direction = new Vector2(deltaX / segmentDistance, deltaY / segmentDistance);
                // The capsule is rotated to the velocity direction at the middle of the chord,
                // approximating the projectile's facing over that stretch.
                var sampleTime = previousTime + (currentTime - previousTime) * 0.5f;
                var sampleVelocity = ProjectileBallistics2D.EvaluateVelocity(
                    solution.InitialVelocity,
                    solution.Gravity,
                    sampleTime);
                var angle = Mathf.Atan2(sampleVelocity.Y, sampleVelocity.X) * Mathf.Rad2Deg;

                var hitCount = Physics2D.CapsuleCast(
                    new Vector2(previousPoint.X, previousPoint.Y),
                    castSize,
                    CapsuleDirection2D.Horizontal,
                    angle,
                    direction,
                    _contactFilter,
                    _castResults,
                    segmentDistance);
                // Clears the reused slot; only the hit count decides the result.
                _castResults[0] = default;
                if (hitCount > 0)
                    return false;

                previousPoint = currentPoint;
                previousTime = currentTime;
            }

            return true;
        }

        private static bool ApproximatelyEqual(float left, float right)
        {
            return Math.Abs(left - right) <= ArcHeightEpsilon;
        }

        /// <summary>
        /// Length must be at least the diameter so the horizontal capsule is never narrower than it
        /// is tall.
        /// </summary>
        private static void EnsureProjectileLength(float projectileLength, float projectileRadius)
        {
            if (!IsPositiveFinite(projectileLength) || projectileLength < projectileRadius * 2f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(projectileLength),
                    projectileLength,
                    "Длина projectile должна быть конечной и не меньше диаметра.");
            }
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsPositiveFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и положительным.");
            }
        }

        /// <summary>
        /// Rejects NaN, both infinities, zero and negative values.
        /// </summary>
        private static bool IsPositiveFinite(float value)
        {
            return !float.IsNaN(value)
                   && !float.IsInfinity(value)
                   && value > 0f;
        }
    }
}
