/*
 * Turns enemy thrower weapon frames into pooled ballistic projectiles and keeps the trajectory
 * preview in step with them. Bind validates the setup, prewarms the pool, builds a trajectory
 * probe from the weapon definition with a World-layer terrain mask, and prepares the preview.
 * TryCaptureThrowerTrajectory tests arcs toward a target. ApplySimulationFrame receives fixed-step
 * frames: every thrower frame is shown by the preview, and a frame with a shot launches a
 * projectile along the arc's ballistic solution, once per consecutive attack id. ResetForReuse
 * returns both the component and its preview to the unbound state.
 */
using System;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Enemies;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Enemies.Thrower;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Weapons.EnemyRanged;
using Raid.Gameplay.Weapons.EnemyThrower;
using UnityEngine;

namespace Raid.Gameplay.Unity.Weapons.EnemyThrower
{
    /// <summary>
    /// Unity-адаптер бизнес-ресурса EnemyThrowerWeapon2D опытного типа.
    /// Класс рассчитывает фиксированный баллистический выстрел без AI.
    ///
    /// Ownership
    /// EnemyRuntime
    /// └── Types / Thrower
    ///     └── EnemyThrowerWeaponRuntime2D
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EnemyThrowerWeaponRuntime2D
        : EnemyRuntimeController2D
    {
        /// <summary>
        /// Prefab asset rented from the shared pool for each throw; it must be an asset, not a
        /// scene object.
        /// </summary>
        [SerializeField]
        private ProjectileRuntime2D _projectilePrefab;

        [SerializeField]
        [Min(0)]
        private int _projectilePrewarmCount = 8;

        /// <summary>
        /// Required companion that draws the arc; it is validated, prepared and reset together with
        /// this component.
        /// </summary>
        [SerializeField]
        private EnemyThrowerTrajectoryPreview2D
            _trajectoryPreview;

        private EnemyRuntime _ownerRuntime;
        private ProjectilePoolRuntime2D _projectiles;

        /// <summary>
        /// Built in Bind from the weapon's projectile size, speed, lifetime and arc height limits;
        /// null while unbound.
        /// </summary>
        private EnemyThrowerTrajectoryProbe2D
            _trajectoryProbe;

        /// <summary>
        /// Last launched attack id, meaningful only while _hasLaunchedAttack is true.
        /// </summary>
        private CreatureAttackId
            _lastLaunchedAttackId;

        private ProjectileInterceptionCapabilities
            _interceptionCapabilities;

        private bool _hasLaunchedAttack;
        private bool _isBound;

        public override EnemySimulationKind
            SimulationKind =>
                EnemySimulationKind.Thrower;

        public override bool IsBound =>
            _isBound;

        /// <summary>
        /// Performs the same checks as the ranged weapon, plus a required trajectory preview whose
        /// own configuration is validated here too. It throws on the first problem found and
        /// changes no state.
        /// </summary>
        public override void ValidateConfiguration(
            EnemyRuntime ownerRuntime)
        {
            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(
                    nameof(ownerRuntime));
            }

            CreatureAnchors2D anchors =
                ownerRuntime.Anchors;

            if (anchors == null)
            {
                throw new InvalidOperationException(
                    "EnemyRuntime не содержит CreatureAnchors2D.");
            }

            Transform mount =
                anchors.WeaponMount;

            if (mount == null)
            {
                throw new InvalidOperationException(
                    "CreatureAnchors2D " +
                    "не содержит Weapon Mount.");
            }

            if (transform != mount
                && !transform.IsChildOf(mount))
            {
                throw new InvalidOperationException(
                    "Enemy Thrower Weapon Runtime должен находиться " +
                    "внутри Weapon Mount.");
            }

            if (!enabled)
            {
                throw new InvalidOperationException(
                    "Enemy Thrower Weapon Runtime должен быть включён " +
                    "на prefab врага.");
            }

            if (_projectilePrefab == null)
            {
                throw new InvalidOperationException(
                    "Enemy Thrower Weapon Runtime " +
                    "не содержит projectile prefab.");
            }

            if (_trajectoryPreview == null)
            {
                throw new InvalidOperationException(
                    "Enemy Thrower Weapon Runtime " +
                    "требует trajectory preview.");
            }

            // Runs the preview's checks early, so a bad preview setup fails here rather than in
            // PrepareForUse during Bind.
            _trajectoryPreview.ValidateConfiguration();

            if (_projectilePrefab
                .gameObject
                .scene
                .IsValid())
            {
                throw new InvalidOperationException(
                    "Projectile Prefab должен ссылаться на prefab asset, " +
                    "а не на объект сцены.");
            }

            if (_projectilePrewarmCount < 0)
            {
                throw new InvalidOperationException(
                    "Projectile prewarm count " +
                    "не может быть отрицательным.");
            }
        }

