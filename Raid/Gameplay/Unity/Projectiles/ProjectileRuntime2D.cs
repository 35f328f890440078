/*
 * Simulates one pooled 2D projectile along a ballistic path. Each fixed step sweeps a capsule cast
 * to find the nearest collision, then reports hits, plays impact sounds and applies an explosion
 * or bounce follow-up. Launch fills the flight state and must come before TickPresentation,
 * FixedTick and the interception queries, which throw while inactive; ResetForPool empties that
 * state for reuse. FixedTick advances the authoritative state (_position, _elapsedFlightTime,
 * remaining lifetime and distance), while TickPresentation only moves the transform to a time
 * between fixed steps. Path positions are evaluated from the spawn point, initial velocity,
 * gravity and elapsed time rather than integrated; only a collision takes its position from the
 * cast result.
 */
using System;
using System.Collections.Generic;
using Raid.Application.Audio;
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Space;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Unity.Audio;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Projectiles
{
    /// <summary>
    /// Keeps the simulated flight state in private fields and mirrors it onto the transform. The
    /// transform can briefly differ from _position after TickPresentation until the next fixed step
    /// writes it back.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ProjectileRuntime2D : MonoBehaviour
    {
        /// <summary>
        /// Shared threshold for expiry, for "no distance left", for near-zero direction components
        /// and for the extra gap in front of a bounce spawn point.
        /// </summary>
        private const float ExpirationEpsilon = 0.0001f;
        /// <summary>
        /// Squared value, so it equals a distance of 1e-6 units; shorter steps skip the cast and
        /// the move.
        /// </summary>
        private const float MinimumMovementSqrMagnitude = 0.000000000001f;
        /// <summary>
        /// Squared value, so velocities slower than 0.001 units per second fall back to a supplied
        /// direction for angles and hit directions.
        /// </summary>
        private const float MinimumVelocitySqrMagnitude = 0.000001f;

        /// <summary>
        /// Starting size of the cast buffer; CapsuleCastWithGrowth doubles it when a cast fills it.
        /// </summary>
        private const int InitialCastBufferCapacity = 8;

        /// <summary>
        /// Cached on first use by ResolveTrailRenderers, including inactive children; children
        /// added later are not picked up.
        /// </summary>
        private TrailRenderer[] _trailRenderers;

        private ProjectileLaunchData2D _launchData;
        /// <summary>
        /// Authoritative simulated position used by casts and interception tests, not the possibly
        /// interpolated transform position.
        /// </summary>
        private WorldPosition2D _position;
        private LinearVelocity2D _initialVelocity;
        /// <summary>
        /// Time since the current spawn; a bounce restarts it at zero together with the spawn
        /// point.
        /// </summary>
        private float _elapsedFlightTime;
        private float _remainingLifetime;
        /// <summary>
        /// Positive infinity when the motion has no travel distance limit, so comparisons against
        /// it never expire the projectile.
        /// </summary>
        private float _remainingDistance;
        /// <summary>
        /// Orientation used both for the transform rotation and for the capsule in the interception
        /// geometry checks.
        /// </summary>
        private float _flightAngleDegrees;
        private ContactFilter2D _contactFilter;
        /// <summary>
        /// Reusable scratch buffer for capsule casts; it may be replaced by a larger array and is
        /// cleared after each collision query.
        /// </summary>
        private RaycastHit2D[] _castResults = new RaycastHit2D[InitialCastBufferCapacity];
        private bool _isActive;

        public ProjectileInterceptionCapabilities InterceptionCapabilities
        {
            get { return _launchData.InterceptionCapabilities; }
        }

        public bool IsActive
        {
            get { return _isActive; }
        }

        public ProjectileLaunchData2D LaunchData
        {
            get { return _launchData; }
        }

        public WorldPosition2D Position
        {
            get { return _position; }
        }

        public float RemainingLifetime
        {
            get { return _remainingLifetime; }
        }

        public float RemainingDistance
        {
            get { return _remainingDistance; }
        }

        /// <summary>
        /// Starts a flight from validated launch data. It throws if a flight is already active, if
        /// the data is uninitialized or if the sound service is null, all before any state changes.
        /// </summary>
        internal void Launch(in ProjectileLaunchData2D launchData, ISceneSoundService soundService)
        {
            if (_isActive)
            {
                throw new InvalidOperationException("Projectile уже находится в активном запуске.");
            }

            if (launchData.IsInitialized == false)
            {
                throw new ArgumentException("Launch data должны быть инициализированы.", nameof(launchData));
            }

            if (soundService == null)
            {
                throw new ArgumentNullException(nameof(soundService));
            }

            // The sound presentation child is optional, so a missing one skips initialization.
            ResolveSoundPresentation()?.Initialize(soundService, transform);

            _launchData = launchData;
            _position = launchData.SpawnPosition;
            _initialVelocity = launchData.Motion.InitialVelocity;
            _elapsedFlightTime = 0f;
            _remainingLifetime = launchData.Lifetime;
            // Without a limit the remaining distance is infinite, which makes
            // LimitMovementTimeByDistance and the expiry check ignore it.
            _remainingDistance = launchData.Motion.HasTravelDistanceLimit
                ? launchData.Motion.MaxTravelDistance
                : float.PositiveInfinity;
            // Falls back to the launch direction when the initial velocity is close to zero, so a
            // stationary spawn still gets a defined angle.
            _flightAngleDegrees = CalculateFlightAngleDegrees(
                _initialVelocity,
                launchData.Direction.X,
                launchData.Direction.Y);

            // The layer mask depends on the shooter's faction, so the cast never reports colliders
            // on the shooter's own faction layer.
            _contactFilter = CreateContactFilter(launchData.Attack.SourceFaction);
            _isActive = true;

            // The transform is moved before the trails are cleared, so the cleared trails restart
            // at the spawn point instead of drawing a line from the previous pooled position.
            ApplyPosition();
            ApplyRotation();
            PrepareTrailsForLaunch();
        }

        /// <summary>
        /// Places the transform at the simulated time plus the given remainder without changing any
        /// flight state. The remainder is capped by the remaining lifetime and distance exactly as
        /// a fixed step would be. The next FixedTick overwrites this pose via ApplyPosition and
        /// ApplyRotation.
        /// </summary>
        internal void TickPresentation(float fixedRemainder)
        {
            EnsureActive();
            EnsureNonNegativeFinite(fixedRemainder, nameof(fixedRemainder));

            float presentationTime = Math.Min(fixedRemainder, _remainingLifetime);
            presentationTime = LimitMovementTimeByDistance(presentationTime);
            float interpolationTime = _elapsedFlightTime + presentationTime;

            WorldPosition2D interpolatedPosition = ProjectileBallistics2D.EvaluatePosition(
                _launchData.SpawnPosition,
                _initialVelocity,
                _launchData.Motion.Gravity,
                interpolationTime);

            LinearVelocity2D interpolatedVelocity = ProjectileBallistics2D.EvaluateVelocity(
                _initialVelocity,
                _launchData.Motion.Gravity,
                interpolationTime);

            float interpolatedAngle = CalculateFlightAngleDegrees(
                interpolatedVelocity,
                _launchData.Direction.X,
                _launchData.Direction.Y);

            ApplyPresentation(interpolatedPosition, interpolatedAngle);
        }

        /// <summary>
        /// Advances the simulation by one fixed step. It returns true when the flight has ended,
        /// through a collision without a continuing bounce, lifetime expiry or the distance limit,
        /// and false while it should keep flying.
        /// </summary>
        internal bool FixedTick(
            float fixedDeltaTime,
            IGameplayRuntimeInputSink runtimeInputs,
            CombatTargetColliderResolver2D colliderResolver,
            GameplayRuntimeBindings runtimeBindings,
            ExplosiveAreaHitEmitter2D impactAreaHitEmitter)
        {
            EnsureActive();
            EnsureNonNegativeFinite(fixedDeltaTime, nameof(fixedDeltaTime));

            if (runtimeInputs == null)
            {
                throw new ArgumentNullException(nameof(runtimeInputs));
            }

            if (colliderResolver == null)
            {
                throw new ArgumentNullException(nameof(colliderResolver));
            }

            if (runtimeBindings == null)
            {
                throw new ArgumentNullException(nameof(runtimeBindings));
            }

            if (impactAreaHitEmitter == null)
            {
                throw new ArgumentNullException(nameof(impactAreaHitEmitter));
            }

            // A zero step is allowed but does nothing: no movement, no aging and no expiry.
            if (fixedDeltaTime <= 0f)
            {
                return false;
            }

            // The step is shortened so the swept segment never runs past the lifetime or the
            // travel limit. The lifetime below is still reduced by the full fixedDeltaTime.
            float movementTime = Math.Min(fixedDeltaTime, _remainingLifetime);
            movementTime = LimitMovementTimeByDistance(movementTime);

            if (movementTime > 0f)
            {
                float segmentStartTime = _elapsedFlightTime;
                float segmentEndTime = segmentStartTime + movementTime;
                WorldPosition2D segmentEndPosition = ProjectileBallistics2D.EvaluatePosition(
                    _launchData.SpawnPosition,
                    _initialVelocity,
                    _launchData.Motion.Gravity,
                    segmentEndTime);

                float movementDeltaX = segmentEndPosition.X - _position.X;
                float movementDeltaY = segmentEndPosition.Y - _position.Y;
                // Computed in double so that squaring large coordinates does not lose the tiny
                // threshold comparison.
                double movementSqrMagnitude =
                    (double)movementDeltaX * movementDeltaX +
                    (double)movementDeltaY * movementDeltaY;

                // Below the threshold the projectile does not move or cast, but elapsed time and
                // rotation still advance below, so a hanging shot keeps turning with gravity.
                if (movementSqrMagnitude > MinimumMovementSqrMagnitude)
                {
                    float movementDistance = (float)Math.Sqrt(movementSqrMagnitude);
                    Vector2 movementDirection = new Vector2(
                        movementDeltaX / movementDistance,
                        movementDeltaY / movementDistance);

                    // The cast capsule is oriented by the velocity at the middle of the segment, a
                    // compromise between its start and end directions.
                    float midpointMovementTime = segmentStartTime + movementTime * 0.5f;
                    LinearVelocity2D midpointVelocity = ProjectileBallistics2D.EvaluateVelocity(
                        _initialVelocity,
                        _launchData.Motion.Gravity,
                        midpointMovementTime);

                    float capsuleAngleDegrees = CalculateFlightAngleDegrees(
                        midpointVelocity,
                        movementDirection.x,
                        movementDirection.y);

                    if (TryCompleteByCollision(
                            movementDirection,
                            movementDistance,
                            segmentStartTime,
                            movementTime,
                            capsuleAngleDegrees,
                            runtimeInputs,
                            colliderResolver,
                            runtimeBindings,
                            impactAreaHitEmitter,
                            out bool continuedAfterImpact))
                    {
                        // A collision ends the step here, skipping lifetime aging. A successful
                        // bounce has already reset lifetime and distance, so false keeps the
                        // projectile alive on its new path.
                        return continuedAfterImpact == false;
                    }

                    MoveTo(segmentEndPosition);

                    if (_launchData.Motion.HasTravelDistanceLimit)
                    {
                        // Distance is measured along the straight chord of each segment and
                        // clamped at zero so it cannot go negative.
                        _remainingDistance = Math.Max(0f, _remainingDistance - movementDistance);
                    }
                }

                _elapsedFlightTime = segmentEndTime;
                UpdateFlightRotation();
                ApplyRotation();
            }

            // Example: 0.05 s left and a 0.02 s step leaves 0.03; with 0.00005 left the result
            // drops below ExpirationEpsilon and the flight ends.
            _remainingLifetime = Math.Max(0f, _remainingLifetime - fixedDeltaTime);
            if (_remainingLifetime <= ExpirationEpsilon)
            {
                return true;
            }

            return _launchData.Motion.HasTravelDistanceLimit &&
                   _remainingDistance <= ExpirationEpsilon;
        }

        /// <summary>
        /// Decides whether an interceptor of the given faction may destroy this projectile. Neutral
        /// interceptors and an empty requirement are rejected as invalid arguments.
        /// </summary>
        internal bool CanBeInterceptedBy(
            CreatureFaction interceptorFaction,
            ProjectileInterceptionCapabilities requiredCapabilities)
        {
            EnsureActive();

            if (interceptorFaction == CreatureFaction.Neutral)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(interceptorFaction),
                    interceptorFaction,
                    "Neutral faction не может выполнять projectile interception.");
            }

            if (requiredCapabilities == ProjectileInterceptionCapabilities.None)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(requiredCapabilities),
                    requiredCapabilities,
                    "Для interception требуется хотя бы одна capability.");
            }

            CreatureFaction sourceFaction = _launchData.Attack.SourceFaction;
            // Neutral projectiles and projectiles of the interceptor's own faction are never
            // interceptable.
            if (sourceFaction == CreatureFaction.Neutral || sourceFaction == interceptorFaction)
            {
                return false;
            }

            ProjectileInterceptionCapabilities projectileCapabilities =
                _launchData.InterceptionCapabilities;

            // Every required flag must be present. Example: a projectile with A|B meets a
            // requirement of A but not one of A|C.
            return (projectileCapabilities & requiredCapabilities) == requiredCapabilities;
        }

        /// <summary>
        /// Tests the projectile capsule at its last simulated position and angle, not the
        /// interpolated transform, against an axis-aligned box.
        /// </summary>
        internal bool IntersectsAxisAlignedBox(
            WorldPosition2D center,
            float width,
            float height)
        {
            EnsureActive();

            return ProjectileInterceptionGeometry2D.IntersectsCapsuleWithAxisAlignedBox(
                _position,
                _launchData.ProjectileLength,
                _launchData.ProjectileRadius,
                _flightAngleDegrees,
                center,
                width,
                height);
        }

        /// <summary>
        /// Same as IntersectsAxisAlignedBox but against another rotated capsule given by center,
        /// length, radius and angle.
        /// </summary>
        internal bool IntersectsCapsule(
            WorldPosition2D capsuleCenter,
            float capsuleLength,
            float capsuleRadius,
            float capsuleAngleDegrees)
        {
            EnsureActive();

            return ProjectileInterceptionGeometry2D.IntersectsCapsules(
                _position,
                _launchData.ProjectileLength,
                _launchData.ProjectileRadius,
                _flightAngleDegrees,
                capsuleCenter,
                capsuleLength,
                capsuleRadius,
                capsuleAngleDegrees);
        }

        /// <summary>
        /// Returns the component to its inactive pooled state. It does not require an active
        /// flight, so it can be called on an already reset projectile.
        /// </summary>
        internal void ResetForPool()
        {
            ResetTrailsForPool();
            ResolveSoundPresentation()?.ResetForReuse();

            _launchData = default;
            _position = default;
            _initialVelocity = default;
            _elapsedFlightTime = 0f;
            _remainingLifetime = 0f;
            _remainingDistance = 0f;
            _flightAngleDegrees = 0f;
            _contactFilter = default;
            _isActive = false;
            // Clears the whole buffer, including any growth, so no collider references remain
            // between uses.
            Array.Clear(_castResults, 0, _castResults.Length);
        }

        /// <summary>
        /// Caps a time span so that, at the initial speed, the projectile would not exceed the
        /// remaining distance. Example: 2 units left at speed 10 allows 0.2 s, so a 0.02 s step
        /// stays 0.02. A zero initial speed makes the double division positive infinity, leaving
        /// the time unchanged.
        /// </summary>
        private float LimitMovementTimeByDistance(float movementTime)
        {
            ProjectileMotion2D motion = _launchData.Motion;
            if (motion.HasTravelDistanceLimit == false)
            {
                return movementTime;
            }

            if (_remainingDistance <= ExpirationEpsilon)
            {
                return 0f;
            }

            double timeUntilLimit = _remainingDistance / (double)motion.InitialSpeed;
            return (float)Math.Min(movementTime, timeUntilLimit);
        }

        /// <summary>
        /// Repeats the cast with a doubled buffer whenever the result count reaches the buffer
        /// length, because a full buffer may have dropped hits. Example: 8 hits in 8 slots recasts
        /// with 16. The checked multiply throws on overflow instead of wrapping.
        /// </summary>
        private int CapsuleCastWithGrowth(
            Vector2 origin,
            Vector2 capsuleSize,
            Vector2 direction,
            float movementDistance,
            float capsuleAngleDegrees)
        {
            while (true)
            {
                int hitCount = Physics2D.CapsuleCast(
                    origin,
                    capsuleSize,
                    CapsuleDirection2D.Horizontal,
                    capsuleAngleDegrees,
                    direction,
                    _contactFilter,
                    _castResults,
                    movementDistance);

                // A count below capacity proves every hit fit, so the results are complete.
                if (hitCount < _castResults.Length)
                {
                    return hitCount;
                }

                int newCapacity = checked(_castResults.Length * 2);
                Array.Resize(ref _castResults, newCapacity);
            }
        }

        /// <summary>
        /// Sweeps the projectile capsule along the step and handles the nearest hit. It returns
        /// true whenever any collider is hit, even if no combat hit is submitted.
        /// continuedAfterImpact is true only when a bounce starts a new path.
        /// </summary>
        private bool TryCompleteByCollision(
            Vector2 movementDirection,
            float movementDistance,
            float segmentStartTime,
            float segmentDuration,
            float capsuleAngleDegrees,
            IGameplayRuntimeInputSink runtimeInputs,
            CombatTargetColliderResolver2D colliderResolver,
            GameplayRuntimeBindings runtimeBindings,
            ExplosiveAreaHitEmitter2D impactAreaHitEmitter,
            out bool continuedAfterImpact)
        {
            continuedAfterImpact = false;

            Vector2 origin = new Vector2(_position.X, _position.Y);
            // Width is the full length and height is twice the radius, matching the horizontal
            // capsule direction used in the cast.
            Vector2 capsuleSize = new Vector2(
                _launchData.ProjectileLength,
                _launchData.ProjectileRadius * 2f);

            int hitCount = CapsuleCastWithGrowth(
                origin,
                capsuleSize,
                movementDirection,
                movementDistance,
                capsuleAngleDegrees);

            // The count of result slots to clear in finally, never more than the buffer holds.
            int validResultCount = Math.Min(hitCount, _castResults.Length);

            try
            {
                int nearestHitIndex = FindNearestHitIndex(hitCount);
                if (nearestHitIndex < 0)
                {
                    return false;
                }

                RaycastHit2D hit = _castResults[nearestHitIndex];
                // Maps the hit distance to a fraction of the step's time. Example: a hit at 0.5 of
                // 2 units gives 0.25, so with a 0.02 s step the hit time is the segment start plus
                // 0.005 s.
                float fractionOfMovement = movementDistance > ExpirationEpsilon
                    ? Mathf.Clamp01(hit.distance / movementDistance)
                    : 0f;

                float hitSegmentTime = segmentStartTime + segmentDuration * fractionOfMovement;
                LinearVelocity2D velocityAtHitTime = ProjectileBallistics2D.EvaluateVelocity(
                    _initialVelocity,
                    _launchData.Motion.Gravity,
                    hitSegmentTime);

                // The cast centroid is the capsule center at contact, so the projectile stops
                // touching the collider rather than inside it.
                _position = new WorldPosition2D(hit.centroid.x, hit.centroid.y);
                _elapsedFlightTime = hitSegmentTime;
                // The fallback here is the movement direction, unlike UpdateFlightRotation which
                // falls back to the launch direction.
                _flightAngleDegrees = CalculateFlightAngleDegrees(
                    velocityAtHitTime,
                    movementDirection.x,
                    movementDirection.y);
                ApplyPosition();
                ApplyRotation();

                CreatureHitDirection2D hitDirection = CreateHitDirection(
                    velocityAtHitTime,
                    movementDirection);

                bool hitTargetSubmitted = TrySubmitHitIfApplicable(
                    hit.collider,
                    hitDirection,
                    runtimeInputs,
                    colliderResolver,
                    out ICombatTargetRuntime2D hitTarget);

                // A submitted hit plays the target sound; otherwise only World-layer colliders
                // play an impact sound, and other rejected hits stay silent.
                if (hitTargetSubmitted)
                {
                    PlayHitTargetSound();
                }
                else if (IsWorldCollider(hit.collider))
                {
                    PlayWorldImpactSound();
                }

                // Follow-up effects run only for hits on enemy-faction targets; any other accepted
                // hit simply ends the flight.
                if (hitTargetSubmitted && hitTarget.Faction == CreatureFaction.Enemy)
                {
                    continuedAfterImpact = TryApplyImpactFollowUp(
                        hitTarget,
                        runtimeBindings,
                        impactAreaHitEmitter);
                }

                return true;
            }
            finally
            {
                Array.Clear(_castResults, 0, validResultCount);
            }
        }

        /// <summary>
        /// Runs the launch data's impact effect and returns true only when a bounce continues the
        /// flight. An explosion is emitted at the impact position and ends the projectile; an
        /// unknown kind throws.
        /// </summary>
        private bool TryApplyImpactFollowUp(
            ICombatTargetRuntime2D hitTarget,
            GameplayRuntimeBindings runtimeBindings,
            ExplosiveAreaHitEmitter2D impactAreaHitEmitter)
        {
            ProjectileImpactFollowUp impactFollowUp = _launchData.ImpactFollowUp;
            if (impactFollowUp.IsInitialized == false)
            {
                return false;
            }

            switch (impactFollowUp.Kind)
            {
                case ProjectileImpactFollowUpKind.Explosion:
                    impactAreaHitEmitter.Emit(
                        impactFollowUp.AreaAttack,
                        _position,
                        impactFollowUp.AreaDefinition,
                        AudioCueId.PlayerPrimaryExplosion);
                    return false;
                case ProjectileImpactFollowUpKind.Bounce:
                    return TryContinueBounce(hitTarget, runtimeBindings);
                default:
                    throw new InvalidOperationException("Projectile содержит неизвестный impact follow-up.");
            }
        }

        /// <summary>
        /// Relaunches the projectile from the struck enemy toward the nearest other eligible enemy,
        /// resetting lifetime, distance and elapsed time as a fresh launch. It returns false,
        /// ending the flight, when no target is found.
        /// </summary>
        private bool TryContinueBounce(
            ICombatTargetRuntime2D hitTarget,
            GameplayRuntimeBindings runtimeBindings)
        {
            if (TryFindNearestBounceTarget(hitTarget, runtimeBindings, out ICombatTargetRuntime2D nextTarget) == false)
            {
                return false;
            }

            BodyBounds2D nextBounds = nextTarget.CaptureBoundsObservation();
            float directionX = nextBounds.Center.X - _position.X;
            float directionY = nextBounds.Center.Y - _position.Y;
            AimDirection2D bounceDirection = new AimDirection2D(directionX, directionY);
            WorldPosition2D bounceSpawnPoint = CreateBounceSpawnPoint(hitTarget, bounceDirection);

            CreatureAttackPayload bounceAttack = CreateBounceAttack(nextTarget);
            // Radius, length, speed, limits and interception flags carry over, but the current
            // follow-up is not copied, so the new flight gets a default one.
            _launchData = new ProjectileLaunchData2D(
                bounceAttack,
                bounceSpawnPoint,
                bounceDirection,
                _launchData.ProjectileRadius,
                _launchData.ProjectileLength,
                _launchData.Speed,
                _launchData.Lifetime,
                _launchData.MaxDistance,
                _launchData.InterceptionCapabilities,
                impactFollowUp: default);

            _position = bounceSpawnPoint;
            _initialVelocity = _launchData.Motion.InitialVelocity;
            _elapsedFlightTime = 0f;
            _remainingLifetime = _launchData.Lifetime;
            _remainingDistance = _launchData.Motion.HasTravelDistanceLimit
                ? _launchData.Motion.MaxTravelDistance
                : float.PositiveInfinity;
            _flightAngleDegrees = CalculateFlightAngleDegrees(
                _initialVelocity,
                bounceDirection.X,
                bounceDirection.Y);

            ApplyPosition();
            ApplyRotation();
            return true;
        }

        /// <summary>
        /// Picks the eligible enemy whose bounds center is closest to the current position; on a
        /// tie the earlier list entry wins. It skips the struck target, the shooter, uninitialized
        /// entries and bodies that are not simulated, are inactive or are off the Enemy layer.
        /// </summary>
        private bool TryFindNearestBounceTarget(
            ICombatTargetRuntime2D hitTarget,
            GameplayRuntimeBindings runtimeBindings,
            out ICombatTargetRuntime2D targetRuntime)
        {
            targetRuntime = null;
            int enemyLayer = GameplayPhysicsLayers.GetRequiredLayer("Enemy");
            double nearestSqrDistance = double.PositiveInfinity;
            IReadOnlyList<Runtime.EnemyRuntime> enemies = runtimeBindings.Enemies;

            for (int i = 0; i < enemies.Count; i++)
            {
                Runtime.EnemyRuntime candidate = enemies[i];
                if (candidate == null ||
                    candidate.IsInitialized == false ||
                    candidate.EntityId == hitTarget.EntityId ||
                    candidate.EntityId == _launchData.Attack.SourceEntityId)
                {
                    continue;
                }

                Rigidbody2D body = candidate.Rigidbody;
                if (body == null ||
                    body.simulated == false ||
                    body.gameObject.activeInHierarchy == false ||
                    body.gameObject.layer != enemyLayer)
                {
                    continue;
                }

                BodyBounds2D bounds = candidate.CaptureBoundsObservation();
                float deltaX = bounds.Center.X - _position.X;
                float deltaY = bounds.Center.Y - _position.Y;
                double sqrDistance = (double)deltaX * deltaX + (double)deltaY * deltaY;
                // Candidates whose center coincides with the projectile are skipped, since no
                // direction toward them could be formed.
                if (sqrDistance <= MinimumMovementSqrMagnitude || sqrDistance >= nearestSqrDistance)
                {
                    continue;
                }

                nearestSqrDistance = sqrDistance;
                targetRuntime = candidate;
            }

            return targetRuntime != null;
        }

        /// <summary>
        /// Copies the original attack but aims it at the new target, keeping the shooter's id and
        /// faction so the same self-hit and faction rules apply on the bounce.
        /// </summary>
        private CreatureAttackPayload CreateBounceAttack(ICombatTargetRuntime2D targetRuntime)
        {
            CreatureAttackPayload source = _launchData.Attack;
            return new CreatureAttackPayload(
                source.AttackId,
                source.SourceEntityId,
                source.SourceFaction,
                targetRuntime.EntityId,
                source.OutgoingDamage,
                source.BaseKnockbackVelocity,
                source.IsCritical,
                source.HitStunDuration,
                default,
                source.DamagePolicy,
                source.AppliedEffect);
        }

        /// <summary>
        /// Places the new spawn just outside the struck target's bounds along the bounce direction.
        /// For a unit direction (0.6, 0.8) and half extents 1 and 0.5, the box edge lies at
        /// min(1/0.6, 0.5/0.8) = 0.625. Half the projectile length, its radius and a small gap are
        /// then added.
        /// </summary>
        private WorldPosition2D CreateBounceSpawnPoint(
            ICombatTargetRuntime2D hitTarget,
            AimDirection2D bounceDirection)
        {
            BodyBounds2D targetBounds = hitTarget.CaptureBoundsObservation();
            float absoluteDirectionX = Math.Abs(bounceDirection.X);
            float absoluteDirectionY = Math.Abs(bounceDirection.Y);
            // A near-zero component means the ray never crosses that pair of sides, so that extent
            // is infinite and the other one decides.
            float extentX = absoluteDirectionX > ExpirationEpsilon
                ? targetBounds.HalfWidth / absoluteDirectionX
                : float.PositiveInfinity;
            float extentY = absoluteDirectionY > ExpirationEpsilon
                ? targetBounds.HalfHeight / absoluteDirectionY
                : float.PositiveInfinity;
            float targetExtentAlongDirection = Math.Min(extentX, extentY);
            float projectileExtentAlongDirection =
                _launchData.ProjectileLength * 0.5f +
                _launchData.ProjectileRadius +
                ExpirationEpsilon;
            float distance = targetExtentAlongDirection + projectileExtentAlongDirection;

            return new WorldPosition2D(
                targetBounds.Center.X + bounceDirection.X * distance,
                targetBounds.Center.Y + bounceDirection.Y * distance);
        }

        /// <summary>
        /// Returns the index of the closest result with a collider, or -1 when there is none; ties
        /// keep the earlier index.
        /// </summary>
        private int FindNearestHitIndex(int resultCount)
        {
            int nearestIndex = -1;
            float nearestDistance = float.PositiveInfinity;

            for (int i = 0; i < resultCount; i++)
            {
                RaycastHit2D hit = _castResults[i];
                if (hit.collider == null || hit.distance >= nearestDistance)
                {
                    continue;
                }

                nearestDistance = hit.distance;
                nearestIndex = i;
            }

            return nearestIndex;
        }

        /// <summary>
        /// Turns a collider into a hit observation when it resolves to a combat target that may be
        /// damaged. The shooter itself is rejected, as are targets whose faction cannot be damaged
        /// and, for a target-locked shot, any non-neutral target other than the intended one.
        /// </summary>
        private bool TrySubmitHitIfApplicable(
            Collider2D collider,
            CreatureHitDirection2D hitDirection,
            IGameplayRuntimeInputSink runtimeInputs,
            CombatTargetColliderResolver2D colliderResolver,
            out ICombatTargetRuntime2D targetRuntime)
        {
            targetRuntime = null;

            if (colliderResolver.TryResolve(collider, out ICombatTargetRuntime2D resolvedTarget) == false)
            {
                return false;
            }

            EntityId targetEntityId = resolvedTarget.EntityId;
            CreatureAttackPayload attack = _launchData.Attack;

            if (targetEntityId == attack.SourceEntityId)
            {
                return false;
            }

            if (CreatureFactionRelations.CanDamage(attack.SourceFaction, resolvedTarget.Faction) == false)
            {
                return false;
            }

            // Neutral targets stay hittable even by locked shots, so the lock applies only to
            // faction targets.
            if (resolvedTarget.Faction != CreatureFaction.Neutral &&
                _launchData.IsTargetLocked &&
                targetEntityId != attack.IntendedTargetId)
            {
                return false;
            }

            CreatureHitObservation hitObservation = new CreatureHitObservation(
                attack,
                targetEntityId,
                hitDirection);

            runtimeInputs.SubmitHitObservation(hitObservation);
            targetRuntime = resolvedTarget;
            return true;
        }

        private void MoveTo(WorldPosition2D position)
        {
            _position = position;
            ApplyPosition();
        }

        /// <summary>
        /// Recomputes the angle from the velocity at the current elapsed time, using the launch
        /// direction when the velocity is almost zero, such as at the apex of a vertical shot.
        /// </summary>
        private void UpdateFlightRotation()
        {
            LinearVelocity2D velocity = ProjectileBallistics2D.EvaluateVelocity(
                _initialVelocity,
                _launchData.Motion.Gravity,
                _elapsedFlightTime);

            _flightAngleDegrees = CalculateFlightAngleDegrees(
                velocity,
                _launchData.Direction.X,
                _launchData.Direction.Y);
        }

        /// <summary>
        /// Writes position and rotation in one call and keeps the transform's existing z depth.
        /// </summary>
        private void ApplyPresentation(WorldPosition2D position, float angleDegrees)
        {
            float z = transform.position.z;
            transform.SetPositionAndRotation(
                new Vector3(position.X, position.Y, z),
                Quaternion.Euler(0f, 0f, angleDegrees));
        }

        private void ApplyPosition()
        {
            float z = transform.position.z;
            transform.position = new Vector3(_position.X, _position.Y, z);
        }

        private void ApplyRotation()
        {
            transform.rotation = Quaternion.Euler(0f, 0f, _flightAngleDegrees);
        }

        /// <summary>
        /// Draws the projectile capsule in the editor scene view, using the transform's pose and
        /// restoring the gizmo matrix and color afterward.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (_isActive == false || _launchData.IsInitialized == false)
            {
                return;
            }

            Matrix4x4 previousMatrix = Gizmos.matrix;
            Color previousColor = Gizmos.color;

            Gizmos.matrix = Matrix4x4.TRS(
                transform.position,
                transform.rotation,
                Vector3.one);
            Gizmos.color = Color.cyan;
            DrawCapsuleGizmo(_launchData.ProjectileLength, _launchData.ProjectileRadius);

            Gizmos.matrix = previousMatrix;
            Gizmos.color = previousColor;
        }

        /// <summary>
        /// Centers of the end circles sit half of (length - 2*radius) from the middle. Example:
        /// length 1 and radius 0.2 give ±0.3; when length is less than twice the radius both
        /// circles share the center.
        /// </summary>
        private static void DrawCapsuleGizmo(float length, float radius)
        {
            float segmentHalfDistance = Math.Max(0f, (length - radius * 2f) * 0.5f);
            Vector3 leftCenter = new Vector3(-segmentHalfDistance, 0f, 0f);
            Vector3 rightCenter = new Vector3(segmentHalfDistance, 0f, 0f);

            Gizmos.DrawWireSphere(leftCenter, radius);
            Gizmos.DrawWireSphere(rightCenter, radius);
            Gizmos.DrawLine(leftCenter + Vector3.up * radius, rightCenter + Vector3.up * radius);
            Gizmos.DrawLine(leftCenter + Vector3.down * radius, rightCenter + Vector3.down * radius);
        }

        /// <summary>
        /// Uses the velocity when it is non-negligible and the supplied movement direction
        /// otherwise.
        /// </summary>
        private static CreatureHitDirection2D CreateHitDirection(
            LinearVelocity2D velocity,
            Vector2 fallbackDirection)
        {
            if (velocity.SqrMagnitude > MinimumVelocitySqrMagnitude)
            {
                return new CreatureHitDirection2D(velocity.X, velocity.Y);
            }

            return new CreatureHitDirection2D(fallbackDirection.x, fallbackDirection.y);
        }

        private static float CalculateFlightAngleDegrees(
            LinearVelocity2D velocity,
            float fallbackDirectionX,
            float fallbackDirectionY)
        {
            if (velocity.SqrMagnitude > MinimumVelocitySqrMagnitude)
            {
                return CalculateFlightAngleDegrees(velocity.X, velocity.Y);
            }

            return CalculateFlightAngleDegrees(fallbackDirectionX, fallbackDirectionY);
        }

        /// <summary>
        /// Returns an angle from -180 to 180 degrees measured from +X. Example: (0, 1) gives 90.
        /// </summary>
        private static float CalculateFlightAngleDegrees(float directionX, float directionY)
        {
            return Mathf.Atan2(directionY, directionX) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Clears stale trail points and resumes emission for each trail; destroyed or missing
        /// entries are skipped.
        /// </summary>
        private void PrepareTrailsForLaunch()
        {
            TrailRenderer[] trails = ResolveTrailRenderers();
            for (int i = 0; i < trails.Length; i++)
            {
                TrailRenderer trail = trails[i];
                if (trail == null)
                {
                    continue;
                }

                trail.Clear();
                trail.emitting = true;
            }
        }

        private void ResetTrailsForPool()
        {
            TrailRenderer[] trails = ResolveTrailRenderers();
            for (int i = 0; i < trails.Length; i++)
            {
                TrailRenderer trail = trails[i];
                if (trail == null)
                {
                    continue;
                }

                // Emission stops before the clear, so no new point is recorded at the pooled
                // position.
                trail.emitting = false;
                trail.Clear();
            }
        }

        private TrailRenderer[] ResolveTrailRenderers()
        {
            if (_trailRenderers != null)
            {
                return _trailRenderers;
            }

            _trailRenderers = GetComponentsInChildren<TrailRenderer>(includeInactive: true);
            return _trailRenderers;
        }

        /// <summary>
        /// Builds the cast filter from the shooter's faction: each faction hits the opposing
        /// faction, damageable objects and world geometry, and neutral shots hit both factions.
        /// Trigger colliders are excluded, and an unknown faction throws.
        /// </summary>
        private static ContactFilter2D CreateContactFilter(CreatureFaction sourceFaction)
        {
            LayerMask mask;
            switch (sourceFaction)
            {
                case CreatureFaction.Player:
                    mask = GameplayPhysicsLayers.GetRequiredMask(
                        "Enemy",
                        "DamageableObject",
                        "World");
                    break;

                case CreatureFaction.Enemy:
                    mask = GameplayPhysicsLayers.GetRequiredMask(
                        "Player",
                        "DamageableObject",
                        "World");
                    break;

                case CreatureFaction.Neutral:
                    mask = GameplayPhysicsLayers.GetRequiredMask(
                        "Player",
                        "Enemy",
                        "DamageableObject",
                        "World");
                    break;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(sourceFaction),
                        sourceFaction,
                        "Source faction projectile не поддерживается.");
            }

            ContactFilter2D filter = default;
            filter.SetLayerMask(mask);
            filter.useTriggers = false;
            return filter;
        }

        /// <summary>
        /// Allows zero or one sound presentation among the children, inactive ones included, and
        /// lets a single one check its own setup against this transform.
        /// </summary>
        internal void ValidateSoundPresentationConfiguration()
        {
            ProjectileSoundPresentation2D[] presentations =
                GetComponentsInChildren<ProjectileSoundPresentation2D>(includeInactive: true);

            if (presentations.Length > 1)
            {
                throw new InvalidOperationException(
                    "Projectile должен содержать не более одного ProjectileSoundPresentation2D.");
            }

            if (presentations.Length == 0)
            {
                return;
            }

            presentations[0].ValidateConfiguration(transform);
        }

        /// <summary>
        /// Looked up on every call rather than cached; a null result makes each sound call a no-op.
        /// </summary>
        private ProjectileSoundPresentation2D ResolveSoundPresentation()
        {
            return GetComponentInChildren<ProjectileSoundPresentation2D>(includeInactive: true);
        }

        private void PlayHitTargetSound()
        {
            ResolveSoundPresentation()?.PlayHitTarget();
        }

        private void PlayWorldImpactSound()
        {
            ResolveSoundPresentation()?.PlayWorldImpact();
        }

        private static bool IsWorldCollider(Collider2D collider)
        {
            if (collider == null)
            {
                return false;
            }

            int worldLayer = GameplayPhysicsLayers.GetRequiredLayer("World");
            return collider.gameObject.layer == worldLayer;
        }

        private void EnsureActive()
        {
            if (_isActive == false)
            {
                throw new InvalidOperationException(
                    "Projectile не находится в активном запуске.");
            }
        }

        /// <summary>
        /// Rejects NaN, infinities and negative values, while zero passes through.
        /// </summary>
        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Fixed delta time должен быть конечным и неотрицательным.");
            }
        }
    }
}
