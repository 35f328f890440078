/*
 * Enemy-specific layer over PhysicsEntityRuntime. It builds physics probes at spawn, wires up a
 * controller, an optional contact attack trigger and an optional death presentation, and applies
 * each simulation frame to them. Initialize must precede BindRuntimeController. Observations need
 * IsInitialized and the probes created by PrepareForSpawn, and frames need a bound controller. The
 * GameObject layer toggles between the Enemy and EnemyNoHit layers to switch damage contacts, and
 * both layer indices are resolved once and cached. Lethal impacts in frames start the death
 * presentation, and each frame's lifecycle phase is checked against those signals.
 */
using System;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Enemies;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Enemies.Thrower;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Unity.Presentation;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Combat;
using UnityEngine;
using Raid.Core.Space;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Runtime
{
    [DisallowMultipleComponent]
    public sealed class EnemyRuntime : PhysicsEntityRuntime, ICombatTargetRuntime2D
    {
        [SerializeField] private EnemyContactAttackTrigger2D _contactAttackTrigger;
        [SerializeField] private EnemyRuntimeController2D _runtimeController;
        [SerializeField] private EnemyDeathPresentation2D _deathPresentation;
        private EnemyGroundSupportProbe2D _groundSupportProbe;
        private EnemyLineOfSightProbe2D _lineOfSightProbe;
        /// <summary>
        /// -1 marks an unresolved layer; both fields are filled together by
        /// EnsurePhysicsLayersResolved.
        /// </summary>
        private int _enemyLayer = -1;
        private int _enemyNoHitLayer = -1;

        public CreatureFaction Faction => CreatureFaction.Enemy;

        public EnemyContactAttackTrigger2D ContactAttackTrigger => _contactAttackTrigger;

        public EnemyRuntimeController2D RuntimeController => _runtimeController;

        public EnemyDeathPresentation2D DeathPresentation => _deathPresentation;

        /// <summary>
        /// True when there is no death presentation component. Throws if the component exists but
        /// was never initialized, and otherwise reports whether it reached Completed.
        /// </summary>
        public bool IsDeathPresentationCompleted
        {
            get
            {
                if (_deathPresentation == null)
                {
                    return true;
                }

                if (!_deathPresentation.IsInitialized)
                {
                    throw new InvalidOperationException(
                        "Death presentation активного EnemyRuntime не инициализирован.");
                }

                return _deathPresentation.State
                    == EnemyDeathPresentationState.Completed;
            }
        }

        /// <summary>
        /// The controller is mandatory; the contact trigger and death presentation are validated
        /// only when assigned.
        /// </summary>
        public void ValidateRuntimeModules()
        {
            if (_runtimeController == null)
            {
                throw new InvalidOperationException(
                    "EnemyRuntime не содержит runtime controller.");
            }

            _runtimeController.ValidateConfiguration(this);
            _contactAttackTrigger?.ValidateConfiguration(this);
            _deathPresentation?.ValidateConfiguration(this);
        }

        /// <summary>
        /// Resets the layer to Enemy before base preparation, then builds probes around
        /// RootCollider. If probe setup throws, for example because a required layer is missing,
        /// the probes are dropped and the base is reset before rethrowing, so no half-prepared body
        /// is left.
        /// </summary>
        public override BodyObservation PrepareForSpawn()
        {
            RestoreEnemyLayer();
            var observation = base.PrepareForSpawn();
            try
            {
                // Ground support sees world, one-way platform and damageable object layers, while
                // line of sight is blocked only by the World layer.
                var groundLayers = GameplayPhysicsLayers.GetRequiredMask(
                    "World",
                    "OneWayPlatform",
                    "DamageableObject");
                var lineOfSightLayers = GameplayPhysicsLayers.GetRequiredMask("World");
                _groundSupportProbe = new EnemyGroundSupportProbe2D(RootCollider, groundLayers);
                _lineOfSightProbe = new EnemyLineOfSightProbe2D(lineOfSightLayers);
                return observation;
            }
            catch
            {
                _groundSupportProbe = null;
                _lineOfSightProbe = null;
                base.ResetForReuse();
                throw;
            }
        }

        /// <summary>
        /// Overload without a target point: targeting, line of fire and thrower trajectory are all
        /// None.
        /// </summary>
        public EnemyRuntimeObservation CaptureRuntimeObservation(
            BodyBounds2D targetBounds)
        {
            return CaptureRuntimeObservationCore(
                targetBounds,
                EnemyTargetingObservation.None,
                EnemyTargetingObservation.None,
                EnemyThrowerTrajectoryObservation.None);
        }

        /// <summary>
        /// Builds targeting from the weapon mount's world position to the target point. The
        /// controller's kind decides which extra capture runs: line of fire for Ranged, trajectory
        /// for Thrower and Bomber, and nothing for Melee or any other kind. The Try results are
        /// ignored, and the out values are passed on as they are.
        /// </summary>
        public EnemyRuntimeObservation CaptureRuntimeObservation(
            BodyBounds2D targetBounds,
            WorldPosition2D targetPoint)
        {
            // Checked here as well because Anchors is read before the core method's own check
            // runs.
            if (!IsInitialized)
            {
                throw new InvalidOperationException(
                    "EnemyRuntime должен быть инициализирован до считывания runtime observation.");
            }

            var weaponMountPosition = Anchors.WeaponMount.position;
            var weaponMount = new WorldPosition2D(
                weaponMountPosition.x,
                weaponMountPosition.y);
            var targeting = new EnemyTargetingObservation(weaponMount, targetPoint);
            var lineOfFire = EnemyTargetingObservation.None;
            var throwerTrajectory = EnemyThrowerTrajectoryObservation.None;
            switch (_runtimeController.SimulationKind)
            {
                case EnemySimulationKind.Ranged:
                    _ = _runtimeController.TryCaptureLineOfFire(targetBounds, out lineOfFire);
                    break;
                case EnemySimulationKind.Thrower:
                case EnemySimulationKind.Bomber:
                    _runtimeController.TryCaptureThrowerTrajectory(targeting, out throwerTrajectory);
                    break;
                case EnemySimulationKind.Melee:
                    break;
            }
            return CaptureRuntimeObservationCore(
                targetBounds,
                targeting,
                lineOfFire,
                throwerTrajectory);
        }

        /// <summary>
        /// Shared capture path. It validates the runtime and target bounds, requires the probes,
        /// then reads the body, the enemy bounds, ground support and line of sight against the
        /// target bounds.
        /// </summary>
        private EnemyRuntimeObservation CaptureRuntimeObservationCore(
            BodyBounds2D targetBounds,
            EnemyTargetingObservation targetingObservation,
            EnemyTargetingObservation lineOfFireObservation,
            EnemyThrowerTrajectoryObservation throwerTrajectoryObservation)
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException(
                    "EnemyRuntime должен быть инициализирован до считывания runtime observation.");
            }

            if (!targetBounds.IsInitialized)
            {
                throw new ArgumentException(
                    "Границы цели должны быть инициализированы.",
                    nameof(targetBounds));
            }

            EnsureObservationProbesCreated();

            var body = CaptureObservation();
            var enemyBounds = CaptureBoundsObservation();
            var groundSupport = _groundSupportProbe.Capture();
            var hasLineOfSight = _lineOfSightProbe.HasLineOfSight(enemyBounds, targetBounds);

            return new EnemyRuntimeObservation(
                body,
                enemyBounds,
                targetBounds,
                groundSupport,
                hasLineOfSight,
                targetingObservation,
                lineOfFireObservation,
                throwerTrajectoryObservation);
        }

        /// <summary>
        /// Validates the arguments and modules before touching base state, so a bad call leaves the
        /// runtime uninitialized. Then it initializes the base with the id, binds the contact
        /// trigger and initializes the death presentation.
        /// </summary>
        public void Initialize(
            EntityId entityId,
            EnemyContactAttackDefinition contactAttackDefinition,
            IGameplayRuntimeInputSink runtimeInputs)
        {
            if (!contactAttackDefinition.IsInitialized)
            {
                throw new ArgumentException(
                    "Contact attack definition должен быть инициализирован.",
                    nameof(contactAttackDefinition));
            }

            if (runtimeInputs == null)
            {
                throw new ArgumentNullException(nameof(runtimeInputs));
            }

            ValidateRuntimeModules();
            Initialize(entityId);
            _contactAttackTrigger?.Bind(this, contactAttackDefinition, runtimeInputs);
            _deathPresentation?.Initialize(this);
        }

        public override void TickPresentation(float deltaTime)
        {
            base.TickPresentation(deltaTime);
            // The death presentation advances after the base presentation each tick.
            _deathPresentation?.Tick(deltaTime);
        }

        /// <summary>
        /// Resets the modules first and resets the death presentation only if it was initialized.
        /// It then drops the probes, so observations fail until the next PrepareForSpawn, and
        /// restores the Enemy layer before the base reset.
        /// </summary>
        public override void ResetForReuse()
        {
            _runtimeController?.ResetForReuse();
            _contactAttackTrigger?.ResetForReuse();
            if (_deathPresentation != null && _deathPresentation.IsInitialized)
            {
                _deathPresentation.ResetForReuse();
            }
            _groundSupportProbe = null;
            _lineOfSightProbe = null;
            RestoreEnemyLayer();
            base.ResetForReuse();
        }

        protected override void OnSimulationFrameApplied(
            CreatureSimulationFrame frame)
        {
            // The layer is switched before the base applies the frame, so the frame's
            // damage-contact profile is already in effect during base processing.
            ApplyDamageContactProfile(frame.IgnoresDamageContacts);
            base.OnSimulationFrameApplied(frame);
            // Contact damage is enabled only while the frame's phase is Alive.
            _contactAttackTrigger?.SetDamageEnabled(
                frame.LifecyclePhase == CreatureLifecyclePhase.Alive);

            if (_runtimeController == null)
            {
                throw new InvalidOperationException(
                    "EnemyRuntime не содержит runtime controller.");
            }

            // Frames arriving before BindRuntimeController are rejected.
            if (!_runtimeController.IsBound)
            {
                throw new InvalidOperationException(
                    "Enemy runtime controller не был связан при создании врага.");
            }

            _runtimeController.ApplySimulationFrame(frame);
            ApplyDeathPresentation(frame);
        }

        /// <summary>
        /// A frame may carry at most one lethal signal, counting death from periodic damage and
        /// each impact marked DidDie. For example, periodic death plus one lethal impact throws. A
        /// lethal signal with an Alive phase throws, and otherwise it starts the death
        /// presentation.
        /// </summary>
        private void ApplyDeathPresentation(CreatureSimulationFrame frame)
        {
            if (_deathPresentation == null)
            {
                return;
            }

            var impactFrame = frame.ImpactFrame;
            var hasLethalSignal = impactFrame.DidDieFromPeriodicDamage;

            for (var index = 0; index < impactFrame.Count; index++)
            {
                var impact = impactFrame.GetAt(index);

                if (impact.DidDie)
                {
                    // Every lethal impact in this frame must target this enemy's own id.
                    if (impact.TargetEntityId != EntityId)
                    {
                        throw new InvalidOperationException(
                            "Lethal impact presentation относится к другой сущности.");
                    }

                    if (hasLethalSignal)
                    {
                        throw new InvalidOperationException(
                            "Simulation frame содержит несколько lethal presentation signals для одного врага.");
                    }

                    hasLethalSignal = true;
                }
            }

            if (hasLethalSignal)
            {
                if (frame.LifecyclePhase == CreatureLifecyclePhase.Alive)
                {
                    throw new InvalidOperationException(
                        "Lethal presentation signal опубликован вместе с Alive lifecycle phase.");
                }

                _deathPresentation.BeginDeath();
                return;
            }

            // A non-Alive phase is accepted without a signal only after the presentation has left
            // Idle, so the first dead frame must carry the lethal signal.
            if (frame.LifecyclePhase != CreatureLifecyclePhase.Alive
                && _deathPresentation.State == EnemyDeathPresentationState.Idle)
            {
                throw new InvalidOperationException(
                    "EnemyRuntime получил dead lifecycle frame без предшествующего lethal presentation signal.");
            }
        }

        private void EnsureObservationProbesCreated()
        {
            if (_groundSupportProbe == null)
            {
                throw new InvalidOperationException(
                    "EnemyRuntime не содержит ground support probe.");
            }

            if (_lineOfSightProbe == null)
            {
                throw new InvalidOperationException(
                    "EnemyRuntime не содержит line-of-sight probe.");
            }
        }

        /// <summary>
        /// Requires the runtime to be initialized and every pool to be present and initialized. The
        /// definition's simulation kind must equal the controller's kind before the controller is
        /// bound.
        /// </summary>
        public void BindRuntimeController(
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ProjectilePoolRuntime2D projectiles,
            ExplosiveProjectilePoolRuntime2D explosives,
            HomingProjectilePoolRuntime2D homingProjectiles,
            EnemySimulationDefinition simulationDefinition)
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException(
                    "EnemyRuntime должен быть инициализирован до binding controller.");
            }

            if (runtimeInputs == null)
            {
                throw new ArgumentNullException(nameof(runtimeInputs));
            }

            if (runtimeBindings == null)
            {
                throw new ArgumentNullException(nameof(runtimeBindings));
            }

            if (projectiles == null)
            {
                throw new ArgumentNullException(nameof(projectiles));
            }

            if (!projectiles.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Projectile pool должен быть инициализирован до binding enemy runtime.");
            }

            if (explosives == null)
            {
                throw new ArgumentNullException(nameof(explosives));
            }

            if (!explosives.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Explosive pool должен быть инициализирован до binding enemy runtime.");
            }

            if (homingProjectiles == null)
            {
                throw new ArgumentNullException(nameof(homingProjectiles));
            }

            if (!homingProjectiles.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Homing projectile pool должен быть инициализирован до binding enemy runtime.");
            }

            if (simulationDefinition == null)
            {
                throw new ArgumentNullException(nameof(simulationDefinition));
            }

            if (simulationDefinition.SimulationKind != _runtimeController.SimulationKind)
            {
                throw new InvalidOperationException(
                    "Simulation definition не соответствует runtime controller врага.");
            }

            ValidateRuntimeModules();
            _runtimeController.Bind(
                this,
                runtimeInputs,
                runtimeBindings,
                projectiles,
                explosives,
                homingProjectiles,
                simulationDefinition);
        }

        /// <summary>
        /// A frame that ignores damage contacts moves the enemy onto the EnemyNoHit layer, and any
        /// other frame moves it back to Enemy.
        /// </summary>
        private void ApplyDamageContactProfile(bool ignoresDamageContacts)
        {
            EnsurePhysicsLayersResolved();

            gameObject.layer = ignoresDamageContacts
                ? _enemyNoHitLayer
                : _enemyLayer;
        }

        private void RestoreEnemyLayer()
        {
            EnsurePhysicsLayersResolved();
            gameObject.layer = _enemyLayer;
        }

        /// <summary>
        /// Resolves both layer names once. Identical indices are rejected because toggling between
        /// them would then change nothing.
        /// </summary>
        private void EnsurePhysicsLayersResolved()
        {
            if (_enemyLayer >= 0 && _enemyNoHitLayer >= 0)
            {
                return;
            }

            _enemyLayer = GameplayPhysicsLayers.GetRequiredLayer("Enemy");
            _enemyNoHitLayer = GameplayPhysicsLayers.GetRequiredLayer("EnemyNoHit");

            if (_enemyLayer == _enemyNoHitLayer)
            {
                throw new InvalidOperationException(
                    "Enemy и EnemyNoHit должны использовать разные слои.");
            }
        }
    }
}
