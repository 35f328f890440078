/*
 * Turns enemy ranged-weapon frames into pooled projectiles, and answers line-of-fire queries for
 * the enemy's decision code. ValidateConfiguration checks the prefab setup. Bind stores the owner,
 * the projectile pool and the player bindings, and builds a line-of-fire probe from the weapon
 * definition. ResetForReuse clears all of it so the component can be bound again. While bound,
 * ApplySimulationFrame checks that each fixed-step frame belongs to this enemy; when the frame
 * carries a shot, it builds launch data from the shot snapshot and rents a projectile from the
 * pool, remembering the attack id so a repeated shot is not launched twice.
 */
using System;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Enemies;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Enemies.Ranged;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Weapons.EnemyRanged;
using UnityEngine;

namespace Raid.Gameplay.Unity.Weapons.EnemyRanged
{
    /// <summary>
    /// Unity-адаптер бизнес-ресурса ranged-оружия врага.
    ///
    /// Класс не принимает решение о стрельбе, не ждёт anticipation и не читает
    /// input. Он получает fixed-step frame владельца, строит снимок выстрела и
    /// передаёт его в общий projectile pool.
    ///
    /// Ownership
    /// EnemyRuntime
    /// └── Weapons / Ranged
    ///     ├── EnemyRangedWeaponDefinition
    ///     ├── ProjectileRuntime2D
    ///     └── EnemyRangedWeaponRuntime2D
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EnemyRangedWeaponRuntime2D
        : EnemyRuntimeController2D
    {
        /// <summary>
        /// Prefab asset rented from the shared pool for each shot; ValidateConfiguration rejects
        /// both null and scene objects here.
        /// </summary>
        [SerializeField]
        private ProjectileRuntime2D _projectilePrefab;

        /// <summary>
        /// How many instances of the prefab Bind asks the pool to prewarm; zero is allowed and
        /// negatives are rejected.
        /// </summary>
        [SerializeField]
        [Min(0)]
        private int _projectilePrewarmCount = 8;

        private EnemyRuntime _ownerRuntime;
        private ProjectilePoolRuntime2D _projectiles;

        /// <summary>
        /// Copied from the weapon definition in Bind and passed into every launch, so each
        /// projectile carries the weapon's interception settings.
        /// </summary>
        private ProjectileInterceptionCapabilities
            _interceptionCapabilities;

        private GameplayRuntimeBindings
            _runtimeBindings;

        /// <summary>
        /// Built in Bind from the weapon's projectile size and spawn offset, with a mask of the
        /// Player and World layers; null while unbound.
        /// </summary>
        private EnemyRangedLineOfFireProbe2D
            _lineOfFireProbe;

        /// <summary>
        /// Id of the most recently launched attack, meaningful only while _hasLaunchedAttack is
        /// true, because the default value could match a real id.
        /// </summary>
        private CreatureAttackId _lastLaunchedAttackId;
        private bool _hasLaunchedAttack;
        /// <summary>
        /// Set only as the last step of Bind and cleared in ResetForReuse; guards against double
        /// binding and against use before binding.
        /// </summary>
        private bool _isBound;

        public override EnemySimulationKind SimulationKind =>
            EnemySimulationKind.Ranged;

        public override bool IsBound => _isBound;

        /// <summary>
        /// Checks the scene setup without changing any state, so it can run on its own and is also
        /// re-run inside Bind. It throws on the first problem found: missing anchors or weapon
        /// mount, the component lying outside the mount, the component being disabled, a missing
        /// prefab, a prefab that is a scene object, or a negative prewarm count.
        /// </summary>
        public override void ValidateConfiguration(
            EnemyRuntime ownerRuntime)
        {
            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            CreatureAnchors2D anchors = ownerRuntime.Anchors;

            if (anchors == null)
            {
                throw new InvalidOperationException(
                    "EnemyRuntime не содержит CreatureAnchors2D.");
            }

            Transform mount = anchors.WeaponMount;

            if (mount == null)
            {
                throw new InvalidOperationException(
                    "CreatureAnchors2D не содержит Weapon Mount.");
            }

            // The component's own transform may be the mount itself or any descendant of it.
            if (transform != mount && !transform.IsChildOf(mount))
            {
                throw new InvalidOperationException(
                    "Enemy Ranged Weapon Runtime должен находиться " +
                    "внутри Weapon Mount.");
            }

            if (!enabled)
            {
                throw new InvalidOperationException(
                    "Enemy Ranged Weapon Runtime должен быть включён " +
                    "на prefab врага.");
            }

            if (_projectilePrefab == null)
            {
                throw new InvalidOperationException(
                    "Enemy Ranged Weapon Runtime не содержит " +
                    "projectile prefab.");
            }

            // A prefab asset has no valid scene, so a valid scene means the field points at a
            // scene instance instead.
            if (_projectilePrefab.gameObject.scene.IsValid())
            {
                throw new InvalidOperationException(
                    "Projectile Prefab должен ссылаться " +
                    "на prefab asset, а не на объект сцены.");
            }

            if (_projectilePrewarmCount < 0)
            {
                throw new InvalidOperationException(
                    "Projectile prewarm count не может " +
                    "быть отрицательным.");
            }
        }

        /// <summary>
        /// Binds the weapon to one live enemy. All arguments are checked first, then the
        /// configuration, and only then does anything change: the pool is prewarmed, the probe is
        /// built and the fields are stored. _isBound is set last, so an exception partway through
        /// leaves the component reported as unbound, and calling Bind again before ResetForReuse
        /// throws.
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
                    "Enemy Ranged Weapon Runtime уже связан " +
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
                    "EnemyRuntime должен быть инициализирован до binding оружия.");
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
                    "Projectile pool должен быть инициализирован до " +
                    "binding оружия.");
            }

            // The definition must be the ranged subtype; its Weapon supplies the projectile size,
            // spawn offset and interception capabilities.
            if (!(simulationDefinition is
                EnemyRangedSimulationDefinition rangedDefinition))
            {
                throw new ArgumentException(
                    "Enemy Ranged Weapon Runtime требует " +
                    "ranged simulation definition.",
                    nameof(simulationDefinition));
            }

            ValidateConfiguration(ownerRuntime);

            projectiles.Prewarm(
                _projectilePrefab,
                _projectilePrewarmCount);

            CreatureColliderResolver2D colliderResolver =
                new CreatureColliderResolver2D(runtimeBindings);

            // Line of fire is tested against both the player and world geometry, so world geometry
            // between shooter and player can block the line.
            LayerMask lineOfFireMask =
                GameplayPhysicsLayers.GetRequiredMask(
                    "Player",
                    "World");

            EnemyRangedWeaponDefinition weapon =
                rangedDefinition.Weapon;

            _interceptionCapabilities =
                weapon.InterceptionCapabilities;

            _ownerRuntime = ownerRuntime;
            _projectiles = projectiles;
            _runtimeBindings = runtimeBindings;

            _lineOfFireProbe =
                new EnemyRangedLineOfFireProbe2D(
                    weapon.ProjectileRadius,
                    weapon.ProjectileLength,
                    weapon.ProjectileSpawnOffset,
                    lineOfFireMask,
                    colliderResolver);

            // Clearing the dedup state means the first shot after binding always launches.
            _lastLaunchedAttackId = default;
            _hasLaunchedAttack = false;
            _isBound = true;
        }

        /// <summary>
        /// Asks the probe whether the player, described by targetBounds, can be hit from the weapon
        /// mount's current world position. Requires a bound component, initialized bounds and a
        /// player in the bindings; the player's entity id is passed to the probe along with the
        /// bounds.
        /// </summary>
        public override bool TryCaptureLineOfFire(
            BodyBounds2D targetBounds,
            out EnemyTargetingObservation targetingObservation)
        {
            EnsureBound();

            if (!targetBounds.IsInitialized)
            {
                throw new ArgumentException(
                    "Границы Player должны быть инициализированы.",
                    nameof(targetBounds));
            }

            if (_runtimeBindings == null
                || !_runtimeBindings.HasPlayer
                || _lineOfFireProbe == null)
            {
                throw new InvalidOperationException(
                    "Enemy Ranged Weapon Runtime не готов " +
                    "к LineOfFire query.");
            }

            Vector3 mountPosition =
                _ownerRuntime.Anchors.WeaponMount.position;

            // Only x and y of the mount are used; depth is dropped for the 2D query.
            var shooterCenter =
                new Raid.Core.Space.WorldPosition2D(
                    mountPosition.x,
                    mountPosition.y);

            return _lineOfFireProbe.TryFindLineOfFire(
                shooterCenter,
                targetBounds,
                _runtimeBindings.Player.EntityId,
                out targetingObservation);
        }

        /// <summary>
        /// Called with the owner's fixed-step frame. The frame must be initialized and belong to
        /// this enemy in the Enemy faction, otherwise it throws; a frame without a ranged weapon
        /// part is ignored.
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
                || frame.Faction != CreatureFaction.Enemy)
            {
                throw new InvalidOperationException(
                    "Simulation frame относится к другой сущности " +
                    "или фракции.");
            }

            if (!frame.HasEnemyRangedWeaponFrame)
            {
                return;
            }

            ApplyWeaponFrame(frame.EnemyRangedWeaponFrame);
        }

        /// <summary>
        /// Returns the component to the unbound state so a pooled enemy can be bound again; it
        /// makes no calls on the pool or on projectiles already launched.
        /// </summary>
        public override void ResetForReuse()
        {
            _lastLaunchedAttackId = default;
            _hasLaunchedAttack = false;

            _ownerRuntime = null;
            _projectiles = null;
            _runtimeBindings = null;
            _lineOfFireProbe = null;

            _interceptionCapabilities =
                default;

            _isBound = false;
        }

        /// <summary>
        /// Launches at most one projectile per consecutive attack id. Frames without a shot return
        /// early, and a shot must belong to the owner. Example: frames carrying ids A, A, B launch
        /// A and B once each; because only the last launched id is compared, A, B, A would launch A
        /// twice.
        /// </summary>
        private void ApplyWeaponFrame(
            EnemyRangedWeaponFrame frame)
        {
            if (!frame.IsInitialized)
            {
                throw new ArgumentException(
                    "Ranged weapon frame должен быть инициализирован.",
                    nameof(frame));
            }

            if (!frame.HasShot)
            {
                return;
            }

            EnemyRangedShotSnapshot shot =
                frame.ShotSnapshot;

            EnsureShotBelongsToOwner(shot);

            CreatureAttackId attackId =
                shot.Attack.AttackId;

            // Both conditions are needed: without _hasLaunchedAttack, a first shot whose id equals
            // the default value would be skipped.
            if (_hasLaunchedAttack
                && _lastLaunchedAttackId == attackId)
            {
                return;
            }

            // Everything except the interception capabilities comes from the shot snapshot; the
            // capabilities come from the weapon definition captured in Bind.
            ProjectileLaunchData2D launch =
                new ProjectileLaunchData2D(
                    shot.Attack,
                    shot.ProjectileSpawnPoint,
                    shot.AimDirection,
                    shot.ProjectileRadius,
                    shot.ProjectileLength,
                    shot.ProjectileSpeed,
                    shot.ProjectileLifetime,
                    shot.MaxDistance,
                    _interceptionCapabilities);

            _projectiles.Rent(
                _projectilePrefab,
                launch);

            // Recorded only after Rent returns, so if Rent throws, the same attack id can be tried
            // again on the next frame.
            _lastLaunchedAttackId = attackId;
            _hasLaunchedAttack = true;
        }

        /// <summary>
        /// Rejects an uninitialized snapshot, or an attack whose source is not this enemy in the
        /// Enemy faction, so a misrouted shot cannot launch from this weapon.
        /// </summary>
        private void EnsureShotBelongsToOwner(
            EnemyRangedShotSnapshot shot)
        {
            if (!shot.IsInitialized)
            {
                throw new ArgumentException(
                    "Ranged shot snapshot должен быть инициализирован.",
                    nameof(shot));
            }

            CreatureAttackPayload attack = shot.Attack;

            if (attack.SourceEntityId != _ownerRuntime.EntityId
                || attack.SourceFaction != CreatureFaction.Enemy)
            {
                throw new InvalidOperationException(
                    "Ranged shot относится к другой сущности " +
                    "или фракции.");
            }
        }

        /// <summary>
        /// Shared guard for the public per-frame methods; it checks the stored references as well
        /// as the flag.
        /// </summary>
        private void EnsureBound()
        {
            if (!_isBound
                || _ownerRuntime == null
                || _projectiles == null)
            {
                throw new InvalidOperationException(
                    "Enemy Ranged Weapon Runtime не связан с активным врагом.");
            }
        }
    }
}