        /// <summary>
        /// Binds the thrower to one live enemy. Arguments and configuration are checked before any
        /// change; then the pool is prewarmed, the probe is built, the fields are stored, and the
        /// preview is prepared and hidden. _isBound is set last, so a failure leaves the component
        /// unbound, and a second Bind without ResetForReuse throws.
        /// </summary>
        public override void Bind(
            EnemyRuntime ownerRuntime,
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ProjectilePoolRuntime2D projectiles,
            ExplosiveProjectilePoolRuntime2D explosives,
            HomingProjectilePoolRuntime2D homingProjectiles,
            EnemySimulationDefinition simulationDefinition)
        {
            if (_isBound)
            {
                throw new InvalidOperationException(
                    "Enemy Thrower Weapon Runtime уже связан " +
                    "с активным врагом.");
            }

            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(
                    nameof(ownerRuntime));
            }

            if (!ownerRuntime.IsInitialized)
            {
                throw new InvalidOperationException(
                    "EnemyRuntime должен быть инициализирован " +
                    "до binding оружия.");
            }

            if (runtimeInputs == null)
            {
                throw new ArgumentNullException(
                    nameof(runtimeInputs));
            }

            if (runtimeBindings == null)
            {
                throw new ArgumentNullException(
                    nameof(runtimeBindings));
            }

            if (projectiles == null)
            {
                throw new ArgumentNullException(
                    nameof(projectiles));
            }

