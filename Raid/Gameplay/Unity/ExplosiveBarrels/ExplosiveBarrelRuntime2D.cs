/*
 * Connects an explosive barrel GameObject to its entity in the SceneWorld simulation and turns
 * simulation results into effects in the scene. The expected call order is: the sound emitter is
 * initialized first, then BindSceneWorld creates the entity and registers the barrel as a combat
 * target. FixedTick and Tick then run each frame, and UnbindSceneWorld removes everything. Each
 * FixedTick reads the simulation state: Triggered starts the fuse warning presentation, and a
 * detonation request for this entity starts the detonation. Detonation unregisters the combat
 * target, turns off physics, emits the area hit, plays a sound and plays the presentation. Tick
 * then marks when that presentation has finished. Other components, such as the detonation light,
 * poll HasDetonationStarted.
 */
using System;
using System.Collections.Generic;
using Raid.Application.Audio;
using Raid.Core.Results;
using Raid.Core.Space;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using Raid.Gameplay.ExplosiveBarrels;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Unity.Audio;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Unity.SceneObjects;
using UnityEngine;
using UnityEngine.SceneManagement;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.ExplosiveBarrels
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Rigidbody2D))]
    public sealed class ExplosiveBarrelRuntime2D :
        SceneGameplayObject2D,
        ISceneWorldEntityRuntime,
        ISceneRuntimeTickable,
        ISceneRuntimeFixedTickable,
        ISceneSoundEmitterOwner,
        ICombatTargetRuntime2D
    {
        [Header("Gameplay")]
        [Header("Physics")]
        [SerializeField] private MonoBehaviour _definitionProvider;
        [SerializeField] private Rigidbody2D _rigidbody;
        [SerializeField] private Collider2D _rootCollider;

        [Header("Presentation")]
        [SerializeField] private ExplosiveProjectilePresentation2D _presentation;

        [SerializeField] private AudioCueId _detonationSoundCue = AudioCueId.ExplosiveBarrelDetonation;
        [Header("Audio")]
        [SerializeField] private EntitySoundEmitter _soundEmitter;

        private SceneWorld _sceneWorld;
        private GameplayRuntimeBindings _runtimeBindings;
        private ExplosiveAreaHitEmitter2D _areaHitEmitter;

        private EntityId _entityId;
        private ExplosiveBarrelDefinition _definition;

        /// <summary>
        /// Set once the fuse warning has played. BeginDetonation requires it, so a Triggered state
        /// must be seen before any detonation.
        /// </summary>
        private bool _hasFuseWarningStarted;
        private bool _isSceneWorldBound;
        private bool _isCombatTargetBound;
        private bool _hasDetonationStarted;
        /// <summary>
        /// Becomes true once the detonation presentation reports that it has finished, either
        /// straight away in BeginDetonation or later in Tick.
        /// </summary>
        private bool _presentationCompleted;

        public bool IsSceneWorldBound => _isSceneWorldBound;

        /// <summary>
        /// IsSceneWorldBound alone is not enough here; the entity id must also be initialized.
        /// </summary>
        public bool IsInitialized => _isSceneWorldBound && _entityId.IsInitialized;

        public CreatureFaction Faction => CreatureFaction.Neutral;

        public Rigidbody2D Rigidbody => _rigidbody;

        public EntitySoundEmitter SoundEmitter => _soundEmitter;

        public bool HasDetonationStarted => _hasDetonationStarted;

        public bool IsPresentationCompleted => _presentationCompleted;

        /// <summary>
        /// Throws when the barrel is not bound, instead of returning a default id.
        /// </summary>
        public EntityId EntityId
        {
            get
            {
                EnsureSceneWorldBound();
                return _entityId;
            }
        }

        public void BindSceneWorld(
            SceneWorld sceneWorld,
            GameplayRuntimeBindings runtimeBindings,
            IGameplayRuntimeInputSink runtimeInputs)
        {
            if (_isSceneWorldBound)
            {
                throw new InvalidOperationException(
                    "ExplosiveBarrelRuntime2D уже связан с SceneWorld.");
            }

            if (sceneWorld == null)
                throw new ArgumentNullException(nameof(sceneWorld));

            if (runtimeBindings == null)
                throw new ArgumentNullException(nameof(runtimeBindings));

            if (runtimeInputs == null)
                throw new ArgumentNullException(nameof(runtimeInputs));

            // All validation runs before any field is changed or any entity is created, so a
            // configuration error leaves the component unbound.
            ValidateConfiguration(gameObject.scene);

            if (!_soundEmitter.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Sound emitter бочки должен быть инициализирован coordinator до SceneWorld bind.");
            }

            // The provider is resolved and validated again, and the definition used is this fresh
            // one, not the one created during validation.
            ExplosiveBarrelDefinition definition =
                ResolveDefinitionProvider(gameObject.scene)
                    .CreateDefinition();

            if (!definition.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Definition provider вернул неинициализированную barrel definition.");
            }

            // The presentation is reset before the simulation entity exists, so nothing needs
            // undoing if this step throws.
            _presentation.CaptureDefaults();
            _presentation.ResetForReuse();

            EntityId entityId = sceneWorld.CreateExplosiveBarrel(definition);

            // The bound state is filled in before BindCombatTarget, so that if that call reads
            // EntityId, the check in EnsureSceneWorldBound passes.
            _sceneWorld = sceneWorld;
            _runtimeBindings = runtimeBindings;
            _areaHitEmitter = new ExplosiveAreaHitEmitter2D(
                runtimeInputs,
                runtimeBindings);
            _definition = definition;
            _entityId = entityId;

            _isSceneWorldBound = true;
            _hasFuseWarningStarted = false;
            _hasDetonationStarted = false;
            _presentationCompleted = false;

            try
            {
                runtimeBindings.BindCombatTarget(this);
                _isCombatTargetBound = true;
            }
            catch (Exception bindingException)
            {
                // If registration fails, the entity just created is removed again and the fields
                // are cleared, so the component returns to unbound and BindSceneWorld can be
                // retried. The original exception is rethrown, unless the rollback also failed, in
                // which case both are wrapped together.
                Result<ExplosiveBarrelState, SceneWorldEntityFailure> rollback =
                    sceneWorld.RemoveExplosiveBarrel(entityId);

                ClearRuntimeBindingState();

                if (rollback.IsFailure)
                {
                    throw new AggregateException(
                        "Регистрация combat target бочки завершилась ошибкой, " +
                        "а rollback simulation entity также не выполнен.",
                        bindingException,
                        new InvalidOperationException(
                            $"SceneWorld не удалил explosive barrel во время rollback: {rollback.Error}"));
                }

                throw;
            }
        }

        /// <summary>
        /// Teardown tries every step even if an earlier one throws. It then clears all state, so
        /// the component always ends up unbound. A single error is rethrown as it is, and several
        /// are wrapped in an AggregateException.
        /// </summary>
        public void UnbindSceneWorld()
        {
            EnsureSceneWorldBound();

            SceneWorld sceneWorld = _sceneWorld;
            GameplayRuntimeBindings runtimeBindings = _runtimeBindings;
            EntityId entityId = _entityId;

            List<Exception> exceptions = new List<Exception>();

            // After a detonation the combat target has already been unregistered, so this step is
            // skipped then. The flag is cleared in finally, so a failed unregister is not
            // attempted again.
            if (_isCombatTargetBound)
            {
                try
                {
                    runtimeBindings.UnbindCombatTarget(entityId);
                }
                catch (Exception exception)
                {
                    exceptions.Add(exception);
                }
                finally
                {
                    _isCombatTargetBound = false;
                }
            }

            try
            {
                Result<ExplosiveBarrelState, SceneWorldEntityFailure> removeResult =
                    sceneWorld.RemoveExplosiveBarrel(entityId);

                if (removeResult.IsFailure)
                {
                    throw new InvalidOperationException(
                        "SceneWorld не удалил explosive barrel при teardown: " +
                        $"{removeResult.Error}");
                }
            }
            catch (Exception exception)
            {
                exceptions.Add(exception);
            }

            // The state is cleared after both removal attempts and whatever they threw, so a later
            // BindSceneWorld is not blocked by the "already bound" check.
            ClearRuntimeBindingState();

            if (exceptions.Count == 1)
                throw exceptions[0];

            if (exceptions.Count > 1)
            {
                throw new AggregateException(
                    "Teardown explosive barrel завершился с ошибками.",
                    exceptions);
            }
        }

        public void Tick(float deltaTime)
        {
            EnsureSceneWorldBound();
            EnsureDeltaTime(deltaTime, nameof(deltaTime));

            // This only watches for the end of the presentation. It does nothing before a
            // detonation, and stops once completion has been recorded.
            if (!_hasDetonationStarted || _presentationCompleted)
                return;

            if (!_presentation.IsDetonationCompleted)
                return;

            _presentationCompleted = true;
        }

        public void FixedTick(float fixedDeltaTime)
        {
            EnsureSceneWorldBound();
            EnsureDeltaTime(fixedDeltaTime, nameof(fixedDeltaTime));

            // After detonation the simulation state is no longer read, so the Detonated lifecycle
            // state does not trigger the error checks below on later ticks.
            if (_hasDetonationStarted)
                return;

            if (!_sceneWorld.TryGetExplosiveBarrelState(
                    _entityId,
                    out ExplosiveBarrelState state))
            {
                throw new InvalidOperationException(
                    "SceneWorld не содержит simulation state связанной explosive barrel.");
            }

            // A barrel in Triggered starts its fuse warning once. If the first state seen is
            // already Detonated, the warning never starts and BeginDetonation throws.
            if (state.Lifecycle == ExplosiveBarrelLifecycleState.Triggered &&
                !_hasFuseWarningStarted)
            {
                BeginFuseWarning();
            }

            SceneWorldSimulationFrame simulationFrame =
                _sceneWorld.SceneSimulationFrame;

            int matchingIndex = -1;

            // Scans every detonation request in this frame for this entity. Requests for other
            // barrels are skipped, and a second match for this one throws.
            for (int index = 0;
                 index < simulationFrame.ExplosiveBarrelDetonationCount;
                 index++)
            {
                ExplosiveBarrelDetonationRequest candidate =
                    simulationFrame.GetExplosiveBarrelDetonationAt(index);

                if (candidate.BarrelEntityId != _entityId)
                    continue;

                if (matchingIndex >= 0)
                {
                    throw new InvalidOperationException(
                        "Scene frame содержит несколько detonation requests для " +
                        $"explosive barrel {_entityId}.");
                }

                matchingIndex = index;
            }

            // A request and the Detonated state must show up in the same fixed tick; either one
            // without the other throws. So FixedTick must run on the frame in which the simulation
            // publishes the detonation.
            if (matchingIndex >= 0)
            {
                if (state.Lifecycle !=
                    ExplosiveBarrelLifecycleState.Detonated)
                {
                    throw new InvalidOperationException(
                        "Detonation request опубликован до перехода explosive barrel " +
                        "в Detonated.");
                }

                ExplosiveBarrelDetonationRequest request =
                    simulationFrame.GetExplosiveBarrelDetonationAt(matchingIndex);

                BeginDetonation(request);
                return;
            }

            if (state.Lifecycle ==
                ExplosiveBarrelLifecycleState.Detonated)
            {
                throw new InvalidOperationException(
                    "Explosive barrel перешла в Detonated, но runtime не получил " +
                    "соответствующий detonation request.");
            }
        }

        /// <summary>
        /// Starts the warning with the fuse duration and area radius from the stored definition.
        /// Calling it twice throws, and so does calling it while unbound, because the definition is
        /// then default.
        /// </summary>
        private void BeginFuseWarning()
        {
            if (_hasFuseWarningStarted)
            {
                throw new InvalidOperationException(
                    "Fuse warning explosive barrel уже запущен.");
            }

            if (!_definition.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Explosive barrel не содержит инициализированную definition.");
            }

            _presentation.PlayFuseWarning(
                _definition.FuseDuration,
                _definition.AreaHit.Radius);

            _hasFuseWarningStarted = true;
        }

        /// <summary>
        /// Uses the root collider's axis-aligned world bounds, keeping only x and y. For example, a
        /// center of (3, 1, 0) with a size of (1, 2, 0) gives a body at (3, 1) that is 1 wide and 2
        /// high. A zero or non-finite width or height throws.
        /// </summary>
        public BodyBounds2D CaptureBoundsObservation()
        {
            EnsureSceneWorldBound();

            Bounds bounds = _rootCollider.bounds;

            Vector3 center = bounds.center;
            Vector3 size = bounds.size;

            if (!IsFinite(center.x) ||
                !IsFinite(center.y) ||
                !IsFinite(size.x) ||
                !IsFinite(size.y) ||
                size.x <= 0f ||
                size.y <= 0f)
            {
                throw new InvalidOperationException(
                    "Границы explosive barrel должны быть конечными и положительными.");
            }

            return new BodyBounds2D(
                new WorldPosition2D(center.x, center.y),
                size.x,
                size.y);
        }

        /// <summary>
        /// Checks everything the bind depends on: a provider that returns an initialized
        /// definition, a simulated Rigidbody2D on the root, and an enabled, non-trigger root
        /// collider attached to that body on the DamageableObject layer. It also checks for a
        /// presentation on the root, a validated sound emitter, and a detonation sound cue.
        /// </summary>
        protected override void ValidateSceneObjectConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            IExplosiveBarrelDefinitionProvider definitionProvider =
                ResolveDefinitionProvider(expectedScene);

            if (!definitionProvider.CreateDefinition().IsInitialized)
            {
                throw new InvalidOperationException(
                    "Definition provider explosive barrel вернул " +
                    "неинициализированную definition.");
            }

            if (_rigidbody == null)
                throw new InvalidOperationException(
                    "ExplosiveBarrelRuntime2D не содержит Rigidbody2D.");

            if (_rigidbody.transform != transform)
            {
                throw new InvalidOperationException(
                    "Rigidbody2D explosive barrel должен находиться на корневом GameObject.");
            }

            if (_rigidbody.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Rigidbody2D explosive barrel должен принадлежать ожидаемой сцене.");
            }

            if (!_rigidbody.simulated)
            {
                throw new InvalidOperationException(
                    "Rigidbody2D explosive barrel должен быть simulated до bind.");
            }

            if (_rootCollider == null)
            {
                throw new InvalidOperationException(
                    "ExplosiveBarrelRuntime2D не содержит root Collider2D.");
            }

            if (_rootCollider.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Collider2D explosive barrel должен принадлежать ожидаемой сцене.");
            }

            if (_rootCollider.attachedRigidbody != _rigidbody)
            {
                throw new InvalidOperationException(
                    "Root Collider2D explosive barrel должен принадлежать указанному Rigidbody2D.");
            }

            if (!_rootCollider.enabled)
            {
                throw new InvalidOperationException(
                    "Root Collider2D explosive barrel должен быть включён до bind.");
            }

            if (_rootCollider.isTrigger)
            {
                throw new InvalidOperationException(
                    "Damageable Collider2D explosive barrel не должен быть trigger.");
            }

            int damageableObjectLayer =
                GameplayPhysicsLayers.GetRequiredLayer(
                    "DamageableObject");

            if (_rootCollider.gameObject.layer != damageableObjectLayer)
            {
                throw new InvalidOperationException(
                    "Damageable Collider2D explosive barrel должен находиться на " +
                    "layer 'DamageableObject'.");
            }

            if (_presentation == null)
            {
                throw new InvalidOperationException(
                    "ExplosiveBarrelRuntime2D не содержит detonation presentation.");
            }

            if (_presentation.transform != transform)
            {
                throw new InvalidOperationException(
                    "Explosive projectile presentation бочки должна находиться " +
                    "на её корневом GameObject.");
            }

            _presentation.ValidateConfiguration();

            if (_soundEmitter == null)
            {
                throw new InvalidOperationException(
                    "ExplosiveBarrelRuntime2D не содержит sound emitter.");
            }

            _soundEmitter.ValidateConfiguration(expectedScene, transform);

            if (_detonationSoundCue == AudioCueId.None)
            {
                throw new InvalidOperationException(
                    "Explosive barrel должен содержать detonation sound cue.");
            }
        }

        /// <summary>
        /// The order of the steps matters. The origin is read while the root collider is still
        /// enabled. The combat target is unregistered and physics is switched off before the area
        /// hit is emitted. The flag is set before the effects start, so pollers such as the
        /// detonation light see it from this point.
        /// </summary>
        private void BeginDetonation(ExplosiveBarrelDetonationRequest request)
        {
            if (!request.IsInitialized ||
                request.BarrelEntityId != _entityId)
            {
                throw new ArgumentException(
                    "Detonation request не соответствует текущей бочке.",
                    nameof(request));
            }

            if (!_isCombatTargetBound)
            {
                throw new InvalidOperationException(
                    "Explosive barrel потерял combat target binding до detonation.");
            }

            if (!_hasFuseWarningStarted)
            {
                throw new InvalidOperationException(
                    "Explosive barrel получила detonation до запуска fuse warning.");
            }

            WorldPosition2D originPosition =
                CaptureBoundsObservation().Center;

            _runtimeBindings.UnbindCombatTarget(_entityId);
            _isCombatTargetBound = false;

            _rootCollider.enabled = false;
            _rigidbody.simulated = false;
            _hasDetonationStarted = true;

            // AudioCueId.None is passed to the emitter because the detonation sound is played
            // separately, through the barrel's own sound emitter.
            _areaHitEmitter.Emit(
                request.Attack,
                originPosition,
                request.AreaHit,
                AudioCueId.None);

            _soundEmitter.Play(_detonationSoundCue);

            _presentation.PrepareDetonation();
            _presentation.PlayDetonation(request.AreaHit.Radius);

            // Read straight away, in case the presentation finishes within PlayDetonation;
            // otherwise Tick picks up completion on a later frame.
            _presentationCompleted =
                _presentation.IsDetonationCompleted;
        }

        /// <summary>
        /// The provider must exist, belong to the expected scene, sit on the barrel's root
        /// GameObject and implement the provider interface. Each failed check throws with its own
        /// message.
        /// </summary>
        private IExplosiveBarrelDefinitionProvider
            ResolveDefinitionProvider(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (_definitionProvider == null)
            {
                throw new InvalidOperationException(
                    "ExplosiveBarrelRuntime2D не содержит definition provider.");
            }

            if (_definitionProvider.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Definition provider explosive barrel должен " +
                    "принадлежать ожидаемой сцене.");
            }

            if (_definitionProvider.transform != transform)
            {
                throw new InvalidOperationException(
                    "Definition provider explosive barrel должен находиться " +
                    "на корневом GameObject бочки.");
            }

            if (!(_definitionProvider is IExplosiveBarrelDefinitionProvider provider))
            {
                throw new InvalidOperationException(
                    $"Компонент '{_definitionProvider.name}' не реализует " +
                    $"{nameof(IExplosiveBarrelDefinitionProvider)}.");
            }

            return provider;
        }

        /// <summary>
        /// Puts every field back to its unbound default, so each bound-only method throws until the
        /// next BindSceneWorld.
        /// </summary>
        private void ClearRuntimeBindingState()
        {
            _sceneWorld = null;
            _runtimeBindings = null;
            _areaHitEmitter = null;
            _definition = default;
            _entityId = default;

            _isSceneWorldBound = false;
            _isCombatTargetBound = false;
            _hasFuseWarningStarted = false;
            _hasDetonationStarted = false;
            _presentationCompleted = false;
        }

        /// <summary>
        /// Checks the flag and every dependency it implies, so a partly cleared state also counts
        /// as unbound.
        /// </summary>
        private void EnsureSceneWorldBound()
        {
            if (!_isSceneWorldBound ||
                _sceneWorld == null ||
                _runtimeBindings == null ||
                _areaHitEmitter == null ||
                !_entityId.IsInitialized)
            {
                throw new InvalidOperationException(
                    "ExplosiveBarrelRuntime2D ещё не связан с SceneWorld.");
            }
        }

        /// <summary>
        /// Zero is accepted, for example on a paused frame. NaN, infinities and negative values
        /// throw.
        /// </summary>
        private static void EnsureDeltaTime(float deltaTime, string parameterName)
        {
            if (float.IsNaN(deltaTime) ||
                float.IsInfinity(deltaTime) ||
                deltaTime < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Delta time должен быть конечным и неотрицательным.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
