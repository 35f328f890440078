/*
 * Drives one pooled, physically thrown explosive through the states Inactive, Physical,
 * PostDetonation and Completed. Launch shapes the capsule collider and sets up the Dynamic
 * Rigidbody2D from launch data, so Unity physics carries the throw. FixedTick then counts the fuse
 * down. Once IsFuseExpired is true, the owner must call EnterPostDetonation and then
 * StartPostDetonationPresentation. ResetForPool puts everything back to Inactive using transform,
 * body and collider values that CapturePoolDefaults recorded once. ValidateConfiguration checks
 * component wiring, body settings, the layer collision matrix and global gravity, both before
 * defaults are captured and again before every launch.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Space;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Unity.Physics;
using Raid.Unity.Audio;
using UnityEngine;

namespace Raid.Gameplay.Unity.Explosions
{
    /// <summary>
    /// Physical hand-thrown explosive projectile.
    ///
    /// Ballistic throwing dynamics execute in Dynamic Rigidbody2D. The runtime owns reusable
    /// per-emission state.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Rigidbody2D))]
    [RequireComponent(typeof(CapsuleCollider2D))]
    public sealed class ExplosiveProjectileRuntime2D : MonoBehaviour
    {
        /// <summary>
        /// A fuse counts as expired at or below this value, so a tiny positive remainder left by
        /// float subtraction still triggers detonation.
        /// </summary>
        private const float FuseExpirationEpsilon = 0.0001f;
        /// <summary>
        /// ValidateGlobalGravity uses this tolerance twice: horizontal gravity must lie within it
        /// of zero, and vertical gravity must lie below its negative.
        /// </summary>
        private const float GravityEpsilon = 0.0001f;
        /// <summary>
        /// ValidateConfiguration rejects any linear damping whose magnitude is above this value.
        /// </summary>
        private const float LinearDampingEpsilon = 0.0001f;

        [SerializeField]
        private Rigidbody2D _rigidbody;

        [SerializeField]
        private ExplosiveProjectilePresentation2D _presentation;

        [SerializeField]
        private ExplosiveProjectileSoundPresentation2D _soundPresentation;

        [SerializeField]
        private CapsuleCollider2D _collider;

        /// <summary>
        /// Created once in CapturePoolDefaults from the collider and the OneWayPlatform layer
        /// index. It is updated every physical step and restored on detonation and on pool reset.
        /// </summary>
        private OneWayPlatformCollisionController2D _oneWayPlatformCollisionController;

        /// <summary>
        /// Local transform values recorded by CapturePoolDefaults; ResetForPool writes them back
        /// after each use.
        /// </summary>
        private Vector3 _initialLocalPosition;
        private Quaternion _initialLocalRotation;
        private Vector3 _initialLocalScale;

        /// <summary>
        /// Body and collider settings recorded with the transform, so ResetForPool can undo what
        /// Launch and EnterPostDetonation change.
        /// </summary>
        private float _initialGravityScale;
        private bool _initialRigidbodySimulated;

        private bool _initialColliderEnabled;
        private Vector2 _initialColliderOffset;
        private Vector2 _initialColliderSize;
        private CapsuleDirection2D _initialColliderDirection;

        /// <summary>
        /// Copy of the current launch's data. Detonation reads it later, and ResetForPool sets it
        /// back to default.
        /// </summary>
        private ExplosiveProjectileLaunchData2D _launchData;
        /// <summary>
        /// Seconds of fuse left. Launch sets it from FuseDuration, FixedTick lowers it and clamps
        /// it at zero, and detonation and reset zero it.
        /// </summary>
        private float _remainingFuseDuration;

        /// <summary>
        /// Makes CapturePoolDefaults run its body only once per instance.
        /// </summary>
        private bool _poolDefaultsCaptured;
        private bool _isActive;
        private ExplosiveProjectileRuntimeState _state;
        /// <summary>
        /// Only StartPostDetonationPresentation sets this. FixedTick throws in PostDetonation while
        /// it is false, so both post-detonation calls must happen before the next tick.
        /// </summary>
        private bool _postDetonationPresentationStarted;

        public bool IsActive => _isActive;

        public ExplosiveProjectileLaunchData2D LaunchData => _launchData;

        public float RemainingFuseDuration => _remainingFuseDuration;

        public WorldPosition2D Position
        {
            get
            {
                // Uses the body's position when a Rigidbody2D is assigned, and otherwise the
                // transform's x and y.
                Vector2 position = _rigidbody != null
                    ? _rigidbody.position
                    : new Vector2(transform.position.x, transform.position.y);

                return new WorldPosition2D(position.x, position.y);
            }
        }

        public ExplosiveProjectileRuntimeState State => _state;

        /// <summary>
        /// Because this requires the Physical state, it turns false as soon as EnterPostDetonation
        /// changes the state, so the same fuse cannot trigger twice.
        /// </summary>
        internal bool IsFuseExpired =>
            _state == ExplosiveProjectileRuntimeState.Physical &&
            _remainingFuseDuration <= FuseExpirationEpsilon;

        /// <summary>
        /// Throws InvalidOperationException at the first failed check. Order: components present,
        /// body on this object and owning the collider, collider not a trigger, body Dynamic with
        /// zero damping and Continuous detection, presentation present, then the sub-checks, layers
        /// and gravity. The sound presentation is optional.
        /// </summary>
        public void ValidateConfiguration()
        {
            if (_rigidbody == null)
                throw new InvalidOperationException(
                    "ExplosiveProjectileRuntime2D не содержит Rigidbody2D.");

            if (_collider == null)
                throw new InvalidOperationException(
                    "ExplosiveProjectileRuntime2D не содержит CapsuleCollider2D.");

            if (_rigidbody.gameObject != gameObject)
                throw new InvalidOperationException(
                    "Explosive Rigidbody2D должен находиться на runtime root.");

            if (_collider.attachedRigidbody != _rigidbody)
                throw new InvalidOperationException(
                    "Explosive CapsuleCollider2D должен принадлежать runtime Rigidbody2D.");

            if (_collider.isTrigger)
                throw new InvalidOperationException(
                    "Explosive CapsuleCollider2D не должен быть trigger.");

            if (_rigidbody.bodyType != RigidbodyType2D.Dynamic)
                throw new InvalidOperationException(
                    "Explosive Rigidbody2D должен быть Dynamic.");

            if (_rigidbody.bodyType != RigidbodyType2D.Dynamic)
                throw new InvalidOperationException(
                    "Explosive Rigidbody2D должен быть Dynamic.");

            // Damping must be zero because the velocity and gravity in the launch data describe
            // drag-free flight.
            if (Mathf.Abs(_rigidbody.linearDamping) > LinearDampingEpsilon)
                throw new InvalidOperationException(
                    "Explosive Rigidbody2D должен иметь Linear Damping = 0, " +
                    "поскольку ballistic solver не моделирует сопротивление движению.");

            // Continuous detection lets a fast throw collide with thin geometry it would otherwise
            // pass through between physics steps.
            if (_rigidbody.collisionDetectionMode != CollisionDetectionMode2D.Continuous)
                throw new InvalidOperationException(
                    "Explosive Rigidbody2D должен использовать Continuous collision detection.");

            if (_rigidbody.collisionDetectionMode != CollisionDetectionMode2D.Continuous)
                throw new InvalidOperationException(
                    "Explosive Rigidbody2D должен использовать Continuous collision detection.");

            if (_presentation == null)
                throw new InvalidOperationException(
                    "ExplosiveProjectileRuntime2D не содержит ExplosiveProjectilePresentation2D.");

            _presentation.ValidateConfiguration();
            // The sound presentation is optional; when it is null, its check is skipped.
            _soundPresentation?.ValidateConfiguration(transform);

            ValidateCollisionProfile();
            ValidateGlobalGravity();
        }

        /// <summary>
        /// Validation runs before anything is recorded, so a misconfigured instance throws and
        /// leaves the captured flag false. Values are whatever the instance holds at that moment;
        /// CreateInstance calls this right after instantiation.
        /// </summary>
        internal void CapturePoolDefaults()
        {
            if (_poolDefaultsCaptured)
                return;

            ValidateConfiguration();
            _presentation.CaptureDefaults();

            _initialLocalPosition = transform.localPosition;
            _initialLocalRotation = transform.localRotation;
            _initialLocalScale = transform.localScale;

            _initialGravityScale = _rigidbody.gravityScale;
            _initialRigidbodySimulated = _rigidbody.simulated;

            _initialColliderEnabled = _collider.enabled;
            _initialColliderOffset = _collider.offset;
            _initialColliderSize = _collider.size;
            _initialColliderDirection = _collider.direction;
            // The controller receives the collider and the OneWayPlatform layer; FixedTick updates
            // it during flight, and detonation and reset restore it.
            int oneWayLayer = GameplayPhysicsLayers.GetRequiredLayer("OneWayPlatform");
            _oneWayPlatformCollisionController = new OneWayPlatformCollisionController2D(_collider, oneWayLayer);
            _poolDefaultsCaptured = true;
        }

        /// <summary>
        /// Preconditions: the instance is not already launched, the data is initialized, and a
        /// sound service is given. Validation runs again on every launch, and all checks come
        /// before any state changes, so a throw leaves the instance inactive and untouched.
        /// </summary>
        internal void Launch(in ExplosiveProjectileLaunchData2D launchData, ISceneSoundService soundService)
        {
            if (_isActive)
                throw new InvalidOperationException(
                    "Explosive projectile уже находится в активном запуске.");

            if (!launchData.IsInitialized)
                throw new ArgumentException(
                    "Launch data должны быть инициализированы.",
                    nameof(launchData));
            if (soundService == null)
                throw new ArgumentNullException(nameof(soundService));

            if (!_poolDefaultsCaptured)
                CapturePoolDefaults();

            ValidateConfiguration();

            ProjectileMotion2D motion = launchData.Motion;
            // Turns the requested gravity into a multiplier of global gravity. Example: global y =
            // -9.81 and requested gravity 19.62 give scale 19.62 / 9.81 = 2.
            float gravityScale = CalculateGravityScale(motion.Gravity);
            LinearVelocity2D velocity = motion.InitialVelocity;
            // Points the body along its initial velocity in degrees. Velocity (3, 3) gives 45;
            // velocity (-4, 0) gives 180.
            float projectileRotation =
                Mathf.Atan2(
                    velocity.Y,
                    velocity.X)
                * Mathf.Rad2Deg;

            _launchData = launchData;
            _remainingFuseDuration = launchData.FuseDuration;

            // The capsule lies along the body's local x axis, so it lines up with the rotation set
            // below. Example: length 0.6 and radius 0.1 give size (0.6, 0.2).
            _collider.direction = CapsuleDirection2D.Horizontal;
            _collider.offset = Vector2.zero;
            _collider.size = new Vector2(
                launchData.ProjectileLength,
                launchData.ProjectileRadius * 2f);
            _collider.enabled = true;

            _rigidbody.gravityScale = gravityScale;
            _rigidbody.position = new Vector2(
                launchData.SpawnPosition.X,
                launchData.SpawnPosition.Y);

            _rigidbody.rotation = projectileRotation;
            _rigidbody.linearVelocity = new Vector2(
                velocity.X,
                velocity.Y);
            // Clears any spin so that only the launch velocity and gravity drive the flight.
            _rigidbody.angularVelocity = 0f;
            _rigidbody.simulated = true;

            // Activity flags are set only after the body is fully set up; Physical is the only
            // state in which the fuse runs.
            _state = ExplosiveProjectileRuntimeState.Physical;
            _postDetonationPresentationStarted = false;
            _isActive = true;

            // The visual warning receives the fuse time and the blast radius; the sound fuse is
            // started only when a sound presentation exists.
            _presentation.PlayFuseWarning(
                launchData.FuseDuration,
                launchData.AreaDefinition.Radius);
            _soundPresentation?.BeginFuse(soundService, transform, launchData.FuseDuration);
        }

        /// <summary>
        /// Rejects NaN, infinite or negative deltas. This method never detonates: the caller must
        /// check IsFuseExpired afterwards. Example: 0.03 s left with 0.02 s steps leaves 0.01, then
        /// max(0, -0.01) = 0, which counts as expired.
        /// </summary>
        internal void FixedTick(float fixedDeltaTime)
        {
            EnsureActive();
            EnsureNonNegativeFinite(
                fixedDeltaTime,
                nameof(fixedDeltaTime));

            switch (_state)
            {
                case ExplosiveProjectileRuntimeState.Physical:
                    // A zero step in flight changes nothing, not even the one-way platform policy
                    // or the sound.
                    if (fixedDeltaTime <= 0f)
                        return;

                    _oneWayPlatformCollisionController.UpdatePolicy(fixedDeltaTime);
                    _remainingFuseDuration = Math.Max(
                        0f,
                        _remainingFuseDuration - fixedDeltaTime);
                    _soundPresentation?.TickFuse(fixedDeltaTime, _remainingFuseDuration);
                    return;

                // Waits until the detonation presentation reports completion, then marks the
                // explosive Completed so the owner can return it to the pool.
                case ExplosiveProjectileRuntimeState.PostDetonation:
                    if (!_postDetonationPresentationStarted)
                        throw new InvalidOperationException(
                            "Post-detonation runtime не содержит запущенный presentation.");

                    if (_presentation.IsDetonationCompleted)
                        _state = ExplosiveProjectileRuntimeState.Completed;
                    return;

                case ExplosiveProjectileRuntimeState.Completed:
                    return;

                // EnsureActive already throws for Inactive, so in practice this branch only
                // catches unexpected enum values.
                case ExplosiveProjectileRuntimeState.Inactive:
                default:
                    throw new InvalidOperationException(
                        "Активный explosive runtime находится в недопустимом состоянии.");
            }
        }

        /// <summary>
        /// Works in any state and captures defaults first if needed. Presentations and one-way
        /// contacts are reset first, then motion is stopped, body and collider settings are
        /// restored, and the transform comes last; all runtime fields end up back in the Inactive
        /// state.
        /// </summary>
        internal void ResetForPool()
        {
            if (!_poolDefaultsCaptured)
                CapturePoolDefaults();

            _soundPresentation?.ResetForReuse();
            _presentation.ResetForReuse();
            _oneWayPlatformCollisionController?.RestoreAll();

            _rigidbody.linearVelocity = Vector2.zero;
            _rigidbody.angularVelocity = 0f;

            _rigidbody.gravityScale = _initialGravityScale;
            _rigidbody.simulated = _initialRigidbodySimulated;

            _collider.enabled = _initialColliderEnabled;
            _collider.offset = _initialColliderOffset;
            _collider.size = _initialColliderSize;
            _collider.direction = _initialColliderDirection;

            transform.localPosition = _initialLocalPosition;
            transform.localRotation = _initialLocalRotation;
            transform.localScale = _initialLocalScale;

            // Clears launch data and fuse time so nothing carries over into the next launch.
            _launchData = default;
            _remainingFuseDuration = 0f;

            _state = ExplosiveProjectileRuntimeState.Inactive;
            _postDetonationPresentationStarted = false;
            _isActive = false;
        }

        /// <summary>
        /// The object must sit on the Explosive layer. Among the listed layers, it must collide
        /// only with World and OneWayPlatform, and must ignore itself plus the player, enemy,
        /// hazard and room-exit layers.
        /// </summary>
        private void ValidateCollisionProfile()
        {
            int expectedLayer = GameplayPhysicsLayers.GetRequiredLayer("Explosive");

            if (gameObject.layer != expectedLayer)
                throw new InvalidOperationException(
                    "Explosive projectile должен находиться на Physics2D layer 'Explosive'.");

            int worldLayer = GameplayPhysicsLayers.GetRequiredLayer("World");
            int oneWayPlatformLayer = GameplayPhysicsLayers.GetRequiredLayer("OneWayPlatform");
            int playerLayer = GameplayPhysicsLayers.GetRequiredLayer("Player");
            int playerDashLayer = GameplayPhysicsLayers.GetRequiredLayer("PlayerDash");
            int playerDamageLayer = GameplayPhysicsLayers.GetRequiredLayer("PlayerDamage");
            int enemyLayer = GameplayPhysicsLayers.GetRequiredLayer("Enemy");
            int enemyDamageLayer = GameplayPhysicsLayers.GetRequiredLayer("EnemyDamage");
            int enemyNoHitLayer = GameplayPhysicsLayers.GetRequiredLayer("EnemyNoHit");
            int hazardLayer = GameplayPhysicsLayers.GetRequiredLayer("Hazard");
            int roomExitLayer = GameplayPhysicsLayers.GetRequiredLayer("RoomExit");

            EnsureLayerCollision(expectedLayer, worldLayer, shouldCollide: true, "World");
            EnsureLayerCollision(expectedLayer, oneWayPlatformLayer, shouldCollide: true, "OneWayPlatform");
            EnsureLayerCollision(expectedLayer, expectedLayer, shouldCollide: false, "Explosive");
            EnsureLayerCollision(expectedLayer, playerLayer, shouldCollide: false, "Player");
            EnsureLayerCollision(expectedLayer, playerDashLayer, shouldCollide: false, "PlayerDash");
            EnsureLayerCollision(expectedLayer, playerDamageLayer, shouldCollide: false, "PlayerDamage");
            EnsureLayerCollision(expectedLayer, enemyLayer, shouldCollide: false, "Enemy");
            EnsureLayerCollision(expectedLayer, enemyDamageLayer, shouldCollide: false, "EnemyDamage");
            EnsureLayerCollision(expectedLayer, enemyNoHitLayer, shouldCollide: false, "EnemyNoHit");
            EnsureLayerCollision(expectedLayer, hazardLayer, shouldCollide: false, "Hazard");
            EnsureLayerCollision(expectedLayer, roomExitLayer, shouldCollide: false, "RoomExit");
        }

        /// <summary>
        /// Allowed only in Physical with an expired fuse. Stops the fuse sound, plays the
        /// detonation sound, restores one-way contacts, then halts and disables physics so the body
        /// stays at the blast point. Returns where the blast happened;
        /// StartPostDetonationPresentation must follow.
        /// </summary>
        internal WorldPosition2D EnterPostDetonation()
        {
            EnsureActive();

            if (_state != ExplosiveProjectileRuntimeState.Physical)
                throw new InvalidOperationException(
                    "Post-detonation можно начать только из Physical состояния.");

            if (!IsFuseExpired)
                throw new InvalidOperationException(
                    "Post-detonation нельзя начать до завершения fuse.");

            // The position is read before simulation is turned off.
            WorldPosition2D detonationPosition = Position;

            _soundPresentation?.StopFuse();
            _soundPresentation?.PlayDetonation();

            _oneWayPlatformCollisionController.RestoreAll();
            _rigidbody.linearVelocity = Vector2.zero;
            _rigidbody.angularVelocity = 0f;

            _collider.enabled = false;
            _rigidbody.simulated = false;

            _remainingFuseDuration = 0f;

            _presentation.PrepareDetonation();
            _state = ExplosiveProjectileRuntimeState.PostDetonation;
            _postDetonationPresentationStarted = false;

            return detonationPosition;
        }

        /// <summary>
        /// Runs at most once per detonation and sizes the effect by the area radius. If the
        /// presentation reports completion right away, the state jumps straight to Completed, so
        /// the owner can return the instance in the same tick.
        /// </summary>
        internal void StartPostDetonationPresentation()
        {
            EnsureActive();

            if (_state != ExplosiveProjectileRuntimeState.PostDetonation)
                throw new InvalidOperationException(
                    "Detonation presentation можно запустить только из PostDetonation состояния.");

            if (_postDetonationPresentationStarted)
                throw new InvalidOperationException(
                    "Detonation presentation уже запущен.");

            _presentation.PlayDetonation(_launchData.AreaDefinition.Radius);
            _postDetonationPresentationStarted = true;

            if (_presentation.IsDetonationCompleted)
                _state = ExplosiveProjectileRuntimeState.Completed;
        }
        /// <summary>
        /// Compares the physics matrix's ignore flag with the expected setting. Example:
        /// shouldCollide true with ignore false returns quietly; shouldCollide false with ignore
        /// false throws, naming both layers.
        /// </summary>
        private static void EnsureLayerCollision(
            int sourceLayer,
            int targetLayer,
            bool shouldCollide,
            string targetLayerName)
        {
            bool ignore =
                Physics2D.GetIgnoreLayerCollision(
                    sourceLayer,
                    targetLayer);

            if (shouldCollide
                    ? !ignore
                    : ignore)
                return;

            string sourceLayerName = LayerMask.LayerToName(sourceLayer);
            string expectation = shouldCollide
                ? "сталкиваться"
                : "игнорировать";

            throw new InvalidOperationException(
                "Explosive layer '" +
                sourceLayerName +
                "' должен " +
                expectation +
                " layer '" +
                targetLayerName +
                "'.");
        }

        /// <summary>
        /// Global gravity is checked first, so -gravity.y is a positive number above the tolerance
        /// and the division can neither fail nor flip sign.
        /// </summary>
        private static float CalculateGravityScale(float requestedGravity)
        {
            ValidateGlobalGravity();

            return requestedGravity / -Physics2D.gravity.y;
        }

        /// <summary>
        /// Gravity must point straight down because only gravityScale is adjusted per launch, and a
        /// scale cannot express a horizontal component.
        /// </summary>
        private static void ValidateGlobalGravity()
        {
            Vector2 gravity = Physics2D.gravity;

            if (Mathf.Abs(gravity.x) > GravityEpsilon)
                throw new InvalidOperationException(
                    "Physical explosive требует вертикальный Physics2D gravity vector.");

            if (gravity.y >= -GravityEpsilon)
                throw new InvalidOperationException(
                    "Physical explosive требует Physics2D gravity, направленную вниз.");
        }

        /// <summary>
        /// All three must hold: the active flag, initialized launch data, and a state other than
        /// Inactive.
        /// </summary>
        private void EnsureActive()
        {
            if (!_isActive ||
                !_launchData.IsInitialized ||
                _state == ExplosiveProjectileRuntimeState.Inactive)
                throw new InvalidOperationException(
                    "Explosive projectile не находится в активном runtime lifecycle.");
        }

        /// <summary>
        /// NaN is tested explicitly because NaN &lt; 0 is false, so the range test alone would let
        /// it pass.
        /// </summary>
        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
        }
    }
}
