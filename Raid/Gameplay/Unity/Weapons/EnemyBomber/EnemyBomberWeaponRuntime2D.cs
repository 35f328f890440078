/*
 * Drives the weapon of a bomber enemy: a ballistic bomb whose primary explosion damages an area
 * and which then releases a burst of shards. Bind checks the owner and the pools, reads damage
 * values and definitions from the bomber simulation definition, caches downward Physics2D gravity,
 * builds a trajectory probe, and prewarms the shared explosive pool. Afterwards,
 * TryCaptureThrowerTrajectory lets the simulation ask for a reachable arc, and
 * ApplySimulationFrame updates the trajectory preview and launches one bomb per attack id. Each
 * launch solves the arc again from the current mount position and falls back to the arc the
 * simulation confirmed. ResetForReuse clears all bound state, so every other call fails until the
 * next Bind.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Enemies;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Enemies.Bomber;
using Raid.Gameplay.Enemies.Thrower;
using Raid.Gameplay.Explosions;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Unity.Weapons.EnemyThrower;
using Raid.Gameplay.Weapons.EnemyBomber;
using Raid.Gameplay.Weapons.EnemyRanged;
using Raid.Gameplay.Weapons.EnemyThrower;
using UnityEngine;

namespace Raid.Gameplay.Unity.Weapons.EnemyBomber
{
    /// <summary>
    /// <see cref="EnemyThrowerWeaponRuntime2D"/> with bomber ammunition: only
    /// primary explosives enter the shared explosive pool. Burst projectiles are
    /// permanently owned by the exact exploding bomb instance.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EnemyBomberWeaponRuntime2D : EnemyRuntimeController2D
    {
        /// <summary>
        /// Values at or below this threshold count as zero damage, both in the Bind check and when
        /// scaling the primary explosion.
        /// </summary>
        private const float DamageEpsilon = 0.0001f;
        /// <summary>
        /// Tolerance for gravity checks: the horizontal part must be within it of zero, and the
        /// downward part must be larger than it.
        /// </summary>
        private const float GravityEpsilon = 0.0001f;
        /// <summary>
        /// Slack allowed above the delivery projectile speed before a live ballistic solution is
        /// rejected.
        /// </summary>
        private const float LaunchSpeedEpsilon = 0.0001f;

        /// <summary>
        /// Number of bomb instances that Bind asks the shared explosive pool to prewarm for the
        /// bomb prefab.
        /// </summary>
        [SerializeField]
        [Min(0)]
        private int _explosivePrewarmCount = 4;
        /// <summary>
        /// This count is not prewarmed here; it travels with each launch so that the bomb can
        /// prewarm its own shard projectiles.
        /// </summary>
        [SerializeField]
        [Min(0)]
        private int _burstProjectilePrewarmCount = 16;

        [SerializeField]
        private ExplosiveProjectileRuntime2D _explosiveProjectilePrefab;
        [SerializeField]
        private ProjectileRuntime2D _burstProjectilePrefab;

        [SerializeField]
        private EnemyThrowerTrajectoryPreview2D _trajectoryPreview;

        private EnemyRuntime _ownerRuntime;
        private ExplosiveProjectilePoolRuntime2D _explosives;
        private EnemyThrowerTrajectoryProbe2D _trajectoryProbe;
        /// <summary>
        /// Copied from the weapon definition on Bind and passed with every launch; EnsureBound
        /// requires it to be initialized.
        /// </summary>
        private ExplosiveAreaHitDefinition _primaryExplosionDefinition;
        private ExplosiveBurstDefinition _shardBurstDefinition;
        /// <summary>
        /// Base damage values from the weapon definition; their ratio converts the shot's resolved
        /// damage into primary explosion damage.
        /// </summary>
        private float _primaryExplosionDamage;
        private float _shardBaseDamage;
        /// <summary>
        /// Magnitude of the downward Physics2D gravity, read once on Bind; the probe and the live
        /// solver both use it, so gravity changes made after Bind are not seen.
        /// </summary>
        private float _ballisticGravity;
        /// <summary>
        /// Upper limit for a live launch speed, taken from the delivery projectile speed.
        /// </summary>
        private float _maximumBombLaunchSpeed;
        /// <summary>
        /// Together with _hasLaunchedAttack, this keeps one attack from launching more than one
        /// bomb; the flag is needed because a default id is not a valid marker for "nothing
        /// launched".
        /// </summary>
        private CreatureAttackId _lastLaunchedAttackId;
        private bool _hasLaunchedAttack;
        private bool _isBound;

        public override EnemySimulationKind SimulationKind =>
            EnemySimulationKind.Bomber;

        public override bool IsBound => _isBound;

        public override void ValidateConfiguration(EnemyRuntime ownerRuntime)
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

            UnityEngine.Transform mount = anchors.WeaponMount;
            if (mount == null)
            {
                throw new InvalidOperationException(
                    "CreatureAnchors2D не содержит Weapon Mount.");
            }

            // The weapon may sit on the mount itself or anywhere under it; any other placement is
            // rejected.
            if (transform != mount && !transform.IsChildOf(mount))
            {
                throw new InvalidOperationException(
                    "Enemy Bomber Weapon Runtime должен находиться внутри Weapon Mount.");
            }

            if (!enabled)
            {
                throw new InvalidOperationException(
                    "Enemy Bomber Weapon Runtime должен быть включён на prefab врага.");
            }

            if (_explosiveProjectilePrefab == null)
            {
                throw new InvalidOperationException(
                    "Enemy Bomber Weapon Runtime не содержит explosive projectile prefab.");
            }

            if (_burstProjectilePrefab == null)
            {
                throw new InvalidOperationException(
                    "Enemy Bomber Weapon Runtime не содержит burst projectile prefab.");
            }

            if (_trajectoryPreview == null)
            {
                throw new InvalidOperationException(
                    "Enemy Bomber Weapon Runtime требует trajectory preview.");
            }

            // A prefab asset has no valid scene, while a scene instance does, so a valid scene
            // means the field points at an instance rather than the asset.
            if (_explosiveProjectilePrefab.gameObject.scene.IsValid())
            {
                throw new InvalidOperationException(
                    "Explosive Projectile Prefab должен ссылаться на prefab asset.");
            }

            if (_burstProjectilePrefab.gameObject.scene.IsValid())
            {
                throw new InvalidOperationException(
                    "Burst Projectile Prefab должен ссылаться на prefab asset.");
            }

            if (_explosivePrewarmCount < 0)
            {
                throw new InvalidOperationException(
                    "Explosive prewarm count не может быть отрицательным.");
            }

            if (_burstProjectilePrewarmCount < 0)
            {
                throw new InvalidOperationException(
                    "Burst projectile prewarm count не может быть отрицательным.");
            }

            // Only the bomb prefab is validated deeply here; the burst prefab is checked only for
            // being present and being an asset.
            _trajectoryPreview.ValidateConfiguration();
            _explosiveProjectilePrefab.ValidateConfiguration();
        }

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
                    "Enemy Bomber Weapon Runtime уже связан с активным врагом.");
            }

            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            if (!ownerRuntime.IsInitialized)
            {
                throw new InvalidOperationException(
                    "EnemyRuntime должен быть инициализирован до binding оружия.");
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
                    "Projectile pool должен быть инициализирован до binding оружия.");
            }

            if (explosives == null)
            {
                throw new ArgumentNullException(nameof(explosives));
            }

            if (!explosives.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Explosive pool должен быть инициализирован до binding оружия.");
            }

            if (!(simulationDefinition is EnemyBomberSimulationDefinition bomber))
            {
                throw new ArgumentException(
                    "Enemy Bomber Weapon Runtime требует bomber simulation definition.",
                    nameof(simulationDefinition));
            }

            // Validation runs after the argument checks and before any field changes, so a failed
            // Bind leaves the component unbound and unchanged.
            ValidateConfiguration(ownerRuntime);

            EnemyBomberWeaponDefinition weapon = bomber.Weapon;
            EnemyThrowerWeaponDefinition delivery = weapon.DeliveryDefinition;
            _shardBaseDamage = weapon.ShardDamage;
            _primaryExplosionDamage = weapon.PrimaryExplosionDamage;
            _primaryExplosionDefinition = weapon.PrimaryExplosionDefinition;
            _shardBurstDefinition = weapon.ShardBurstDefinition;
            // Primary damage is later scaled by resolved shard damage divided by shard base
            // damage, so a non-zero primary damage with a zero shard base would have no defined
            // multiplier; Bind rejects that case early.
            if (_primaryExplosionDamage > DamageEpsilon &&
                _shardBaseDamage <= DamageEpsilon)
            {
                throw new InvalidOperationException(
                    "Bomber с ненулевым primary explosion damage требует ненулевой shard base damage для сохранения effective damage multiplier.");
            }

            // Only the World layer is given to the probe, so only world geometry can block a
            // trajectory it proposes.
            LayerMask worldMask = GameplayPhysicsLayers.GetRequiredMask(
                "World");
            _ballisticGravity = ResolveVerticalPhysicsGravity();
            _maximumBombLaunchSpeed = delivery.ProjectileSpeed;
            _trajectoryProbe = new EnemyThrowerTrajectoryProbe2D(
                delivery.ProjectileRadius,
                delivery.ProjectileLength,
                delivery.ProjectileSpeed,
                delivery.ProjectileLifetime,
                delivery.MinimumArcHeight,
                delivery.PreferredArcHeight,
                delivery.MaximumArcHeight,
                worldMask,
                _ballisticGravity);

            // The pool is prewarmed before any binding state is stored; if prewarming throws,
            // _isBound stays false.
            explosives.Prewarm(_explosiveProjectilePrefab, _explosivePrewarmCount);

            _ownerRuntime = ownerRuntime;
            _explosives = explosives;
            _lastLaunchedAttackId = default;
            _hasLaunchedAttack = false;
            _trajectoryPreview.PrepareForUse();
            // The bound flag is set last, after every field that EnsureBound checks has been
            // filled.
            _isBound = true;
        }

        public override bool TryCaptureThrowerTrajectory(
            EnemyTargetingObservation targetingObservation,
            out EnemyThrowerTrajectoryObservation trajectoryObservation)
        {
            EnsureBound();
            // The probe needs absolute target points; an observation without them is a caller
            // error, not merely an unreachable target.
            if (!targetingObservation.IsInitialized ||
                !targetingObservation.HasAbsolutePoints)
            {
                throw new ArgumentException(
                    "Targeting observation должно содержать абсолютные точки.",
                    nameof(targetingObservation));
            }

            if (_trajectoryProbe == null)
            {
                throw new InvalidOperationException(
                    "Enemy Bomber Weapon Runtime не готов к trajectory query.");
            }

            // A false result means no valid arc was found for this target; the out value is then
            // whatever the probe leaves in it.
            return _trajectoryProbe.TryFindTrajectory(
                targetingObservation,
                out trajectoryObservation);
        }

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

            // A frame for another entity or a non-enemy faction is rejected rather than applied to
            // this owner's weapon.
            if (frame.EntityId != _ownerRuntime.EntityId ||
                frame.Faction != CreatureFaction.Enemy)
            {
                throw new InvalidOperationException(
                    "Simulation frame относится к другой сущности или фракции.");
            }

            // Frames without thrower weapon data hide the preview, so an old arc does not stay on
            // screen.
            if (!frame.HasEnemyThrowerWeaponFrame)
            {
                _trajectoryPreview.Hide();
                return;
            }

            ApplyWeaponFrame(frame.EnemyThrowerWeaponFrame);
        }

        public override void ResetForReuse()
        {
            // The preview is null-checked so reset also works on an object that never passed
            // validation.
            if (_trajectoryPreview != null)
            {
                _trajectoryPreview.ResetForReuse();
            }

            _lastLaunchedAttackId = default;
            _hasLaunchedAttack = false;
            _primaryExplosionDefinition = default;
            _shardBurstDefinition = default;
            _primaryExplosionDamage = 0f;
            _shardBaseDamage = 0f;
            _ballisticGravity = 0f;
            _maximumBombLaunchSpeed = 0f;
            _ownerRuntime = null;
            _explosives = null;
            _trajectoryProbe = null;
            // With these fields cleared, EnsureBound throws until a fresh Bind fills them again.
            _isBound = false;
        }

        // ---- Private helpers --------------------------------------------------

        /// <summary>
        /// Applies a bomber weapon frame: updates the trajectory preview and, once
        /// per attack id, rents a ballistic bomb from the shared explosive pool.
        /// </summary>
        private void ApplyWeaponFrame(EnemyThrowerWeaponFrame frame)
        {
            if (!frame.IsInitialized)
            {
                throw new ArgumentException(
                    "Bomber weapon frame должен быть инициализирован.",
                    nameof(frame));
            }

            // The preview is updated on every weapon frame, including frames without a shot,
            // before any launch decision.
            _trajectoryPreview.ApplyFrame(frame);
            if (!frame.HasShot)
            {
                return;
            }

            // A shot without a confirmed trajectory would leave the live solver with no arc height
            // and no fallback, so it is treated as an error.
            if (!frame.HasTrajectoryObservation)
            {
                throw new InvalidOperationException(
                    "Bomber shot должен содержать подтверждённую trajectory observation.");
            }

            EnemyRangedShotSnapshot shot = frame.ShotSnapshot;
            EnemyThrowerTrajectoryObservation trajectoryObservation =
                frame.TrajectoryObservation;
            EnsureShotBelongsToOwner(shot);
            CreatureAttackId attackId = shot.Attack.AttackId;
            // The simulation can report the same shot in consecutive frames. Only the last
            // launched id is remembered, so a repeated id is skipped, but any new id launches even
            // if it appeared before.
            if (_hasLaunchedAttack && _lastLaunchedAttackId == attackId)
            {
                return;
            }

            // Two payloads come from one shot: the area payload has damage scaled for the primary
            // explosion, and the shard payload keeps the shot's resolved damage.
            CreatureAttackPayload primaryAttack = CreateAreaAttackPayload(
                shot.Attack);
            CreatureAttackPayload burstAttack = CreateShardAttackPayload(
                shot.Attack);

            // The launch starts from the mount's current world position, and its z coordinate is
            // dropped.
            UnityEngine.Vector3 mountPosition =
                _ownerRuntime.Anchors.WeaponMount.position;
            WorldPosition2D launchOrigin = new WorldPosition2D(
                mountPosition.x,
                mountPosition.y);
            // The arc is solved again from this frame's mount position, because the owner may have
            // moved since the simulation confirmed its trajectory.
            ProjectileBallisticSolution2D liveSolution = ResolveLiveBallisticSolution(
                trajectoryObservation,
                launchOrigin,
                shot.ProjectileLifetime);
            ProjectileMotion2D motion = ProjectileMotion2D.CreateBallistic(
                liveSolution.LaunchDirection,
                liveSolution.LaunchSpeed,
                liveSolution.Gravity);

            ExplosiveProjectileLaunchData2D launchData =
                new ExplosiveProjectileLaunchData2D(
                    primaryAttack,
                    burstAttack,
                    launchOrigin,
                    motion,
                    shot.ProjectileRadius,
                    shot.ProjectileLength,
                    shot.ProjectileLifetime,
                    _primaryExplosionDefinition,
                    _shardBurstDefinition,
                    _burstProjectilePrefab,
                    _burstProjectilePrewarmCount);
            // The explosive pool owns the bomb after Rent; the shard prefab and prewarm count go
            // with the launch data, so the shards come from that bomb instance, not from this
            // runtime.
            _explosives.Rent(_explosiveProjectilePrefab, in launchData);
            _lastLaunchedAttackId = attackId;
            _hasLaunchedAttack = true;
        }

        private void EnsureShotBelongsToOwner(
            EnemyRangedShotSnapshot shot)
        {
            if (!shot.IsInitialized)
            {
                throw new ArgumentException(
                    "Bomber shot snapshot должен быть инициализирован.",
                    nameof(shot));
            }

            CreatureAttackPayload attack = shot.Attack;
            // A shot is launched only when its payload names this owner as the source and the
            // Enemy faction.
            if (attack.SourceEntityId != _ownerRuntime.EntityId ||
                attack.SourceFaction != CreatureFaction.Enemy)
            {
                throw new InvalidOperationException(
                    "Bomber shot относится к другой сущности или фракции.");
            }
        }

        private CreatureAttackPayload CreateAreaAttackPayload(
            CreatureAttackPayload sourceAttack)
        {
            float primaryDamage = ResolvePrimaryExplosionDamage(
                sourceAttack.OutgoingDamage);
            return CreateUntargetedAttackPayload(
                sourceAttack,
                CreatureAttackChannel.ExplosionArea,
                primaryDamage);
        }

        private static CreatureAttackPayload CreateShardAttackPayload(
            CreatureAttackPayload sourceAttack)
        {
            return CreateUntargetedAttackPayload(
                sourceAttack,
                CreatureAttackChannel.ExplosionShard,
                sourceAttack.OutgoingDamage);
        }

        private static CreatureAttackPayload CreateUntargetedAttackPayload(
            CreatureAttackPayload sourceAttack,
            CreatureAttackChannel channel,
            float outgoingDamage)
        {
            if (!sourceAttack.IsInitialized || !sourceAttack.HasSourceEntity)
            {
                throw new ArgumentException(
                    "Исходный attack payload должен содержать инициализированный source.",
                    nameof(sourceAttack));
            }

            // Each payload gets the source attack id with a new channel, keeping area and shard
            // hits apart from each other and from the original attack, while the source,
            // knockback, critical flag, stun, drop and damage policy are copied unchanged.
            return new CreatureAttackPayload(
                sourceAttack.AttackId.WithChannel(channel),
                sourceAttack.SourceEntityId,
                sourceAttack.SourceFaction,
                outgoingDamage,
                sourceAttack.BaseKnockbackVelocity,
                sourceAttack.IsCritical,
                sourceAttack.HitStunDuration,
                sourceAttack.BloodCrystalDrop,
                sourceAttack.DamagePolicy,
                null);
        }

        private ProjectileBallisticSolution2D ResolveLiveBallisticSolution(
            EnemyThrowerTrajectoryObservation trajectoryObservation,
            WorldPosition2D launchOrigin,
            float projectileLifetime)
        {
            if (!trajectoryObservation.IsInitialized)
            {
                throw new ArgumentException(
                    "Trajectory observation должна быть инициализирована.",
                    nameof(trajectoryObservation));
            }

            // NaN fails the first comparison, so it needs its own check. Lifetime bounds the
            // flight time of the live solution below.
            if (projectileLifetime <= 0f ||
                float.IsNaN(projectileLifetime) ||
                float.IsInfinity(projectileLifetime))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(projectileLifetime),
                    projectileLifetime,
                    "Projectile lifetime должна быть конечной и положительной.");
            }

            WorldPosition2D target =
                trajectoryObservation.TargetingObservation.TargetPoint;
            // The live solve keeps the confirmed arc height and target point and changes only the
            // origin; the three fallbacks all return the confirmed solution.
            if (!ProjectileBallistics2D.TrySolveLaunchWithArcHeightAndGravity(
                    launchOrigin,
                    target,
                    _ballisticGravity,
                    trajectoryObservation.ArcHeight,
                    out ProjectileBallisticSolution2D liveSolution))
            {
                return trajectoryObservation.BallisticSolution;
            }

            // A live arc that needs more than the delivery speed, or flies longer than the
            // projectile lives, is replaced by the confirmed arc, which the probe built from the
            // same limits.
            if (liveSolution.LaunchSpeed > _maximumBombLaunchSpeed + LaunchSpeedEpsilon ||
                liveSolution.FlightTime > projectileLifetime)
            {
                return trajectoryObservation.BallisticSolution;
            }

            return liveSolution;
        }

        private static float ResolveVerticalPhysicsGravity()
        {
            UnityEngine.Vector2 gravity = UnityEngine.Physics2D.gravity;
            // With standard gravity (0, -9.81) the solver gets 9.81. A gravity such as (1, -9.81)
            // has a sideways part and is rejected, and (0, 0) or any upward gravity is rejected
            // too.
            if (UnityEngine.Mathf.Abs(gravity.x) > GravityEpsilon)
            {
                throw new InvalidOperationException(
                    "Bomber ballistic solver требует вертикальный Physics2D gravity vector.");
            }

            if (gravity.y >= -GravityEpsilon)
            {
                throw new InvalidOperationException(
                    "Bomber ballistic solver требует Physics2D gravity, направленную вниз.");
            }

            return -gravity.y;
        }

        private float ResolvePrimaryExplosionDamage(
            float resolvedShardDamage)
        {
            if (float.IsNaN(resolvedShardDamage) ||
                float.IsInfinity(resolvedShardDamage) ||
                resolvedShardDamage < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(resolvedShardDamage),
                    resolvedShardDamage,
                    "Resolved shard damage должен быть конечным и неотрицательным.");
            }

            // Because of this early return, a bomber with no primary damage produces zero area
            // damage no matter what the shot deals.
            if (_primaryExplosionDamage <= DamageEpsilon)
            {
                return 0f;
            }

            if (_shardBaseDamage <= DamageEpsilon)
            {
                throw new InvalidOperationException(
                    "Невозможно восстановить effective damage multiplier при нулевом shard base damage.");
            }

            // Example: shard base 10, primary 30 and resolved shard damage 15 give a multiplier of
            // 1.5, so the primary explosion deals 45. Double precision keeps a large product from
            // overflowing before the float range check.
            double multiplier =
                resolvedShardDamage / _shardBaseDamage;
            double primaryDamage =
                _primaryExplosionDamage * multiplier;
            if (double.IsNaN(primaryDamage) ||
                double.IsInfinity(primaryDamage) ||
                primaryDamage > float.MaxValue)
            {
                throw new InvalidOperationException(
                    "Вычисление primary explosion damage вернуло неподдерживаемое значение.");
            }

            return (float)primaryDamage;
        }

        private void EnsureBound()
        {
            // Besides the bound flag, every cached value a launch needs is checked: the
            // references, both definitions, and positive gravity and launch speed.
            if (!_isBound ||
                _ownerRuntime == null ||
                _explosives == null ||
                _trajectoryProbe == null ||
                !_primaryExplosionDefinition.IsInitialized ||
                !_shardBurstDefinition.IsInitialized ||
                _ballisticGravity <= GravityEpsilon ||
                _maximumBombLaunchSpeed <= LaunchSpeedEpsilon)
            {
                throw new InvalidOperationException(
                    "Enemy Bomber Weapon Runtime ещё не связан с активным врагом.");
            }
        }
    }
}
