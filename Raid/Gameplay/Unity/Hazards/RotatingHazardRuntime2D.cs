/*
 * Drives a kinematic 2D hazard that spins at a set angular speed and reports hits on player
 * creatures to the gameplay input sink. BindSceneWorld first validates the scene setup. It then
 * stores the input sink and a collider resolver and records the starting angles. From then on the
 * scene runtime calls FixedTick each physics step, which advances the angle through MoveRotation
 * and keeps the loop sound in step with the speed. Trigger callbacks track which player colliders
 * overlap the damage trigger and send hit observations for one chosen collider, while LateUpdate
 * counter-rotates a child visual so it keeps its bind-time orientation. UnbindSceneWorld stops the
 * sound and drops contacts and references.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Unity.Audio;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Unity.SceneObjects;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Hazards
{
    /// <summary>
    /// Ротирующий препятствие, или же, если хотите, вертушка смерти
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Rigidbody2D))]
    public sealed class RotatingHazardRuntime2D
        : SceneGameplayObject2D,
          ISceneWorldEntityRuntime,
          ISceneRuntimeFixedTickable,
          ISceneSoundEmitterOwner
    {
        /// <summary>
        /// Speeds at or below this many degrees per second count as stationary, so the rotation
        /// loop is stopped instead of played.
        /// </summary>
        private const float MinimumSoundAngularSpeed = 0.001f;

        /// <summary>
        /// Squared distance, 0.001 units, that the damage trigger's centre must reach from the
        /// pivot; ValidateOrbitRadius checks it.
        /// </summary>
        private const float MinimumOrbitSqrRadius = 0.000001f;
        /// <summary>
        /// If the player's centre is within 0.001 units of the trigger's centre, the direction is
        /// too short to use and GetHitDirection falls back to straight up.
        /// </summary>
        private const float MinimumHitDirectionSqrMagnitude = 0.000001f;
        /// <summary>
        /// The fixed visual's local position may be at most 0.001 units from the root pivot,
        /// because it is counter-rotated about its own origin.
        /// </summary>
        private const float MaximumFixedVisualPivotSqrOffset = 0.000001f;

        [Header("Audio")]
        [SerializeField]
        private EntitySoundEmitter _soundEmitter;

        [SerializeField]
        private SceneLoopSoundPresentation2D _rotationLoopSound;

        [Header("Physics")]
        [SerializeField]
        private Rigidbody2D _rigidbody;

        [SerializeField]
        private CircleCollider2D _damageTrigger;

        [Header("Visual")]
        [SerializeField]
        private Transform _fixedVisual;

        /// <summary>
        /// Signed degrees per second, where the sign sets the spin direction; it must be finite but
        /// is not clamped.
        /// </summary>
        [Header("Motion")]
        [SerializeField]
        private float _angularSpeedDegrees = 90f;

        [Header("Damage")]
        [SerializeField, Min(0f)]
        private float _damage = 10f;

        [SerializeField, Min(0f)]
        private float _baseKnockbackVelocity = 8f;

        [SerializeField, Min(0f)]
        private float _hitStunDuration = 0.2f;

        /// <summary>
        /// Player colliders currently inside the damage trigger; enter and stay add to it, exit
        /// removes from it, and bind, unbind and disable clear it.
        /// </summary>
        private readonly HashSet<Collider2D> _overlappingPlayerColliders =
            new HashSet<Collider2D>();

        private IGameplayRuntimeInputSink? _runtimeInputs;
        private CreatureColliderResolver2D? _colliderResolver;
        /// <summary>
        /// The one overlapping player collider whose contacts produce hits; the others are only
        /// tracked so that one of them can take over when it leaves.
        /// </summary>
        private Collider2D? _primaryPlayerCollider;

        /// <summary>
        /// Root and visual local rotations captured at bind, the reference that
        /// ApplyFixedVisualRotation measures the root's turn against.
        /// </summary>
        private Quaternion _rootLocalRotationAtBind;
        private Quaternion _fixedVisualLocalRotationAtBind;

        /// <summary>
        /// Target body angle in degrees, seeded from the body's rotation at bind and kept in [-180,
        /// 180) by NormalizeAngle.
        /// </summary>
        private float _currentRotation;
        private bool _isSceneWorldBound;

        public EntitySoundEmitter SoundEmitter => _soundEmitter;
        public bool IsSceneWorldBound => _isSceneWorldBound;

        public void BindSceneWorld(
            SceneWorld sceneWorld,
            GameplayRuntimeBindings runtimeBindings,
            IGameplayRuntimeInputSink runtimeInputs)
        {
            if (_isSceneWorldBound)
            {
                throw new InvalidOperationException(
                    $"{nameof(RotatingHazardRuntime2D)} уже связан с SceneWorld.");
            }

            if (sceneWorld == null) throw new ArgumentNullException(nameof(sceneWorld));
            if (runtimeBindings == null) throw new ArgumentNullException(nameof(runtimeBindings));
            if (runtimeInputs == null) throw new ArgumentNullException(nameof(runtimeInputs));

            // Validation runs before any field is assigned, so a misconfigured object throws and
            // stays unbound.
            ValidateConfiguration(gameObject.scene);
            if (!_soundEmitter.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Sound emitter rotating hazard должен быть инициализирован до SceneWorld bind.");
            }

            _runtimeInputs = runtimeInputs;
            _colliderResolver = new CreatureColliderResolver2D(runtimeBindings);
            // Starting from the body's present angle lets the first FixedTick continue the spin
            // instead of snapping to zero.
            _currentRotation = _rigidbody.rotation;

            CaptureFixedVisualRotation();
            ClearContacts();
            // The loop is stopped before the bound flag is set and then restarted only if the
            // speed is above the sound threshold.
            _rotationLoopSound.Stop();
            _isSceneWorldBound = true;
            SynchronizeRotationSound();
        }

        /// <summary>
        /// Called at bind and on every FixedTick, so a speed changed at runtime starts or stops the
        /// loop on the next step.
        /// </summary>
        private void SynchronizeRotationSound()
        {
            if (Mathf.Abs(_angularSpeedDegrees) <= MinimumSoundAngularSpeed)
            {
                _rotationLoopSound.Stop();
                return;
            }

            _rotationLoopSound.EnsurePlaying(_soundEmitter);
        }

        public void UnbindSceneWorld()
        {
            // Throws when not bound, so unbinding twice is an error rather than a no-op.
            EnsureSceneWorldBound();

            _rotationLoopSound.Stop();
            // Clearing the flag first makes TryResolvePlayer reject any trigger callback from here
            // on.
            _isSceneWorldBound = false;

            ClearContacts();

            _colliderResolver = null;
            _runtimeInputs = null;
        }

        public void FixedTick(float fixedDeltaTime)
        {
            EnsureSceneWorldBound();
            // A negative or non-finite step throws here before the angle is touched.
            EnsureNonNegativeFinite(fixedDeltaTime, nameof(fixedDeltaTime));

            // Example: at 90 degrees per second and a 0.02 s step the angle grows by 1.8 degrees,
            // so 179 becomes 180.8, which NormalizeAngle wraps to -179.2.
            _currentRotation += _angularSpeedDegrees * fixedDeltaTime;
            _currentRotation = NormalizeAngle(_currentRotation);

            // MoveRotation is used because the body is kinematic. It lets physics sweep the
            // trigger through the step instead of teleporting it.
            // The target is taken as the body's angle plus the shortest turn to the wrapped angle,
            // so wrapping never makes the body sweep back a full turn.
            var bodyRotation = _rigidbody.rotation;
            // Example: if the body reports 540 and the wrapped target is -170, DeltaAngle returns
            // 10, so the body moves to 550 instead of turning back 710 degrees.
            _rigidbody.MoveRotation(bodyRotation + Mathf.DeltaAngle(bodyRotation, _currentRotation));
            SynchronizeRotationSound();
        }

        /// <summary>
        /// Does nothing while unbound; otherwise it counter-rotates the visual against the root's
        /// current angle.
        /// </summary>
        private void LateUpdate()
        {
            if (!_isSceneWorldBound)
            {
                return;
            }

            ApplyFixedVisualRotation();
        }

        /// <summary>
        /// Checks run in order and throw InvalidOperationException on the first broken rule. They
        /// cover a simulated, kinematic, rotation-unfrozen Rigidbody2D on the root, the fixed
        /// visual, and an enabled, active trigger owned by that body. They also need both objects
        /// on the Hazard layer, a finite speed, the sound parts, non-negative finite damage values
        /// and a non-zero orbit radius.
        /// </summary>
        protected override void ValidateSceneObjectConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (_rigidbody == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(RotatingHazardRuntime2D)} не содержит {nameof(Rigidbody2D)}.");
            }

            if (_rigidbody.transform != transform)
            {
                throw new InvalidOperationException(
                    $"{nameof(Rigidbody2D)} rotating hazard должен находиться на корневом GameObject.");
            }

            if (_rigidbody.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"{nameof(Rigidbody2D)} rotating hazard должен принадлежать ожидаемой сцене.");
            }

            if (!_rigidbody.simulated)
            {
                throw new InvalidOperationException(
                    $"{nameof(Rigidbody2D)} rotating hazard должен быть simulated.");
            }

            if (_rigidbody.bodyType != RigidbodyType2D.Kinematic)
            {
                throw new InvalidOperationException(
                    $"{nameof(Rigidbody2D)} rotating hazard должен иметь Body Type Kinematic.");
            }

            // FreezeRotation would stop the body from turning, so any set bit of it is rejected.
            if ((_rigidbody.constraints & RigidbodyConstraints2D.FreezeRotation) != 0)
            {
                throw new InvalidOperationException(
                    "Rotation rotating hazard не должна быть заморожена Rigidbody2D.");
            }

            ValidateFixedVisual(expectedScene);

            if (_damageTrigger == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(RotatingHazardRuntime2D)} не содержит damage trigger.");
            }

            if (_damageTrigger.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Damage trigger rotating hazard должен принадлежать ожидаемой сцене.");
            }

            if (!_damageTrigger.enabled || !_damageTrigger.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    "Damage trigger rotating hazard должен быть активен и включён.");
            }

            if (!_damageTrigger.isTrigger)
            {
                throw new InvalidOperationException(
                    "Damage collider rotating hazard должен работать как trigger.");
            }

            // The trigger must belong to this body so that the body's rotation carries it around
            // the pivot.
            if (_damageTrigger.attachedRigidbody != _rigidbody)
            {
                throw new InvalidOperationException(
                    "Damage trigger rotating hazard должен принадлежать указанному Rigidbody2D.");
            }

            var hazardLayer = GameplayPhysicsLayers.GetRequiredLayer("Hazard");

            if (gameObject.layer != hazardLayer)
            {
                throw new InvalidOperationException(
                    "Rotating hazard должен находиться на layer 'Hazard'.");
            }

            if (_damageTrigger.gameObject.layer != hazardLayer)
            {
                throw new InvalidOperationException(
                    "Damage trigger rotating hazard должен находиться на layer " +
                    "'Hazard'.");
            }

            EnsureFinite(_angularSpeedDegrees, nameof(_angularSpeedDegrees));

            if (_soundEmitter == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(RotatingHazardRuntime2D)} не содержит sound emitter.");
            }

            _soundEmitter.ValidateConfiguration(expectedScene, transform);

            if (_rotationLoopSound == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(RotatingHazardRuntime2D)} не содержит rotation loop sound.");
            }

            _rotationLoopSound.ValidateConfiguration(transform);

            // The Min attribute only limits inspector edits, so values set any other way are
            // checked here as well.
            EnsureNonNegativeFinite(_damage, nameof(_damage));
            EnsureNonNegativeFinite(
                _baseKnockbackVelocity,
                nameof(_baseKnockbackVelocity));
            EnsureNonNegativeFinite(
                _hitStunDuration,
                nameof(_hitStunDuration));

            ValidateOrbitRadius();
        }

        /// <summary>
        /// The first contact of a player collider registers it, and a repeated enter for a collider
        /// already in the set is ignored. Only the primary collider submits a hit.
        /// </summary>
        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!TryResolvePlayer(other, out var playerEntityId))
            {
                return;
            }

            if (!_overlappingPlayerColliders.Add(other))
            {
                return;
            }

            // When there is no primary yet, the entering collider takes the role and falls through
            // to submit at once.
            if (_primaryPlayerCollider == null)
            {
                _primaryPlayerCollider = other;
            }

            if (!ReferenceEquals(_primaryPlayerCollider, other))
            {
                return;
            }

            SubmitHitObservation(playerEntityId, other);
        }

        /// <summary>
        /// Unlike enter, this submits again on every physics step the primary stays inside, each
        /// time with a fresh attack id. The Add also picks up colliders that were dropped by
        /// ClearContacts while they still overlapped.
        /// </summary>
        private void OnTriggerStay2D(Collider2D other)
        {
            if (!TryResolvePlayer(other, out var playerEntityId))
            {
                return;
            }

            _overlappingPlayerColliders.Add(other);

            if (_primaryPlayerCollider == null)
            {
                _primaryPlayerCollider = other;
            }

            if (!ReferenceEquals(_primaryPlayerCollider, other))
            {
                return;
            }

            SubmitHitObservation(playerEntityId, other);
        }

        /// <summary>
        /// Runs even while unbound, so the set can still shrink. When the primary leaves, any
        /// remaining collider is promoted without a hit; its next stay callback submits one.
        /// </summary>
        private void OnTriggerExit2D(Collider2D other)
        {
            if (other == null)
            {
                return;
            }

            _overlappingPlayerColliders.Remove(other);

            if (!ReferenceEquals(_primaryPlayerCollider, other))
            {
                return;
            }

            _primaryPlayerCollider = FindNextPlayerCollider();
        }

        /// <summary>
        /// Trigger callbacks stop while disabled, so remembered contacts are dropped; the bound
        /// flag is left as it is.
        /// </summary>
        private void OnDisable()
        {
            _rotationLoopSound?.Stop();
            ClearContacts();
        }

        /// <summary>
        /// Returns false when unbound, for a null collider, when the resolver finds no creature, or
        /// when the creature is not in the Player faction.
        /// </summary>
        private bool TryResolvePlayer(
            Collider2D collider,
            out EntityId playerEntityId)
        {
            playerEntityId = default;

            if (!_isSceneWorldBound ||
                collider == null ||
                _colliderResolver == null)
            {
                return false;
            }

            if (!_colliderResolver.TryResolve(
                    collider,
                    out var creatureEntityId,
                    out var faction))
            {
                return false;
            }

            if (faction != CreatureFaction.Player)
            {
                return false;
            }

            playerEntityId = creatureEntityId;
            return true;
        }

        private void SubmitHitObservation(
            EntityId playerEntityId,
            Collider2D playerCollider)
        {
            var hitDirection = GetHitDirection(playerCollider);

            // Each hit gets a new random attack id; the hazard acts as the Neutral faction and
            // aims the payload at the player it touched.
            var attackPayload = new CreatureAttackPayload(
                new CreatureAttackId(Guid.NewGuid()),
                default,
                CreatureFaction.Neutral,
                playerEntityId,
                _damage,
                _baseKnockbackVelocity,
                false,
                _hitStunDuration);

            var hitObservation = new CreatureHitObservation(
                attackPayload,
                playerEntityId,
                hitDirection);

            // Callers reach this only after TryResolvePlayer succeeded, which needs the bound
            // state in which the sink is set.
            _runtimeInputs!.SubmitHitObservation(hitObservation);
        }

        /// <summary>
        /// The direction runs from the trigger centre to the player centre and is not normalised;
        /// for example, a trigger at (0, 0) and a player at (2, 1) give (2, 1).
        /// </summary>
        private CreatureHitDirection2D GetHitDirection(Collider2D playerCollider)
        {
            var hazardCenter = (Vector2)_damageTrigger.bounds.center;
            var playerCenter = (Vector2)playerCollider.bounds.center;
            var direction = playerCenter - hazardCenter;

            if (direction.sqrMagnitude < MinimumHitDirectionSqrMagnitude)
            {
                direction = Vector2.up;
            }

            return new CreatureHitDirection2D(direction.x, direction.y);
        }

        /// <summary>
        /// Relies on validation having confirmed that _fixedVisual exists.
        /// </summary>
        private void CaptureFixedVisualRotation()
        {
            _rootLocalRotationAtBind = transform.localRotation;
            _fixedVisualLocalRotationAtBind = _fixedVisual.localRotation;
        }

        /// <summary>
        /// The delta is the root's rotation relative to its bind rotation, and the visual gets the
        /// inverse of that ahead of its own bind rotation. Because the visual is a direct child,
        /// root times visual then equals the bind-time product. The visual therefore keeps its
        /// original orientation while the root spins.
        /// </summary>
        private void ApplyFixedVisualRotation()
        {
            var rootRotationDelta =
                Quaternion.Inverse(_rootLocalRotationAtBind) * transform.localRotation;

            _fixedVisual.localRotation =
                Quaternion.Inverse(rootRotationDelta) * _fixedVisualLocalRotationAtBind;
        }

        /// <summary>
        /// The visual must be a direct child sitting on the pivot; any offset would make it orbit
        /// while being counter-rotated.
        /// </summary>
        private void ValidateFixedVisual(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (_fixedVisual == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(RotatingHazardRuntime2D)} не содержит fixed visual.");
            }

            if (_fixedVisual == transform)
            {
                throw new InvalidOperationException(
                    "Fixed visual rotating hazard не должен совпадать с корневым Transform.");
            }

            if (_fixedVisual.parent != transform)
            {
                throw new InvalidOperationException(
                    "Fixed visual rotating hazard должен быть прямым дочерним объектом root.");
            }

            if (_fixedVisual.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Fixed visual rotating hazard должен принадлежать ожидаемой сцене.");
            }

            var localPosition = new Vector2(
                _fixedVisual.localPosition.x,
                _fixedVisual.localPosition.y);

            if (!IsFinite(localPosition.x) ||
                !IsFinite(localPosition.y) ||
                localPosition.sqrMagnitude > MaximumFixedVisualPivotSqrOffset)
            {
                throw new InvalidOperationException(
                    "Fixed visual rotating hazard должен находиться непосредственно в pivot. " +
                    "Визуальный offset следует задавать его дочернему SpriteRenderer.");
            }
        }

        /// <summary>
        /// Compares the world-space trigger centre with the body position; a trigger centred on the
        /// pivot would only turn in place.
        /// </summary>
        private void ValidateOrbitRadius()
        {
            var pivot = _rigidbody.position;
            var triggerCenter = (Vector2)_damageTrigger.bounds.center;
            var offset = triggerCenter - pivot;

            if (!IsFinite(offset.x) ||
                !IsFinite(offset.y) ||
                offset.sqrMagnitude < MinimumOrbitSqrRadius)
            {
                throw new InvalidOperationException(
                    "Damage trigger rotating hazard должен находиться на ненулевом " +
                    "расстоянии от pivot.");
            }
        }

        /// <summary>
        /// Returns the first collider, in set enumeration order, that Unity still treats as alive,
        /// or null when none remains; HashSet does not define that order.
        /// </summary>
        private Collider2D? FindNextPlayerCollider()
        {
            foreach (var collider in _overlappingPlayerColliders)
            {
                if (collider != null)
                {
                    return collider;
                }
            }

            return null;
        }

        /// <summary>
        /// Shared by bind, unbind and OnDisable.
        /// </summary>
        private void ClearContacts()
        {
            _overlappingPlayerColliders.Clear();
            _primaryPlayerCollider = null;
        }

        private void EnsureSceneWorldBound()
        {
            if (!_isSceneWorldBound)
            {
                throw new InvalidOperationException(
                    $"{nameof(RotatingHazardRuntime2D)} не связан с SceneWorld.");
            }
        }

        /// <summary>
        /// Maps any angle into [-180, 180); for example, 190 becomes Repeat(370, 360) - 180 = -170.
        /// </summary>
        private static float NormalizeAngle(float angle)
        {
            return Mathf.Repeat(angle + 180f, 360f) - 180f;
        }

        private static void EnsureNonNegativeFinite(float value, string fieldName)
        {
            if (!IsFinite(value) || value < 0f)
            {
                throw new InvalidOperationException(
                    $"Параметр '{fieldName}' rotating hazard должен быть конечным " +
                    "и неотрицательным.");
            }
        }

        private static void EnsureFinite(float value, string fieldName)
        {
            if (!IsFinite(value))
            {
                throw new InvalidOperationException(
                    $"Параметр '{fieldName}' rotating hazard должен быть конечным.");
            }
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
