/*
 * Moves a kinematic one-way platform along the straight segment between two stationary points by
 * setting Rigidbody2D.linearVelocity each fixed tick toward the position computed from a travelled
 * distance. BindSceneWorld validates the setup and captures the path; FixedTick and
 * UnbindSceneWorld throw if called before it. Loop mode cycles without end. TriggeredRoundTrip
 * mode waits for a player, found through CreatureColliderResolver2D, to land on the top surface,
 * and then makes one A-to-B-to-A trip. Alongside the applied velocity it publishes
 * SupportingVelocity for the next step, and it plays a loop sound only while the body moves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Unity.Audio;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Unity.SceneObjects;

namespace Raid.Gameplay.Unity.Platforms
{
    /// <summary>
    /// Динамическая one-way платформа, движущаяся между двумя stationary-точками.
    /// Компонент интегрирует платформу через Rigidbody2D.linearVelocity.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Rigidbody2D))]
    [RequireComponent(typeof(EdgeCollider2D))]
    [RequireComponent(typeof(PlatformEffector2D))]
    public sealed class MovingPlatformRuntime2D : SceneGameplayObject2D,
        ISceneWorldEntityRuntime,
        ISceneRuntimeFixedTickable,
        ISupportingBodyVelocityProvider2D,
        ISceneSoundEmitterOwner
    {
        /// <summary>
        /// This is the squared minimum distance between the path points. A value of 0.000001 means
        /// the points must be at least 0.001 units apart, which keeps the division in CapturePath
        /// away from zero.
        /// </summary>
        private const float MinimumPathSqrLength = 0.000001f;
        /// <summary>
        /// This is the squared speed below which the loop sound is stopped; 0.0001 corresponds to
        /// 0.01 units per second.
        /// </summary>
        private const float MinimumSoundVelocitySqrMagnitude = 0.0001f;

        [Header("Audio")]
        [SerializeField] private EntitySoundEmitter _soundEmitter;
        [SerializeField] private SceneLoopSoundPresentation2D _movementLoopSound;

        [Header("Physics")]
        [SerializeField] private Rigidbody2D _rigidbody;
        [SerializeField] private EdgeCollider2D _platformCollider;
        [SerializeField] private PlatformEffector2D _platformEffector;

        [Header("Path")]
        [SerializeField] private Transform _pointA;
        [SerializeField] private Transform _pointB;
        [SerializeField] private MovingPlatformMode _mode;
        [SerializeField, Min(0.01f)] private float _movementSpeed = 2.0f;

        /// <summary>
        /// Holds the Unity entity ids of player colliders currently standing on the top surface. It
        /// is filled only in TriggeredRoundTrip mode, and activation rearms once it empties.
        /// </summary>
        private readonly HashSet<EntityId> _standingPlayerColliderIds = new();

        private CreatureColliderResolver2D _colliderResolver;

        /// <summary>
        /// The path geometry is captured at bind time, so moving Point A or Point B afterwards has
        /// no effect until the next BindSceneWorld.
        /// </summary>
        private Vector2 _pointAPosition;
        private Vector2 _pathDirection;
        private float _pathLength;
        /// <summary>
        /// Distance travelled along the out-and-back route, from 0 up to twice the path length;
        /// values past the path length lie on the return leg.
        /// </summary>
        private float _travelDistance;
        /// <summary>
        /// These are the trigger states. Armed lets the next top-surface landing request a trip,
        /// pending means a request waits for the next FixedTick, and active means a trip is in
        /// progress.
        /// </summary>
        private bool _isTriggeredRoundTripActive;
        private bool _activationPending;
        private bool _activationArmed;
        private bool _isSceneWorldBound;

        /// <summary>
        /// Velocity planned for the next physics step, exposed through SupportingVelocity; it can
        /// differ from the velocity just applied to the body.
        /// </summary>
        private Vector2 _supportingVelocity;

        public EntitySoundEmitter SoundEmitter => _soundEmitter;

        public bool IsSceneWorldBound => _isSceneWorldBound;

        public Vector2 SupportingVelocity => _supportingVelocity;

        /// <summary>
        /// Инициализирует платформу для конкретной мировой сцены.
        /// </summary>
        public void BindSceneWorld(
            SceneWorld sceneWorld,
            GameplayRuntimeBindings runtimeBindings,
            IGameplayRuntimeInputSink runtimeInputs)
        {
            if (_isSceneWorldBound)
            {
                throw new InvalidOperationException("MovingPlatformRuntime2D уже связан с SceneWorld.");
            }

            if (sceneWorld is null)
            {
                throw new ArgumentNullException(nameof(sceneWorld));
            }

            if (runtimeBindings is null)
            {
                throw new ArgumentNullException(nameof(runtimeBindings));
            }

            if (runtimeInputs is null)
            {
                throw new ArgumentNullException(nameof(runtimeInputs));
            }

            // The configuration is checked against the platform's own scene before any runtime
            // state is set, so a failed bind leaves the component unbound.
            ValidateConfiguration(gameObject.scene);

            if (!_soundEmitter.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Sound emitter moving platform должен быть инициализирован до SceneWorld bind.");
            }

            _colliderResolver = new CreatureColliderResolver2D(runtimeBindings);

            CapturePath();

            _travelDistance = 0.0f;
            // In Loop mode the first step heads from A toward B at full speed, so supporting
            // bodies get that velocity before the first tick; a triggered platform starts at rest.
            _supportingVelocity = _mode == MovingPlatformMode.Loop
                ? _pathDirection * _movementSpeed
                : Vector2.zero;
            _isTriggeredRoundTripActive = false;
            _activationPending = false;
            // Armed from the start, so the first player landing after bind can request a trip.
            _activationArmed = true;

            _standingPlayerColliderIds.Clear();

            // Snaps the body to Point A with no velocity, matching the zero travel distance set
            // above.
            _rigidbody.position = _pointAPosition;
            _rigidbody.linearVelocity = Vector2.zero;
            _movementLoopSound.Stop();

            _isSceneWorldBound = true;
        }

        /// <summary>
        /// Очищает runtime-состояние платформы.
        /// </summary>
        public void UnbindSceneWorld()
        {
            // Throws unless bound. The body keeps its current position; only velocity, trigger
            // state and sound are cleared.
            EnsureSceneWorldBound();

            _movementLoopSound.Stop();
            _isSceneWorldBound = false;
            _activationPending = false;
            _isTriggeredRoundTripActive = false;
            _standingPlayerColliderIds.Clear();
            _activationArmed = true;
            _supportingVelocity = Vector2.zero;

            if (_rigidbody != null)
            {
                _rigidbody.linearVelocity = Vector2.zero;
            }

            _colliderResolver = null;
        }

        /// <summary>
        /// Обновляет платформу внутри fixed-update системы сцен.
        /// </summary>
        public void FixedTick(float fixedDeltaTime)
        {
            EnsureSceneWorldBound();
            // A negative, NaN or infinite step throws, while a zero step returns below without
            // moving the platform or touching the sound.
            EnsureNonNegativeFinite(fixedDeltaTime, nameof(fixedDeltaTime));

            if (fixedDeltaTime <= 0.0f)
            {
                return;
            }

            switch (_mode)
            {
                case MovingPlatformMode.Loop:
                    AdvanceLoop(fixedDeltaTime);
                    break;

                case MovingPlatformMode.TriggeredRoundTrip:
                    AdvanceTriggeredRoundTrip(fixedDeltaTime);
                    break;

                default:
                    // Modes are checked with Enum.IsDefined during configuration, and any other
                    // value reaching here throws.
                    throw new InvalidOperationException(
                        "Обнаружен неподдерживаемый режим moving platform.");
            }

            // The sound follows the velocity just set on the body, so a platform that is idle
            // waiting for a trigger stays silent.
            SynchronizeMovementSound();
        }

       /// <summary>
       /// Throws on the first broken rule. Body, edge collider and effector must sit on this
       /// object, the body must be simulated and kinematic so the velocity set each tick moves it,
       /// and the collider must be an enabled, non-trigger collider driven by a one-way effector.
       /// </summary>
       protected override void ValidateSceneObjectConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (_rigidbody == null)
            {
                throw new InvalidOperationException(
                    "MovingPlatformRuntime2D не содержит Rigidbody2D.");
            }

            if (_rigidbody.transform != transform)
            {
                throw new InvalidOperationException(
                    "Rigidbody2D moving platform должен находиться на PlatformBody.");
            }

            if (_rigidbody.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Rigidbody2D moving platform должен принадлежать ожидаемой сцене.");
            }

            if (!_rigidbody.simulated)
            {
                throw new InvalidOperationException(
                    "Rigidbody2D moving platform должен быть simulated.");
            }

            if (_rigidbody.bodyType != RigidbodyType2D.Kinematic)
            {
                throw new InvalidOperationException(
                    "Rigidbody2D moving platform должен иметь Body Type Kinematic.");
            }

            if (_platformCollider == null)
            {
                throw new InvalidOperationException(
                    "MovingPlatformRuntime2D не содержит EdgeCollider2D.");
            }

            if (_platformCollider.transform != transform)
            {
                throw new InvalidOperationException(
                    "EdgeCollider2D moving platform должен находиться на PlatformBody.");
            }

            if (_platformCollider.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "EdgeCollider2D moving platform должен принадлежать ожидаемой сцене.");
            }

            if (!_platformCollider.enabled)
            {
                throw new InvalidOperationException(
                    "EdgeCollider2D moving platform должен быть включён.");
            }

            if (_platformCollider.isTrigger)
            {
                throw new InvalidOperationException(
                    "EdgeCollider2D moving platform не должен быть trigger.");
            }

            if (!_platformCollider.usedByEffector)
            {
                throw new InvalidOperationException(
                    "EdgeCollider2D moving platform должен использовать PlatformEffector2D.");
            }

            if (_platformCollider.attachedRigidbody != _rigidbody)
            {
                throw new InvalidOperationException(
                    "EdgeCollider2D moving platform должен принадлежать указанному Rigidbody2D.");
            }

            if (_platformEffector == null)
            {
                throw new InvalidOperationException(
                    "MovingPlatformRuntime2D не содержит PlatformEffector2D.");
            }

            if (_platformEffector.transform != transform)
            {
                throw new InvalidOperationException(
                    "PlatformEffector2D moving platform должен находиться на PlatformBody.");
            }

            if (!_platformEffector.enabled)
            {
                throw new InvalidOperationException(
                    "PlatformEffector2D moving platform должен быть включён.");
            }

            if (!_platformEffector.useOneWay)
            {
                throw new InvalidOperationException(
                    "Moving platform должна сохранять one-way поведение.");
            }

            // The platform object must be on the layer resolved by the name OneWayPlatform.
            int oneWayPlatformLayer = GameplayPhysicsLayers.GetRequiredLayer(
                "OneWayPlatform");

            if (gameObject.layer != oneWayPlatformLayer)
            {
                throw new InvalidOperationException(
                    "Moving platform должна находиться на layer 'OneWayPlatform'.");
            }

            ValidatePathPoint(_pointA, nameof(_pointA), expectedScene);
            ValidatePathPoint(_pointB, nameof(_pointB), expectedScene);

            if (ReferenceEquals(_pointA, _pointB))
            {
                throw new InvalidOperationException(
                    "Point A и Point B moving platform должны быть разными объектами.");
            }

            // Point A, Point B and the platform must share one parent. Together with the
            // descendant check in ValidatePathPoint, this keeps the points from being carried
            // along by the platform's own motion.
            if (_pointA.parent != transform.parent ||
                _pointB.parent != transform.parent)
            {
                throw new InvalidOperationException(
                    "Point A, Point B и PlatformBody должны находиться под одним stationary root.");
            }

            Vector2 pointAPosition = _pointA.position;
            Vector2 pointBPosition = _pointB.position;

            EnsureFinite(pointAPosition, nameof(_pointA));
            EnsureFinite(pointBPosition, nameof(_pointB));

            // For example, points 0.0005 apart give a squared length of 0.00000025, which is below
            // the minimum, so they are rejected.
            if ((pointBPosition - pointAPosition).sqrMagnitude <
                MinimumPathSqrLength)
            {
                throw new InvalidOperationException(
                    "Point A и Point B moving platform должны находиться на ненулевом расстоянии.");
            }

            EnsurePositiveFinite(
                _movementSpeed,
                nameof(_movementSpeed));

            if (!Enum.IsDefined(typeof(MovingPlatformMode), _mode))
            {
                throw new InvalidOperationException(
                    "Moving platform содержит неподдерживаемый режим движения.");
            }
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            ObservePlayerStep(collision);
        }

        private void OnCollisionStay2D(Collision2D collision)
        {
            ObservePlayerStep(collision);
        }

        private void OnCollisionExit2D(Collision2D collision)
        {
            // Only triggered mode tracks standing players. Any collider leaving the platform is
            // removed by its id, and removing an id that was never added has no effect.
            if (_mode != MovingPlatformMode.TriggeredRoundTrip || collision is null)
            {
                return;
            }

            if (!TryGetOtherCollider(collision, out Collider2D otherCollider))
            {
                return;
            }

            _standingPlayerColliderIds.Remove(otherCollider.GetEntityId());

            // When the last standing player collider leaves, the next landing may request a trip
            // again.
            if (_standingPlayerColliderIds.Count == 0)
            {
                _activationArmed = true;
            }
        }

        /// <summary>
        /// Disabling drops a pending request, forgets standing players and halts the body, but
        /// leaves the trip flag and travel distance as they are, so an active trip is not cancelled
        /// here.
        /// </summary>
        private void OnDisable()
        {
            _movementLoopSound?.Stop();
            _activationPending = false;
            _standingPlayerColliderIds.Clear();
            _activationArmed = true;
            _supportingVelocity = Vector2.zero;

            if (_rigidbody != null)
            {
                _rigidbody.linearVelocity = Vector2.zero;
            }
        }

        /// <summary>
        /// In Loop mode the distance wraps modulo twice the path length, so the platform ping-pongs
        /// without end. With path length 3, speed 2 and a step of 0.5, distance 5.5 becomes 6.5 and
        /// wraps to 0.5, so the body is steered to 0.5 units from A.
        /// </summary>
        private void AdvanceLoop(float fixedDeltaTime)
        {
            float roundTripDistance = _pathLength * 2.0f;

            float nextTravelDistance = Mathf.Repeat(
                _travelDistance + (_movementSpeed * fixedDeltaTime),
                roundTripDistance);

            ApplyTravelVelocity(nextTravelDistance, fixedDeltaTime);
            _travelDistance = nextTravelDistance;

            // The supporting velocity previews the following step and averages across a turn. From
            // 2.5 to 3.5 on a path of length 3, both positions are 2.5 units from A, so the
            // previewed velocity is zero.
            float nextStepTravelDistance = Mathf.Repeat(
                _travelDistance + (_movementSpeed * fixedDeltaTime),
                roundTripDistance);

            _supportingVelocity = CalculatePlannedTravelVelocity(
                _travelDistance,
                nextStepTravelDistance,
                fixedDeltaTime);
        }

        /// <summary>
        /// In triggered mode a pending request is consumed on the next tick and starts a trip from
        /// distance zero, and while idle the body is held still. Requests that arrive during a trip
        /// are discarded, not queued.
        /// </summary>
        private void AdvanceTriggeredRoundTrip(float fixedDeltaTime)
        {
            if (!_isTriggeredRoundTripActive)
            {
                if (!_activationPending)
                {
                    _rigidbody.linearVelocity = Vector2.zero;
                    _supportingVelocity = Vector2.zero;
                    return;
                }

                _activationPending = false;
                _isTriggeredRoundTripActive = true;
                _travelDistance = 0.0f;
            }
            else
            {
                _activationPending = false;
            }

            float roundTripDistance = _pathLength * 2.0f;

            // The distance is clamped at the full out-and-back length instead of wrapping, so the
            // last step ends exactly on Point A.
            float nextTravelDistance = Mathf.Min(
                _travelDistance + (_movementSpeed * fixedDeltaTime),
                roundTripDistance);

            ApplyTravelVelocity(nextTravelDistance, fixedDeltaTime);
            _travelDistance = nextTravelDistance;

            // The trip is finished and the state returns to idle. The velocity applied in this
            // tick still carries the body onto Point A, and the next tick either zeroes it or
            // starts a new trip.
            if (_travelDistance >= roundTripDistance)
            {
                _travelDistance = 0.0f;
                _isTriggeredRoundTripActive = false;
                _activationPending = false;
                _supportingVelocity = Vector2.zero;
                return;
            }

            float nextStepTravelDistance = Mathf.Min(
                _travelDistance + (_movementSpeed * fixedDeltaTime),
                roundTripDistance);

            _supportingVelocity = CalculatePlannedTravelVelocity(
                _travelDistance,
                nextStepTravelDistance,
                fixedDeltaTime);
        }

        /// <summary>
        /// Computes the velocity between two route distances from the path formula alone,
        /// independent of where the body currently is.
        /// </summary>
        private Vector2 CalculatePlannedTravelVelocity(
            float currentTravelDistance,
            float nextTravelDistance,
            float fixedDeltaTime)
        {
            Vector2 currentPosition =
                GetPositionAtTravelDistance(currentTravelDistance);

            Vector2 nextPosition =
                GetPositionAtTravelDistance(nextTravelDistance);

            Vector2 velocity =
                (nextPosition - currentPosition) / fixedDeltaTime;

            EnsureFinite(velocity, "velocity");
            return velocity;
        }

        /// <summary>
        /// Steers from the body's actual position instead of the previous planned one, so drift is
        /// corrected within one step. For example, a body at 1.1 from A with a target of 1.5 and a
        /// step of 0.5 gets 0.8 units per second along the path.
        /// </summary>
        private void ApplyTravelVelocity(
            float nextTravelDistance,
            float fixedDeltaTime)
        {
            Vector2 currentPosition = _rigidbody.position;

            Vector2 nextPosition =
                GetPositionAtTravelDistance(nextTravelDistance);

            Vector2 velocity =
                (nextPosition - currentPosition) / fixedDeltaTime;

            EnsureFinite(velocity, "stepVelocity");
            _rigidbody.linearVelocity = velocity;
        }

        /// <summary>
        /// Maps a route distance to a point. Up to the path length it measures from A; beyond that
        /// it counts back from the far end. With length 3, distance 4 gives 6 - 4 = 2 units from A.
        /// The clamp keeps results on the segment.
        /// </summary>
        private Vector2 GetPositionAtTravelDistance(float travelDistance)
        {
            float roundTripDistance = _pathLength * 2.0f;

            float distanceFromPointA = travelDistance <= _pathLength
                ? travelDistance
                : roundTripDistance - travelDistance;

            distanceFromPointA = Mathf.Clamp(
                distanceFromPointA,
                0.0f,
                _pathLength);

            return _pointAPosition + (_pathDirection * distanceFromPointA);
        }

        /// <summary>
        /// Runs on collision enter and stay. A bound triggered platform records every resolved
        /// player touching its top surface. Only the first such landing while armed disarms, and it
        /// requests a trip only if none is running, so standing through a trip never starts
        /// another.
        /// </summary>
        private void ObservePlayerStep(Collision2D collision)
        {
            if (!_isSceneWorldBound ||
                _mode != MovingPlatformMode.TriggeredRoundTrip ||
                collision is null)
            {
                return;
            }

            if (!TryGetOtherCollider(collision, out Collider2D playerCollider))
            {
                return;
            }

            // The resolved gameplay entity id is discarded; the set is keyed by the collider's own
            // Unity entity id instead.
            if (!_colliderResolver.TryResolve(
                    playerCollider,
                    out _,
                    out CreatureFaction faction))
            {
                return;
            }

            if (faction != CreatureFaction.Player)
            {
                return;
            }

            if (!HasTopContact(collision, playerCollider))
            {
                return;
            }

            EntityId playerColliderId = playerCollider.GetEntityId();
            _standingPlayerColliderIds.Add(playerColliderId);

            if (!_activationArmed)
            {
                return;
            }

            _activationArmed = false;

            if (_isTriggeredRoundTripActive)
            {
                return;
            }

            _activationPending = true;
            // Announces the coming forward motion at full speed, so standing bodies already see it
            // before the trip's first tick.
            _supportingVelocity = _pathDirection * _movementSpeed;
        }

        /// <summary>
        /// Unity may report the platform's edge collider on either side of the pair, and the other
        /// side is returned. Pairs in which neither side is the edge collider give false.
        /// </summary>
        private bool TryGetOtherCollider(
            Collision2D collision,
            out Collider2D otherCollider)
        {
            otherCollider = null;

            if (collision.collider == _platformCollider)
            {
                otherCollider = collision.otherCollider;
                return otherCollider != null;
            }

            if (collision.otherCollider == _platformCollider)
            {
                otherCollider = collision.collider;
                return otherCollider != null;
            }

            return false;
        }

        /// <summary>
        /// Plays while the body's speed exceeds 0.01 units per second; the negated comparison also
        /// treats a NaN speed as stopped.
        /// </summary>
        private void SynchronizeMovementSound()
        {
            if (!(_rigidbody.linearVelocity.sqrMagnitude >
                MinimumSoundVelocitySqrMagnitude))
            {
                _movementLoopSound.Stop();
                return;
            }

            _movementLoopSound.EnsurePlaying(_soundEmitter);
        }

        /// <summary>
        /// Searches for an enabled contact between exactly these two colliders whose normal points
        /// toward the player, is at least as vertical as horizontal, and points up by at least the
        /// shared threshold. A player touching from below gets a downward normal and fails.
        /// </summary>
        private bool HasTopContact(
            Collision2D collision,
            Collider2D playerCollider)
        {
            Bounds playerBounds = playerCollider.bounds;

            for (int contactIndex = 0; contactIndex < collision.contactCount; contactIndex++)
            {
                ContactPoint2D contact = collision.GetContact(contactIndex);

                if (!contact.enabled)
                {
                    continue;
                }

                bool pairMatches =
                    (contact.collider == _platformCollider &&
                     contact.otherCollider == playerCollider) ||
                    (contact.collider == playerCollider &&
                     contact.otherCollider == _platformCollider);

                if (!pairMatches)
                {
                    continue;
                }

                Vector2 contactNormal = contact.normal;

                Vector2 playerCenter = new(
                    playerBounds.center.x,
                    playerBounds.center.y);

                // Contact normals may point either way. Flipping them toward the player's centre
                // makes an upward normal mean the player is above.
                if (Vector2.Dot(contactNormal, playerCenter - contact.point) < 0.0f)
                {
                    contactNormal = -contactNormal;
                }

                float horizontalMagnitude = Mathf.Abs(contactNormal.x);
                float verticalMagnitude = Mathf.Abs(contactNormal.y);

                // For example, a normal of (0.8, 0.6) is rejected as a side contact, while (0.3,
                // 0.95) goes on to the threshold test.
                if (!(verticalMagnitude >= horizontalMagnitude))
                {
                    continue;
                }

                if (contactNormal.y >= BodyContactProbe2D.ContactNormalThreshold)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stores Point A, the unit direction toward B and the segment length. The division relies
        /// on the minimum point spacing enforced in ValidateSceneObjectConfiguration.
        /// </summary>
        private void CapturePath()
        {
            _pointAPosition = _pointA.position;

            Vector2 pathVector = (Vector2)_pointB.position - _pointAPosition;
            _pathLength = pathVector.magnitude;
            _pathDirection = pathVector / _pathLength;
        }

        /// <summary>
        /// Each point must exist, be in the expected scene, and be neither the platform's transform
        /// nor one of its descendants, since the path must not move with the body.
        /// </summary>
        private void ValidatePathPoint(
            Transform point,
            string fieldName,
            UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (point == null)
            {
                throw new InvalidOperationException(
                    "Moving platform не содержит ссылку '" +
                    fieldName +
                    "'.");
            }

            if (point.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Точка '" +
                    fieldName +
                    "' moving platform должна принадлежать ожидаемой сцене.");
            }

            if (ReferenceEquals(point, transform) ||
                point.IsChildOf(transform))
            {
                throw new InvalidOperationException(
                    "Точка '" +
                    fieldName +
                    "' moving platform не должна двигаться вместе с PlatformBody.");
            }
        }

        private void EnsureSceneWorldBound()
        {
            if (!_isSceneWorldBound)
            {
                throw new InvalidOperationException(
                    "MovingPlatformRuntime2D не связан с SceneWorld.");
            }
        }

        private static void EnsurePositiveFinite(
            float value,
            string fieldName)
        {
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value <= 0.0f)
            {
                throw new InvalidOperationException(
                    "Параметр '" +
                    fieldName +
                    "' moving platform должен быть конечным и положительным.");
            }
        }

        private static void EnsureNonNegativeFinite(
            float value,
            string fieldName)
        {
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value < 0.0f)
            {
                throw new InvalidOperationException(
                    "Параметр '" +
                    fieldName +
                    "' moving platform должен быть конечным и неотрицательным.");
            }
        }

        private static void EnsureFinite(
            Vector2 value,
            string fieldName)
        {
            if (float.IsNaN(value.x) ||
                float.IsInfinity(value.x) ||
                float.IsNaN(value.y) ||
                float.IsInfinity(value.y))
            {
                throw new InvalidOperationException(
                    "Позиция '" +
                    fieldName +
                    "' moving platform должна быть конечной.");
            }
        }
    }
}
