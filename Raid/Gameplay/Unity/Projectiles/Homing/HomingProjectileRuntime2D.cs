/*
 * Simulates one pooled homing projectile in fixed steps: it steers toward an optional target
 * point, eases its speed over its lifetime, capsule-casts the swept path, and submits a hit
 * observation to an input sink. State moves Inactive → Flying → Dissolving → Completed.
 * BeginDissolve is the only way out of Flying, reached through lifetime expiry, a hit or
 * Intercept, and the dissolve timing is handed to HomingProjectilePresentation2D. Callers run
 * Launch, then FixedTick every fixed step and TickPresentation with the time left over since that
 * step, and ResetForPool before reuse. The gameplay position lives in _position; the transform
 * mirrors it, and TickPresentation extrapolates ahead of it for display only.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Projectiles.Homing;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Unity.Audio;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Projectiles.Homing
{
    [DisallowMultipleComponent]
    public sealed class HomingProjectileRuntime2D : MonoBehaviour
    {
        /// <summary>
        /// Remaining lifetime at or below this ends the flight, so a float leftover such as 0.00005
        /// after repeated subtraction does not cost an almost empty extra step.
        /// </summary>
        private const float ExpirationEpsilon = 0.0001f;
        /// <summary>
        /// Steps moving no farther than this skip the cast and the transform writes, but lifetime
        /// still advances.
        /// </summary>
        private const float MinimumMovementDistance = 1.0e-6f;
        /// <summary>
        /// Squared distance, so a target point within 1e-6 units gives no steering direction.
        /// </summary>
        private const float MinimumTargetSqrDistance = 1.0e-12f;
        private const int InitialCastBufferCapacity = 8;

        [SerializeField]
        private HomingProjectilePresentation2D _presentation;

        [SerializeField]
        private HomingProjectileSoundPresentation2D _soundPresentation;

        /// <summary>
        /// Shared cast buffer. CapsuleCastWithGrowth doubles it when it fills, and it keeps the
        /// larger size across pooling.
        /// </summary>
        private RaycastHit2D[] _castResults = new RaycastHit2D[InitialCastBufferCapacity];

        /// <summary>
        /// Launch copies this in; EnsureActive relies on its IsInitialized flag.
        /// </summary>
        private HomingProjectileLaunchData2D _launchData;
        private bool _isActive;

        private WorldPosition2D _position;
        /// <summary>
        /// The launch direction, passed to the steering step as the reference for the maximum
        /// deviation.
        /// </summary>
        private AimDirection2D _initialDirection;
        private AimDirection2D _currentDirection;

        private ContactFilter2D _contactFilter;

        private float _elapsedLifetime;
        private float _remainingLifetime;
        /// <summary>
        /// Rotation about Z, kept in step with _currentDirection after each move. It is used for
        /// the cast, the transform and the interception geometry.
        /// </summary>
        private float _flightAngleDegrees;

        public bool IsActive => _isActive;
        /// <summary>
        /// Only Launch sets Flying, only BeginDissolve and FixedTick move past it, and only
        /// ResetForPool returns it to Inactive.
        /// </summary>
        public HomingProjectileRuntimeState State { get; private set; }
        public HomingProjectileLaunchData2D LaunchData => _launchData;
        public WorldPosition2D Position => _position;
        public AimDirection2D CurrentDirection => _currentDirection;

        public ProjectileInterceptionCapabilities InterceptionCapabilities =>
            _launchData.InterceptionCapabilities;

        /// <summary>
        /// Requires a presentation and validates it against this object. The sound presentation is
        /// optional and is checked only when assigned.
        /// </summary>
        public void ValidateConfiguration()
        {
            if (_presentation == null)
            {
                throw new InvalidOperationException(
                    "Homing projectile runtime не содержит presentation.");
            }

            _presentation.ValidateConfiguration(this);
            _soundPresentation?.ValidateConfiguration(transform);
        }

        internal void Launch(
            in HomingProjectileLaunchData2D launchData,
            ISceneSoundService soundService)
        {
            // All argument and configuration checks happen before any field changes, so a failed
            // launch leaves the pooled state as it was.
            if (_isActive)
            {
                throw new InvalidOperationException("Homing projectile уже активен.");
            }

            if (!launchData.IsInitialized)
            {
                throw new ArgumentException(
                    "Launch data должны быть инициализированы.",
                    nameof(launchData));
            }

            if (soundService == null)
            {
                throw new ArgumentNullException(nameof(soundService));
            }

            // Validation runs again on every launch.
            ValidateConfiguration();

            _launchData = launchData;
            _position = launchData.SpawnPosition;
            _initialDirection = launchData.InitialDirection;
            _currentDirection = launchData.InitialDirection;

            _elapsedLifetime = 0.0f;
            _remainingLifetime = launchData.Lifetime;

            // Fixed at launch from the source faction; a faction other than Player or Enemy throws
            // here.
            _contactFilter = CreateContactFilter(
                launchData.Attack.SourceFaction);

            _flightAngleDegrees = CalculateFlightAngleDegrees(_currentDirection);
            // State and _isActive are both set before any presentation call, so EnsureActive holds
            // from this point on.
            State = HomingProjectileRuntimeState.Flying;
            _isActive = true;

            _presentation.PrepareForLaunch();
            // The transform jumps to the spawn pose at once instead of waiting for the first fixed
            // tick.
            ApplyPosition();
            ApplyRotation();

            if (_soundPresentation != null)
            {
                _soundPresentation.Initialize(soundService, transform);
                _soundPresentation.BeginFlight();
            }
        }

        internal bool IntersectsCapsule(
            WorldPosition2D capsuleCenter,
            float capsuleLength,
            float capsuleRadius,
            float capsuleAngleDegrees)
        {
            EnsureActive();

            // Only a flying projectile can be intercepted, so a dissolving one reports no overlap.
            if (State != HomingProjectileRuntimeState.Flying)
            {
                return false;
            }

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
        /// Both inputs are required in every state, even when the current phase does not use them.
        /// </summary>
        internal void FixedTick(
            float fixedDeltaTime,
            bool hasTargetPoint,
            WorldPosition2D targetPoint,
            IGameplayRuntimeInputSink runtimeInputs,
            CombatTargetColliderResolver2D colliderResolver)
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

            switch (State)
            {
                // The only state in which movement, steering and hit detection happen.
                case HomingProjectileRuntimeState.Flying:
                    TickFlying(
                        fixedDeltaTime,
                        hasTargetPoint,
                        targetPoint,
                        runtimeInputs,
                        colliderResolver);
                    break;

                // The dissolve advances on the same fixed delta as the flight. State becomes
                // Completed on the tick where the presentation finishes.
                case HomingProjectileRuntimeState.Dissolving:
                    _presentation.Tick(fixedDeltaTime);

                    if (_presentation.IsDissolveCompleted)
                    {
                        State = HomingProjectileRuntimeState.Completed;
                    }

                    break;

                // Completed is terminal: nothing happens until ResetForPool.
                case HomingProjectileRuntimeState.Completed:
                    break;

                default:
                    throw new InvalidOperationException(
                        "Активный homing projectile находится в недопустимой фазе.");
            }
        }

        /// <summary>
        /// Moves only the transform, never _position. While flying it extrapolates along the
        /// current direction by the leftover frame time; in any other state it snaps the transform
        /// to the simulated pose.
        /// </summary>
        internal void TickPresentation(float fixedRemainder)
        {
            EnsureActive();
            EnsureNonNegativeFinite(fixedRemainder, nameof(fixedRemainder));

            if (State != HomingProjectileRuntimeState.Flying)
            {
                ApplyPosition();
                ApplyRotation();
                return;
            }

            // The remainder is capped by the remaining lifetime so the displayed projectile never
            // runs past the point where it will expire.
            float cappedRemainder = Math.Min(fixedRemainder, _remainingLifetime);
            if (cappedRemainder <= 0.0f)
            {
                ApplyPosition();
                ApplyRotation();
                _soundPresentation?.UpdateFlightPosition();
                return;
            }

            // Speed is taken at the midpoint of the extrapolated interval, the same way TickFlying
            // does, so the displayed motion matches the next fixed step.
            float progress01 = Mathf.Clamp01(
                (_elapsedLifetime + cappedRemainder * 0.5f) /
                _launchData.Lifetime);

            float presentedDistance = EvaluateSpeed(progress01) * cappedRemainder;

            var presentedPosition = new WorldPosition2D(
                _position.X + _currentDirection.X * presentedDistance,
                _position.Y + _currentDirection.Y * presentedDistance);

            float projectedAngle = CalculateFlightAngleDegrees(_currentDirection);

            ApplyPresentation(presentedPosition, projectedAngle);
            _soundPresentation?.UpdateFlightPosition();
        }

        /// <summary>
        /// Uses null-conditional calls so it also works on an object that was never validated. The
        /// cast buffer is cleared so it keeps no collider references while pooled.
        /// </summary>
        internal void ResetForPool()
        {
            _soundPresentation?.ResetForReuse();
            _presentation?.ResetForReuse();

            _launchData = default;
            _position = default;
            _initialDirection = default;
            _currentDirection = default;
            _contactFilter = default;

            _elapsedLifetime = 0.0f;
            _remainingLifetime = 0.0f;
            _flightAngleDegrees = 0.0f;

            State = HomingProjectileRuntimeState.Inactive;
            _isActive = false;

            Array.Clear(_castResults, 0, _castResults.Length);
        }

        private void TickFlying(
            float fixedDeltaTime,
            bool hasTargetPoint,
            WorldPosition2D targetPoint,
            IGameplayRuntimeInputSink runtimeInputs,
            CombatTargetColliderResolver2D colliderResolver)
        {
            // A zero delta does nothing at all. A positive delta with no lifetime left dissolves
            // instead.
            if (fixedDeltaTime <= 0.0f)
            {
                return;
            }

            // Example: fixed delta 0.02 with 0.01 of lifetime left gives a step of 0.01, after
            // which the remaining lifetime is 0 and the dissolve begins below.
            float stepTime = Math.Min(fixedDeltaTime, _remainingLifetime);
            if (stepTime <= 0.0f)
            {
                BeginDissolve();
                return;
            }

            // Steering runs before movement, so this step already travels in the newly turned
            // direction.
            if (hasTargetPoint
                && TryCreateTargetDirection(
                    targetPoint,
                    out AimDirection2D targetDirection))
            {
                _currentDirection = HomingProjectileSteering2D.ResolveDirection(
                    _initialDirection,
                    _currentDirection,
                    targetDirection,
                    _launchData.TurnRateDegreesPerSecond,
                    _launchData.MaximumDeviationDegrees,
                    stepTime);
            }

            // Speed is sampled at the midpoint of the step. Example: elapsed 0.9, step 0.02 and
            // lifetime 2 give (0.9 + 0.01) / 2 = 0.455.
            float progress01 = Mathf.Clamp01(
                (_elapsedLifetime + stepTime * 0.5f) / _launchData.Lifetime);
            float movementDistance = EvaluateSpeed(progress01) * stepTime;

            if (movementDistance > MinimumMovementDistance)
            {
                var movementDirection = new Vector2(
                    _currentDirection.X,
                    _currentDirection.Y);

                // The cast runs before _position changes. On a hit the method returns before the
                // lifetime update, since the projectile is no longer flying.
                if (TryHitTarget(
                        movementDirection,
                        movementDistance,
                        runtimeInputs,
                        colliderResolver))
                {
                    BeginDissolve();
                    return;
                }

                _position = new WorldPosition2D(
                    _position.X + _currentDirection.X * movementDistance,
                    _position.Y + _currentDirection.Y * movementDistance);

                _flightAngleDegrees = CalculateFlightAngleDegrees(
                    _currentDirection);

                ApplyPosition();
                ApplyRotation();
                _soundPresentation?.UpdateFlightPosition();
            }

            // Lifetime advances even when the movement was below the minimum and skipped.
            _elapsedLifetime += stepTime;
            _remainingLifetime = Math.Max(0.0f, _remainingLifetime - stepTime);

            if (_remainingLifetime <= ExpirationEpsilon)
            {
                BeginDissolve();
            }
        }

        private bool TryCreateTargetDirection(
            WorldPosition2D targetPoint,
            out AimDirection2D direction)
        {
            float deltaX = targetPoint.X - _position.X;
            float deltaY = targetPoint.Y - _position.Y;
            float sqrDistance = deltaX * deltaX + deltaY * deltaY;

            if (sqrDistance <= MinimumTargetSqrDistance)
            {
                direction = default;
                return false;
            }

            // The direction is built from the raw offset; a point too close to the projectile is
            // left to the earlier check, and steering keeps its current direction.
            direction = new AimDirection2D(deltaX, deltaY);
            return true;
        }

        /// <summary>
        /// Smoothstep easing from InitialSpeed to FinalSpeed. Example: speeds 4 and 10 at progress
        /// 0.25 give eased 0.15625 and speed 4.9375; at progress 0.5 the speed is 7.
        /// </summary>
        private float EvaluateSpeed(float progress01)
        {
            float clampedProgress = Mathf.Clamp01(progress01);
            float easedProgress =
                clampedProgress * clampedProgress *
                (3.0f - 2.0f * clampedProgress);

            return Mathf.Lerp(
                _launchData.InitialSpeed,
                _launchData.FinalSpeed,
                easedProgress);
        }

        private bool TryHitTarget(
            Vector2 movementDirection,
            float movementDistance,
            IGameplayRuntimeInputSink runtimeInputs,
            CombatTargetColliderResolver2D colliderResolver)
        {
            var origin = new Vector2(_position.X, _position.Y);
            // The capsule is horizontal with length along X and width equal to the diameter.
            // Example: length 0.6 and radius 0.1 give (0.6, 0.2), rotated by the flight angle.
            var capsuleSize = new Vector2(
                _launchData.ProjectileLength,
                _launchData.ProjectileRadius * 2.0f);
            int resultCount = CapsuleCastWithGrowth(
                origin,
                capsuleSize,
                movementDirection,
                movementDistance);
            // Computed before the try block so the finally block clears exactly the entries this
            // cast could have filled.
            int clearCount = Math.Min(resultCount, _castResults.Length);

            try
            {
                int nearestIndex = FindNearestApplicableTarget(
                    resultCount,
                    colliderResolver,
                    out EntityId targetEntityId);

                if (nearestIndex < 0)
                {
                    return false;
                }

                RaycastHit2D hit = _castResults[nearestIndex];

                // The projectile snaps to the cast's contact centroid, where the capsule center
                // sits on contact, not to the full step end.
                _position = new WorldPosition2D(
                    hit.centroid.x,
                    hit.centroid.y);
                _flightAngleDegrees = CalculateFlightAngleDegrees(_currentDirection);
                ApplyPosition();
                ApplyRotation();

                var observation = new CreatureHitObservation(
                    _launchData.Attack,
                    targetEntityId,
                    new CreatureHitDirection2D(
                        _currentDirection.X,
                        _currentDirection.Y));

                // The hit is reported to the input sink; this class applies no damage itself.
                runtimeInputs.SubmitHitObservation(observation);
                return true;
            }
            finally
            {
                // Clearing releases the collider references so the shared buffer does not hold
                // them until the next cast.
                Array.Clear(_castResults, 0, clearCount);
            }
        }

        /// <summary>
        /// Returns the index of the closest hit that passes every filter, or -1 if none does.
        /// Entries at or beyond the best distance so far are skipped before resolving, so on equal
        /// distances the earlier entry wins.
        /// </summary>
        private int FindNearestApplicableTarget(
            int resultCount,
            CombatTargetColliderResolver2D colliderResolver,
            out EntityId targetEntityId)
        {
            targetEntityId = default;
            int nearestIndex = -1;
            float nearestDistance = float.PositiveInfinity;
            CreatureAttackPayload attack = _launchData.Attack;

            for (int i = 0; i < resultCount; i++)
            {
                RaycastHit2D candidate = _castResults[i];

                if (candidate.collider == null || candidate.distance >= nearestDistance)
                {
                    continue;
                }

                if (!colliderResolver.TryResolve(
                        candidate.collider,
                        out ICombatTargetRuntime2D targetRuntime))
                {
                    continue;
                }

                EntityId candidateEntityId = targetRuntime.EntityId;

                // Skips the attacker itself and any faction the source may not damage.
                if (candidateEntityId == attack.SourceEntityId
                    || !CreatureFactionRelations.CanDamage(
                        attack.SourceFaction,
                        targetRuntime.Faction))
                {
                    continue;
                }

                // Non-neutral targets count only if they are the attack's intended target, so the
                // projectile passes through other enemies. Neutral targets can be hit by either
                // side.
                if (targetRuntime.Faction != CreatureFaction.Neutral
                    && candidateEntityId != attack.IntendedTargetId)
                {
                    continue;
                }

                nearestIndex = i;
                nearestDistance = candidate.distance;
                targetEntityId = candidateEntityId;
            }

            return nearestIndex;
        }

        /// <summary>
        /// A full buffer may mean results were cut off, so the buffer is doubled and the cast
        /// repeated until the count is below capacity. Example: 8 hits in an 8-slot buffer lead to
        /// a recast with 16 slots.
        /// </summary>
        private int CapsuleCastWithGrowth(
            Vector2 origin,
            Vector2 capsuleSize,
            Vector2 direction,
            float movementDistance)
        {
            while (true)
            {
                int count = Physics2D.CapsuleCast(
                    origin,
                    capsuleSize,
                    CapsuleDirection2D.Horizontal,
                    _flightAngleDegrees,
                    direction,
                    _contactFilter,
                    _castResults,
                    movementDistance);

                if (count < _castResults.Length)
                {
                    return count;
                }

                int oldLength = _castResults.Length;
                // checked makes an overflowing size throw instead of wrapping to a negative
                // length.
                int newLength = checked(oldLength * 2);
                Array.Resize(ref _castResults, newLength);
            }
        }

        /// <summary>
        /// Throws outside Flying, so every path into the dissolve is entered at most once per
        /// launch.
        /// </summary>
        private void BeginDissolve()
        {
            if (State != HomingProjectileRuntimeState.Flying)
            {
                throw new InvalidOperationException(
                    "Dissolve можно начать только из Flying состояния.");
            }

            // Flight sound stops before the state change, even when the dissolve then completes
            // instantly.
            _soundPresentation?.StopFlight();
            State = HomingProjectileRuntimeState.Dissolving;
            _presentation.BeginDissolve();

            // A zero dissolve duration completes inside BeginDissolve, so the projectile goes
            // straight from Flying to Completed in one call.
            if (_presentation.IsDissolveCompleted)
            {
                State = HomingProjectileRuntimeState.Completed;
            }
        }

        private void ApplyPresentation(
            WorldPosition2D position,
            float angleDegrees)
        {
            // The current Z is kept so the depth set on the object is not overwritten by 2D
            // positions.
            float z = transform.position.z;
            transform.SetPositionAndRotation(
                new Vector3(position.X, position.Y, z),
                Quaternion.Euler(0.0f, 0.0f, angleDegrees));
        }

        private void ApplyPosition()
        {
            float z = transform.position.z;
            transform.position = new Vector3(
                _position.X,
                _position.Y,
                z);
        }

        private void ApplyRotation()
        {
            transform.rotation = Quaternion.Euler(
                0.0f,
                0.0f,
                _flightAngleDegrees);
        }

        private static float CalculateFlightAngleDegrees(
            AimDirection2D direction)
        {
            // Example: direction (0, 1) gives 90 degrees and (-1, 0) gives 180.
            return Mathf.Atan2(direction.Y, direction.X) * Mathf.Rad2Deg;
        }

        private static ContactFilter2D CreateContactFilter(
            CreatureFaction sourceFaction)
        {
            LayerMask mask;

            // Player shots cast against Enemy and DamageableObject layers and enemy shots against
            // Player and DamageableObject. Any other source faction throws, so a neutral source
            // cannot launch.
            switch (sourceFaction)
            {
                case CreatureFaction.Player:
                    mask = GameplayPhysicsLayers.GetRequiredMask(
                        "Enemy",
                        "DamageableObject");
                    break;

                case CreatureFaction.Enemy:
                    mask = GameplayPhysicsLayers.GetRequiredMask(
                        "Player",
                        "DamageableObject");
                    break;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(sourceFaction),
                        sourceFaction,
                        "Source faction homing projectile не поддерживается.");
            }

            ContactFilter2D filter = default;
            filter.SetLayerMask(mask);
            // Trigger colliders are ignored by the cast.
            filter.useTriggers = false;
            return filter;
        }

        /// <summary>
        /// Returns false when not flying, when the projectile is neutral or when it belongs to the
        /// interceptor's faction. It throws on a neutral interceptor or on an empty capability set.
        /// </summary>
        internal bool CanBeInterceptedBy(
            CreatureFaction interceptorFaction,
            ProjectileInterceptionCapabilities requiredCapabilities)
        {
            EnsureActive();

            if (State != HomingProjectileRuntimeState.Flying)
            {
                return false;
            }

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

            CreatureFaction projectileFaction = _launchData.Attack.SourceFaction;

            if (projectileFaction == CreatureFaction.Neutral ||
                projectileFaction == interceptorFaction)
            {
                return false;
            }

            // Every required flag must be present. Example: capabilities A|B satisfy a requirement
            // of A, but not A|C.
            return (_launchData.InterceptionCapabilities & requiredCapabilities) ==
                requiredCapabilities;
        }

        internal bool IntersectsAxisAlignedBox(
            WorldPosition2D center,
            float width,
            float height)
        {
            EnsureActive();

            if (State != HomingProjectileRuntimeState.Flying)
            {
                return false;
            }

            return ProjectileInterceptionGeometry2D
                .IntersectsCapsuleWithAxisAlignedBox(
                    _position,
                    _launchData.ProjectileLength,
                    _launchData.ProjectileRadius,
                    _flightAngleDegrees,
                    center,
                    width,
                    height);
        }

        /// <summary>
        /// Unlike the query methods, this throws outside Flying rather than returning quietly.
        /// </summary>
        internal void Intercept()
        {
            EnsureActive();

            if (State != HomingProjectileRuntimeState.Flying)
            {
                throw new InvalidOperationException(
                    "Перехват homing projectile возможен только в Flying состоянии.");
            }

            BeginDissolve();
        }

        /// <summary>
        /// All three checks guard against calls on a pooled or half-reset object; any one failing
        /// throws.
        /// </summary>
        private void EnsureActive()
        {
            if (!_isActive
                || !_launchData.IsInitialized
                || State == HomingProjectileRuntimeState.Inactive)
            {
                throw new InvalidOperationException(
                    "Homing projectile не находится в активном lifecycle.");
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0.0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Fixed delta time должен быть конечным и неотрицательным.");
            }
        }
    }
}
