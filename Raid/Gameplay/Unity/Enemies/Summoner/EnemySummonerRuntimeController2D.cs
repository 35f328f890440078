/*
 * Connects one Summoner enemy to its aggro ring and to a shared homing-projectile pool.
 * ValidateConfiguration checks the scene setup. Bind checks that the pools are initialized and
 * that the definition is a Summoner one, copies the homing parameters from the weapon, prewarms
 * the homing pool, seeds a per-entity random source and prepares the ring. Each
 * ApplySimulationFrame checks that the frame belongs to the bound owner, passes the Summoner part
 * to the ring, freezes the body while the owner is DeadResolving, and launches a homing projectile
 * when an Alive frame carries a shot whose attack id has not been launched yet. Optional random
 * spawn offsets move the launch point, and a shot aimed at the current player is then re-aimed
 * from that point. ResetForReuse clears every bound field so Bind can run again.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Enemies.Summoner;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Weapons.EnemyRanged;
using Raid.Gameplay.Weapons.EnemySummoner;
using UnityEngine;

namespace Raid.Gameplay.Unity.Enemies.Summoner
{
    /// <summary>
    /// Applies Summoner aggro and homing-shot facts through ordinary Runtime/Pool objects.
    /// The controller owns no pooled models and does not create ownerless projectiles.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EnemySummonerRuntimeController2D : EnemyRuntimeController2D
    {
        /// <summary>
        /// Limit on each spawn-offset bound; both the inspector Range and EnsureFiniteSpawnOffset
        /// use it, so each offset lies in [-1, 1].
        /// </summary>
        private const float MaximumAbsoluteSpawnOffset = 1.0f;
        /// <summary>
        /// Squared-distance threshold at or below which the offset spawn and the target center
        /// count as the same point, and the shot's own aim is kept.
        /// </summary>
        private const double MinimumDirectionMagnitudeSqr = 0.000000000001d;

        [Header("Projectile")]
        [SerializeField]
        private HomingProjectileRuntime2D _projectilePrefab;

        /// <summary>
        /// Passed to the homing pool's Prewarm during Bind.
        /// </summary>
        [SerializeField, Min(0)]
        private int _projectilePrewarmCount = 12;

        [Header("Projectile Spawn Offset")]
        [SerializeField]
        private bool _randomProjectileSpawnOffsetEnabled;

        [SerializeField, Range(-MaximumAbsoluteSpawnOffset, MaximumAbsoluteSpawnOffset)]
        private float _projectileSpawnOffsetMinX = -0.75f;

        [SerializeField, Range(-MaximumAbsoluteSpawnOffset, MaximumAbsoluteSpawnOffset)]
        private float _projectileSpawnOffsetMaxX = 0.75f;

        [SerializeField, Range(-MaximumAbsoluteSpawnOffset, MaximumAbsoluteSpawnOffset)]
        private float _projectileSpawnOffsetMinY = -0.5f;

        [SerializeField, Range(-MaximumAbsoluteSpawnOffset, MaximumAbsoluteSpawnOffset)]
        private float _projectileSpawnOffsetMaxY = 0.75f;

        [Header("Presentation")]
        [SerializeField]
        private EnemySummonerAggroPresentation2D _aggroPresentation;

        private EnemyRuntime _ownerRuntime;
        private GameplayRuntimeBindings _runtimeBindings;
        private HomingProjectilePoolRuntime2D _homingProjectiles;
        /// <summary>
        /// Seeded from the entity id in Bind, so on a given runtime the same id produces the same
        /// offset sequence.
        /// </summary>
        private System.Random _projectileSpawnRandom;
        private float _finalProjectileSpeed;
        private float _turnRateDegreesPerSecond;
        private float _maximumDeviationDegrees;
        /// <summary>
        /// A shot whose attack id equals the last launched one is skipped. _hasLaunchedAttack lets
        /// the default id count as "nothing launched yet" instead of matching a real attack.
        /// </summary>
        private CreatureAttackId _lastLaunchedAttackId;
        private bool _hasLaunchedAttack;
        private bool _isBound;
        private ProjectileInterceptionCapabilities _interceptionCapabilities;

        public override EnemySimulationKind SimulationKind => EnemySimulationKind.Summoner;
        public override bool IsBound => _isBound;

        /// <summary>
        /// Accepts a controller on the owner itself or on any descendant. Checks the ring last so
        /// its own validation runs only after this controller's checks pass.
        /// </summary>
        public override void ValidateConfiguration(EnemyRuntime ownerRuntime)
        {
            if (ownerRuntime == null)
                throw new ArgumentNullException(nameof(ownerRuntime));

            if (transform != ownerRuntime.transform && !transform.IsChildOf(ownerRuntime.transform))
            {
                throw new InvalidOperationException(
                    "Summoner Runtime Controller должен находиться в иерархии EnemyRuntime.");
            }

            if (!enabled)
                throw new InvalidOperationException("Summoner Runtime Controller должен быть включён.");

            if (ownerRuntime.Anchors == null || ownerRuntime.Anchors.WeaponMount == null)
                throw new InvalidOperationException("Summoner требует Weapon Mount.");

            if (_projectilePrefab == null)
            {
                throw new InvalidOperationException(
                    "Summoner Runtime Controller не содержит homing projectile prefab.");
            }

            // A prefab asset's GameObject has no valid scene; a reference to a scene instance has
            // one and is rejected.
            if (_projectilePrefab.gameObject.scene.IsValid())
            {
                throw new InvalidOperationException(
                    "Homing Projectile Prefab должен ссылаться на prefab asset.");
            }

            if (_projectilePrewarmCount < 0)
                throw new InvalidOperationException("Homing projectile prewarm count не может быть отрицательным.");

            ValidateSpawnOffsetRange(
                _projectileSpawnOffsetMinX,
                _projectileSpawnOffsetMaxX,
                nameof(_projectileSpawnOffsetMinX),
                nameof(_projectileSpawnOffsetMaxX));
            ValidateSpawnOffsetRange(
                _projectileSpawnOffsetMinY,
                _projectileSpawnOffsetMaxY,
                nameof(_projectileSpawnOffsetMinY),
                nameof(_projectileSpawnOffsetMaxY));

            if (_aggroPresentation == null)
                throw new InvalidOperationException("Summoner Runtime Controller не содержит Aggro Presentation.");

            _aggroPresentation.ValidateConfiguration(ownerRuntime);
            _projectilePrefab.ValidateConfiguration();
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
            // A second Bind without ResetForReuse throws.
            if (_isBound)
                throw new InvalidOperationException("Summoner Runtime Controller уже связан с активным врагом.");

            if (ownerRuntime == null)
                throw new ArgumentNullException(nameof(ownerRuntime));

            if (!ownerRuntime.IsInitialized)
                throw new InvalidOperationException("EnemyRuntime должен быть инициализирован до binding Summoner.");

            if (runtimeInputs == null)
                throw new ArgumentNullException(nameof(runtimeInputs));

            if (runtimeBindings == null)
                throw new ArgumentNullException(nameof(runtimeBindings));

            if (projectiles == null || !projectiles.IsInitialized)
                throw new InvalidOperationException("Projectile pool должен быть инициализирован до Summoner.");

            if (explosives == null || !explosives.IsInitialized)
                throw new InvalidOperationException("Explosive pool должен быть инициализирован до Summoner.");

            if (homingProjectiles == null)
                throw new ArgumentNullException(nameof(homingProjectiles));

            if (!homingProjectiles.IsInitialized)
                throw new InvalidOperationException("Homing projectile pool должен быть инициализирован до Summoner.");

            if (!(simulationDefinition is EnemySummonerSimulationDefinition summonerDefinition))
            {
                throw new ArgumentException(
                    "Summoner Runtime Controller требует EnemySummonerSimulationDefinition.",
                    nameof(simulationDefinition));
            }

            // Runs after argument checks, so a wrong definition type is reported before
            // configuration errors.
            ValidateConfiguration(ownerRuntime);

            EnemySummonerWeaponDefinition weapon = summonerDefinition.Weapon;
            // EnsureBound later demands positive speed and turn rate, so a weapon definition with
            // either at zero makes every ApplySimulationFrame throw.
            _finalProjectileSpeed = weapon.FinalProjectileSpeed;
            _turnRateDegreesPerSecond = weapon.HomingTurnRateDegreesPerSecond;
            _maximumDeviationDegrees = weapon.MaximumHomingDeviationDegrees;

            // Prewarm runs before any field is stored; if it throws, the controller stays unbound
            // with its fields unchanged.
            homingProjectiles.Prewarm(_projectilePrefab, _projectilePrewarmCount);

            _ownerRuntime = ownerRuntime;
            _runtimeBindings = runtimeBindings;
            _homingProjectiles = homingProjectiles;
            _projectileSpawnRandom = new System.Random((int)ownerRuntime.EntityId.Value);
            _lastLaunchedAttackId = default;
            _hasLaunchedAttack = false;
            _aggroPresentation.PrepareForUse(ownerRuntime);
            _interceptionCapabilities = weapon.DeliveryDefinition.InterceptionCapabilities;
            // Set last, so a throw anywhere above leaves IsBound false.
            _isBound = true;
        }

        public override void ApplySimulationFrame(CreatureSimulationFrame frame)
        {
            EnsureBound();

            if (!frame.IsInitialized)
                throw new ArgumentException("Simulation frame должен быть инициализирован.", nameof(frame));

            // A frame for a different entity or a non-enemy faction is treated as a wiring error,
            // not ignored.
            if (frame.EntityId != _ownerRuntime.EntityId ||
                frame.Faction != CreatureFaction.Enemy)
            {
                throw new InvalidOperationException(
                    "Summoner frame относится к другой сущности или фракции.");
            }

            if (!frame.HasEnemySummonerFrame)
                throw new InvalidOperationException("Summoner simulation frame не содержит EnemySummonerFrame.");

            EnemySummonerFrame summonerFrame = frame.EnemySummonerFrame;
            // The ring runs before the phase checks below, so it hides in every phase other than
            // Alive.
            _aggroPresentation.ApplyFrame(summonerFrame, frame.LifecyclePhase);

            // DeadResolving holds the body still with no gravity and fires no shot; the ring is
            // already hidden by ApplyFrame above.
            if (frame.LifecyclePhase == CreatureLifecyclePhase.DeadResolving)
            {
                // The body stops and loses gravity on every DeadResolving frame, and no shot is
                // processed.
                Rigidbody2D body = _ownerRuntime.Rigidbody;
                body.linearVelocity = Vector2.zero;
                body.gravityScale = 0.0f;
                return;
            }

            // Any other non-Alive phase only updates the ring.
            if (frame.LifecyclePhase != CreatureLifecyclePhase.Alive)
                return;

            ApplyWeaponFrame(summonerFrame.WeaponFrame);
        }

        public override void ResetForReuse()
        {
            _aggroPresentation?.ResetForReuse();

            _ownerRuntime = null;
            _runtimeBindings = null;
            _homingProjectiles = null;
            _projectileSpawnRandom = null;
            _finalProjectileSpeed = 0.0f;
            _turnRateDegreesPerSecond = 0.0f;
            _maximumDeviationDegrees = 0.0f;
            _lastLaunchedAttackId = default;
            _hasLaunchedAttack = false;
            _interceptionCapabilities = ProjectileInterceptionCapabilities.None;
            _isBound = false;
        }

        /// <summary>
        /// Turns a weapon frame's shot into at most one homing projectile per attack id.
        /// </summary>
        private void ApplyWeaponFrame(EnemyRangedWeaponFrame frame)
        {
            if (!frame.IsInitialized)
                throw new ArgumentException("Summoner weapon frame должен быть инициализирован.", nameof(frame));

            if (!frame.HasShot)
                return;

            EnemyRangedShotSnapshot shot = frame.ShotSnapshot;
            EnsureShotBelongsToOwner(shot);

            CreatureAttackId attackId = shot.Attack.AttackId;
            if (_hasLaunchedAttack && _lastLaunchedAttackId == attackId)
                return;

            // The spawn point is resolved first, because the initial direction is measured from
            // it.
            WorldPosition2D projectileSpawnPosition = ResolveProjectileSpawnPosition(shot);
            AimDirection2D projectileInitialDirection =
                ResolveProjectileInitialDirection(shot, projectileSpawnPosition);

            // Shape, speed and lifetime come from the shot; final speed, turn rate, deviation and
            // interception come from the weapon values copied in Bind.
            HomingProjectileLaunchData2D launchData = new HomingProjectileLaunchData2D(
                shot.Attack,
                projectileSpawnPosition,
                projectileInitialDirection,
                shot.ProjectileRadius,
                shot.ProjectileLength,
                shot.ProjectileSpeed,
                _finalProjectileSpeed,
                shot.ProjectileLifetime,
                _turnRateDegreesPerSecond,
                _maximumDeviationDegrees,
                _interceptionCapabilities);

            // The projectile instance belongs to the pool; this controller keeps no reference to
            // it.
            _homingProjectiles.Rent(_projectilePrefab, launchData);
            // The attack id is recorded only after Rent returns, so if Rent throws, the next frame
            // with the same shot tries again.
            _lastLaunchedAttackId = attackId;
            _hasLaunchedAttack = true;
        }

        /// <summary>
        /// Adds an independent random offset on each axis. With X bounds -0.75..0.75 and a sample
        /// of 0.9, X moves by -0.75 + 1.5·0.9 = 0.6. X is drawn before Y.
        /// </summary>
        private WorldPosition2D ResolveProjectileSpawnPosition(EnemyRangedShotSnapshot shot)
        {
            WorldPosition2D sourceSpawn = shot.ProjectileSpawnPoint;
            if (!_randomProjectileSpawnOffsetEnabled)
                return sourceSpawn;

            float randomOffsetX = ResolveRandomOffset(
                _projectileSpawnOffsetMinX,
                _projectileSpawnOffsetMaxX);
            float randomOffsetY = ResolveRandomOffset(
                _projectileSpawnOffsetMinY,
                _projectileSpawnOffsetMaxY);

            return new WorldPosition2D(
                sourceSpawn.X + randomOffsetX,
                sourceSpawn.Y + randomOffsetY);
        }

        /// <summary>
        /// Re-aims only when offsets are enabled, a player is bound and that player is the shot's
        /// intended target. Spawn (2, 1) and player center (5, 5) give direction (3, 4), with
        /// squared length 25. In every other case the shot's aim is kept.
        /// </summary>
        private AimDirection2D ResolveProjectileInitialDirection(
            EnemyRangedShotSnapshot shot,
            WorldPosition2D spawnPosition)
        {
            if (!_randomProjectileSpawnOffsetEnabled)
                return shot.AimDirection;

            if (!_runtimeBindings.HasPlayer)
                return shot.AimDirection;

            PlayerRuntime player = _runtimeBindings.Player;
            if (player.EntityId != shot.Attack.IntendedTargetId)
                return shot.AimDirection;

            WorldPosition2D targetCenter = player.CaptureBoundsObservation().Center;
            float toTargetX = targetCenter.X - spawnPosition.X;
            float toTargetY = targetCenter.Y - spawnPosition.Y;
            // Squared in double so large coordinates don't overflow as they could in float. NaN
            // from bad coordinates is still caught below.
            double magnitudeSqr = toTargetX * (double)toTargetX + toTargetY * (double)toTargetY;
            if (double.IsNaN(magnitudeSqr) ||
                double.IsInfinity(magnitudeSqr) ||
                magnitudeSqr <= MinimumDirectionMagnitudeSqr)
            {
                return shot.AimDirection;
            }

            return new AimDirection2D(toTargetX, toTargetY);
        }

        /// <summary>
        /// NextDouble lies in [0, 1), so the result lies in [minimum, maximum). Equal bounds return
        /// at once and draw no sample, so a fixed axis leaves the sequence for the other axis
        /// unchanged.
        /// </summary>
        private float ResolveRandomOffset(float minimum, float maximum)
        {
            if (_projectileSpawnRandom == null)
            {
                throw new InvalidOperationException(
                    "Summoner projectile spawn random ещё не инициализирован.");
            }

            if (minimum == maximum)
                return minimum;

            double sample = _projectileSpawnRandom.NextDouble();
            return minimum + (maximum - minimum) * (float)sample;
        }

        private void EnsureShotBelongsToOwner(EnemyRangedShotSnapshot shot)
        {
            if (!shot.IsInitialized)
                throw new ArgumentException("Summoner shot snapshot должен быть инициализирован.", nameof(shot));

            // The shot must come from this enemy and carry an intended target; re-aiming later
            // compares that target with the player.
            if (shot.Attack.SourceEntityId != _ownerRuntime.EntityId ||
                shot.Attack.SourceFaction != CreatureFaction.Enemy ||
                !shot.Attack.HasIntendedTarget)
            {
                throw new InvalidOperationException(
                    "Summoner shot имеет некорректный source или target-lock.");
            }
        }

        private void EnsureBound()
        {
            // Maximum deviation is not checked here; only speed and turn rate must be positive.
            if (!_isBound ||
                _ownerRuntime == null ||
                _runtimeBindings == null ||
                _homingProjectiles == null ||
                _projectileSpawnRandom == null ||
                _finalProjectileSpeed <= 0.0f ||
                _turnRateDegreesPerSecond <= 0.0f)
            {
                throw new InvalidOperationException(
                    "Summoner Runtime Controller ещё не связан с активным врагом.");
            }
        }

        private static void ValidateSpawnOffsetRange(
            float minimum,
            float maximum,
            string minimumName,
            string maximumName)
        {
            EnsureFiniteSpawnOffset(minimum, minimumName);
            EnsureFiniteSpawnOffset(maximum, maximumName);

            // Equal bounds are allowed and give a fixed offset on that axis.
            if (minimum > maximum)
            {
                throw new InvalidOperationException(
                    $"{minimumName} не может быть больше {maximumName}.");
            }
        }

        private static void EnsureFiniteSpawnOffset(float value, string parameterName)
        {
            // NaN is tested explicitly because it fails every comparison and would pass the range
            // tests.
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value < -MaximumAbsoluteSpawnOffset ||
                value > MaximumAbsoluteSpawnOffset)
            {
                throw new InvalidOperationException(
                    $"{parameterName} должен находиться в диапазоне " +
                    $"[-{MaximumAbsoluteSpawnOffset}, " +
                    $"{MaximumAbsoluteSpawnOffset}].");
            }
        }
    }
}