            if (!projectiles.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Projectile pool должен быть инициализирован " +
                    "до binding оружия.");
            }

            // The thrower subtype is required; its Weapon provides the speed, lifetime, and
            // minimum, preferred and maximum arc heights for the probe.
            if (!(simulationDefinition is
                EnemyThrowerSimulationDefinition thrower))
            {
                throw new ArgumentException(
                    "Enemy Thrower Weapon Runtime требует " +
                    "thrower simulation definition.",
                    nameof(simulationDefinition));
            }

            ValidateConfiguration(ownerRuntime);

            projectiles.Prewarm(
                _projectilePrefab,
                _projectilePrewarmCount);

            EnemyThrowerWeaponDefinition weapon =
                thrower.Weapon;

            _interceptionCapabilities =
                weapon.InterceptionCapabilities;

            // Only World geometry is tested for the arc, unlike the ranged line of fire, which
            // also includes the Player layer.
            LayerMask terrainMask =
                GameplayPhysicsLayers
                    .GetRequiredMask(
                        "World");

            _trajectoryProbe =
                new EnemyThrowerTrajectoryProbe2D(
                    weapon.ProjectileRadius,
                    weapon.ProjectileLength,
                    weapon.ProjectileSpeed,
                    weapon.ProjectileLifetime,
                    weapon.MinimumArcHeight,
                    weapon.PreferredArcHeight,
                    weapon.MaximumArcHeight,
                    terrainMask);

            _ownerRuntime = ownerRuntime;
            _projectiles = projectiles;

            _lastLaunchedAttackId =
                default;

            _hasLaunchedAttack = false;

            // The preview is prepared before _isBound is set, so any frame reaching it after
            // binding finds it ready.
            _trajectoryPreview.PrepareForUse();

            _isBound = true;
        }

        /// <summary>
        /// Asks the probe for a ballistic arc matching the given targeting observation. The
        /// observation must be initialized and hold absolute points. Any arc found is returned
        /// through the out parameter and is not stored here.
        /// </summary>
        public override bool TryCaptureThrowerTrajectory(
            EnemyTargetingObservation targetingObservation,
            out EnemyThrowerTrajectoryObservation
                trajectoryObservation)
        {
            EnsureBound();

            if (!targetingObservation.IsInitialized
                || !targetingObservation.HasAbsolutePoints)
            {
                throw new ArgumentException(
                    "Targeting observation должно содержать " +
                    "абсолютные точки.",
                    nameof(targetingObservation));
            }

            if (_trajectoryProbe == null)
            {
                throw new InvalidOperationException(
                    "Enemy Thrower Weapon Runtime " +
                    "не готов к trajectory query.");
            }

            return _trajectoryProbe.TryFindTrajectory(
                targetingObservation,
                out trajectoryObservation);
        }

        /// <summary>
        /// The frame must be initialized and belong to this enemy in the Enemy faction. A frame
        /// without a thrower part hides the preview, so a stale arc does not stay drawn.
        /// </summary>
        public override void ApplySimulationFrame(
            CreatureSimulationFrame frame)
        {
            EnsureBound();

            if (!frame.IsInitialized)
            {
                throw new ArgumentException(
                    "Simulation frame должен быть инициализирован.",
                    nameof(frame));
            }

            if (frame.EntityId != _ownerRuntime.EntityId
                || frame.Faction !=
                    CreatureFaction.Enemy)
            {
                throw new InvalidOperationException(
                    "Simulation frame относится к другой сущности " +
                    "или фракции.");
            }

            if (!frame.HasEnemyThrowerWeaponFrame)
            {
                _trajectoryPreview.Hide();

                return;
            }

            ApplyWeaponFrame(
                frame.EnemyThrowerWeaponFrame);
        }

        /// <summary>
        /// Resets the preview first, with a null check because this can run on a component that
        /// never passed validation. It then clears the dedup state and every bound reference.
        /// </summary>
        public override void ResetForReuse()
        {
            if (_trajectoryPreview != null)
            {
                _trajectoryPreview.ResetForReuse();
            }

            _lastLaunchedAttackId =
                default;

            _hasLaunchedAttack = false;

            _interceptionCapabilities =
                default;

            _ownerRuntime = null;
            _projectiles = null;
            _trajectoryProbe = null;
            _isBound = false;
        }

        /// <summary>
        /// Hands every thrower frame to the preview before checking for a shot, so the arc follows
        /// the preparation phase. A shot must come with a trajectory observation and belong to the
        /// owner. As in the ranged weapon, only the last launched id is compared: ids A, A, B
        /// launch twice, and A, B, A launch three times.
        /// </summary>
        private void ApplyWeaponFrame(
            EnemyThrowerWeaponFrame frame)
        {
            if (!frame.IsInitialized)
            {
                throw new ArgumentException(
                    "Thrower weapon frame должен быть инициализирован.",
                    nameof(frame));
            }

            // The preview also validates the frame and hides itself unless the frame is preparing
            // and has an observation.
            _trajectoryPreview.ApplyFrame(frame);

            if (!frame.HasShot)
            {
                return;
            }

            // The launch needs the observation's origin and ballistic solution, so a shot without
            // one is treated as an error rather than a skipped frame.
            if (!frame.HasTrajectoryObservation)
            {
                throw new InvalidOperationException(
                    "Thrower shot должен содержать подтверждённую " +
                    "trajectory observation.");
            }

            EnemyRangedShotSnapshot shot =
                frame.ShotSnapshot;

            EnemyThrowerTrajectoryObservation
                trajectory =
                    frame.TrajectoryObservation;

            ProjectileBallisticSolution2D solution =
                trajectory.BallisticSolution;

            EnsureShotBelongsToOwner(shot);

            CreatureAttackId attackId =
                shot.Attack.AttackId;

            // The flag is needed because the default id could equal a real attack id.
            if (_hasLaunchedAttack
                && _lastLaunchedAttackId
                    == attackId)
            {
                return;
            }

            // Motion is built from the same solution whose arc the preview draws, and both start
            // from the targeting observation's origin point.
            ProjectileMotion2D motion =
                ProjectileMotion2D.CreateBallistic(
                    solution.LaunchDirection,
                    solution.LaunchSpeed,
                    solution.Gravity);

            // Unlike the ranged launch, the spawn point is the targeting observation's origin, not
            // the snapshot's spawn point. No speed or maximum distance is passed, because the
            // motion already carries speed and gravity.
            ProjectileLaunchData2D launch =
                new ProjectileLaunchData2D(
                    shot.Attack,
                    trajectory.TargetingObservation
                        .OriginPoint,
                    motion,
                    shot.ProjectileRadius,
                    shot.ProjectileLength,
                    shot.ProjectileLifetime,
                    _interceptionCapabilities);

            _projectiles.Rent(
                _projectilePrefab,
                launch);

            // Recorded only after Rent returns, so a failed rent leaves the attack id free to be
            // tried again.
            _lastLaunchedAttackId = attackId;
            _hasLaunchedAttack = true;
        }

        /// <summary>
        /// Rejects an uninitialized snapshot, or an attack whose source is not this enemy in the
        /// Enemy faction.
        /// </summary>
        private void EnsureShotBelongsToOwner(
            EnemyRangedShotSnapshot shot)
        {
            if (!shot.IsInitialized)
            {
                throw new ArgumentException(
                    "Thrower shot snapshot должен быть инициализирован.",
                    nameof(shot));
            }

            CreatureAttackPayload attack =
                shot.Attack;

            if (attack.SourceEntityId
                    != _ownerRuntime.EntityId
                || attack.SourceFaction
                    != CreatureFaction.Enemy)
            {
                throw new InvalidOperationException(
                    "Thrower shot относится к другой сущности " +
                    "или фракции.");
            }
        }

        /// <summary>
        /// Guard for the public per-frame methods. The preview is not checked here, because Bind
        /// completes only with a preview set.
        /// </summary>
        private void EnsureBound()
        {
            if (!_isBound
                || _ownerRuntime == null
                || _projectiles == null)
            {
                throw new InvalidOperationException(
                    "Enemy Thrower Weapon Runtime " +
                    "не связан с активным врагом.");
            }
        }
    }
}
