/*
 * Turns the player's simulated ranged-weapon state into pooled projectiles. Bind checks its
 * arguments and the configuration, prewarms the shared projectile pool with the configured prefab,
 * and stores the owner and the pool. ApplySimulationFrame requires that binding and accepts only
 * frames for the owner's entity in the Player faction. It passes any weapon frame on to be
 * launched. The same attack id arriving in consecutive shots launches only one projectile.
 * ResetForReuse forgets the owner, the pool and the last attack, so the component can be bound
 * again.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Weapons.PlayerRanged;
using UnityEngine;

namespace Raid.Gameplay.Unity.Weapons.PlayerRanged
{
    [DisallowMultipleComponent]
    public sealed class PlayerRangedWeaponRuntime2D : PlayerRuntimeController2D
    {
        /// <summary>
        /// Number of projectile instances requested from the pool at bind time. Zero is allowed.
        /// </summary>
        [SerializeField]
        [Min(0)]
        private int _projectilePrewarmCount = 8;

        [SerializeField]
        private ProjectileRuntime2D _projectilePrefab;

        private PlayerRuntime _ownerRuntime;
        private ProjectilePoolRuntime2D _projectiles;
        /// <summary>
        /// Compared only while _hasLaunchedAttack is true, so the default value never suppresses
        /// the first shot after binding.
        /// </summary>
        private CreatureAttackId _lastLaunchedAttackId;
        private bool _hasLaunchedAttack;
        /// <summary>
        /// Set only at the end of a successful Bind and cleared by ResetForReuse. Bind throws while
        /// it is set.
        /// </summary>
        private bool _isBound;

        public override bool IsBound => _isBound;

        /// <summary>
        /// Reads only the owner's anchors and this component's own serialized fields, and throws on
        /// the first rule that fails.
        /// </summary>
        public override void ValidateConfiguration(PlayerRuntime ownerRuntime)
        {
            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            CreatureAnchors2D anchors = ownerRuntime.Anchors;
            if (anchors == null)
            {
                throw new InvalidOperationException("PlayerRuntime не содержит CreatureAnchors2D.");
            }

            Transform weaponMount = anchors.WeaponMount;
            if (weaponMount == null)
            {
                throw new InvalidOperationException("CreatureAnchors2D не содержит Weapon Mount.");
            }

            // The component must sit on a descendant of the weapon mount, not on the mount itself.
            if (transform == weaponMount || !transform.IsChildOf(weaponMount))
            {
                throw new InvalidOperationException(
                    "Player Ranged Weapon Runtime должен находиться на отдельном дочернем GameObject внутри Weapon Mount.");
            }

            if (!enabled)
            {
                throw new InvalidOperationException("Player Ranged Weapon Runtime должен быть включён на prefab игрока.");
            }

            if (_projectilePrefab == null)
            {
                throw new InvalidOperationException("Player Ranged Weapon Runtime не содержит projectile prefab.");
            }

            // A prefab asset has no valid scene, while an object placed in a scene does.
            if (_projectilePrefab.gameObject.scene.IsValid())
            {
                throw new InvalidOperationException("Projectile Prefab должен ссылаться на prefab asset, а не объект сцены.");
            }

            if (_projectilePrewarmCount < 0)
            {
                throw new InvalidOperationException("Projectile prewarm count не может быть отрицательным.");
            }
        }

        /// <summary>
        /// Every check runs before any field is written, so a call that throws leaves the component
        /// unbound. Prewarm also runs before the owner and pool are stored.
        /// </summary>
        public override void Bind(
            PlayerRuntime ownerRuntime,
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ProjectilePoolRuntime2D projectiles,
            HomingProjectilePoolRuntime2D homingProjectiles,
            ExplosiveProjectilePoolRuntime2D explosives)
        {
            if (_isBound)
            {
                throw new InvalidOperationException(
                    "Player Ranged Weapon Runtime уже связан с активным игроком.");
            }

            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            if (!ownerRuntime.IsInitialized)
            {
                throw new InvalidOperationException("PlayerRuntime должен быть инициализирован до binding оружия.");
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
                throw new InvalidOperationException("Projectile pool должен быть инициализирован до binding оружия.");
            }

            // Runs again here so binding never proceeds on a configuration that was not checked.
            ValidateConfiguration(ownerRuntime);

            projectiles.Prewarm(_projectilePrefab, _projectilePrewarmCount);

            _ownerRuntime = ownerRuntime;
            _projectiles = projectiles;
            // Clears the duplicate-shot guard so the first shot after binding always launches.
            _lastLaunchedAttackId = default;
            _hasLaunchedAttack = false;
            _isBound = true;
        }

        /// <summary>
        /// Binding is checked first, then the frame itself. A frame with no ranged-weapon part is
        /// ignored without error.
        /// </summary>
        public override void ApplySimulationFrame(CreatureSimulationFrame frame)
        {
            EnsureBound();

            if (!frame.IsInitialized)
            {
                throw new ArgumentException("Simulation frame должен быть инициализирован.", nameof(frame));
            }

            // A frame for another entity or faction is an error, not something to skip.
            if (frame.EntityId != _ownerRuntime.EntityId ||
                frame.Faction != CreatureFaction.Player)
            {
                throw new InvalidOperationException("Simulation frame относится к другой сущности или фракции.");
            }

            if (!frame.HasPlayerRangedWeaponFrame)
            {
                return;
            }

            ApplyWeaponFrame(frame.PlayerRangedWeaponFrame);
        }

        /// <summary>
        /// Only drops references. Projectiles already launched and the pool itself are left as they
        /// are.
        /// </summary>
        public override void ResetForReuse()
        {
            _lastLaunchedAttackId = default;
            _hasLaunchedAttack = false;
            _ownerRuntime = null;
            _projectiles = null;
            _isBound = false;
        }

        /// <summary>
        /// Returns early when the frame has no shot. Otherwise it validates the shot, skips a
        /// repeated attack, builds the launch data and rents one projectile.
        /// </summary>
        private void ApplyWeaponFrame(PlayerRangedWeaponFrame frame)
        {
            if (!frame.IsInitialized)
            {
                throw new ArgumentException(
                    "Player ranged weapon frame должен быть инициализирован.",
                    nameof(frame));
            }

            if (!frame.HasShot)
            {
                return;
            }

            PlayerRangedShotSnapshot shot = frame.ShotSnapshot;
            EnsureShotBelongsToOwner(shot);

            // Example: shots with attack ids 5, 5, 6 launch for the first 5 and for 6 only. Only
            // the last id is remembered, so 5, 6, 5 would launch three times.
            CreatureAttackId attackId = shot.Attack.AttackId;
            if (_hasLaunchedAttack && _lastLaunchedAttackId == attackId)
            {
                return;
            }

            WorldPosition2D spawnPoint = ResolveProjectileSpawnPoint(shot);

            var launchData = new ProjectileLaunchData2D(
                shot.Attack,
                spawnPoint,
                shot.AimDirection,
                shot.ProjectileRadius,
                shot.ProjectileLength,
                shot.ProjectileSpeed,
                shot.ProjectileLifetime,
                shot.MaxDistance,
                shot.ImpactFollowUp);

            // The attack is recorded only after Rent returns. If Rent throws, the same attack can
            // launch on a later frame.
            _projectiles.Rent(_projectilePrefab, launchData);

            _lastLaunchedAttackId = attackId;
            _hasLaunchedAttack = true;
        }

        /// <summary>
        /// With a fire point, the spawn is moved forward from it along the aim: fire point (1, 2),
        /// aim (1, 0) and offset 0.5 give (1.5, 2). The fire point's Z is dropped. Without a fire
        /// point, the simulation's own spawn point is used unchanged.
        /// </summary>
        private WorldPosition2D ResolveProjectileSpawnPoint(PlayerRangedShotSnapshot shot)
        {
            CreatureAnchors2D anchors = _ownerRuntime.Anchors;
            if (!anchors.HasWeaponFirePoint)
            {
                return shot.ProjectileSpawnPoint;
            }

            Vector3 firePointPosition = anchors.WeaponFirePoint.position;
            return new WorldPosition2D(
                firePointPosition.x + shot.AimDirection.X * shot.ProjectileSpawnOffset,
                firePointPosition.y + shot.AimDirection.Y * shot.ProjectileSpawnOffset);
        }

        /// <summary>
        /// Rejects a shot that is uninitialized, comes from another entity or faction, or carries
        /// an intended target.
        /// </summary>
        private void EnsureShotBelongsToOwner(PlayerRangedShotSnapshot shot)
        {
            if (!shot.IsInitialized)
            {
                throw new ArgumentException(
                    "Player ranged shot snapshot должен быть инициализирован.",
                    nameof(shot));
            }

            CreatureAttackPayload attack = shot.Attack;
            if (attack.SourceEntityId != _ownerRuntime.EntityId ||
                attack.SourceFaction != CreatureFaction.Player)
            {
                throw new InvalidOperationException("Player ranged shot относится к другой сущности или фракции.");
            }

            if (attack.HasIntendedTarget)
            {
                throw new InvalidOperationException(
                    "Player ranged shot не должен содержать intended target.");
            }
        }

        /// <summary>
        /// Checks the stored references as well as the flag, so a partly reset state also throws.
        /// </summary>
        private void EnsureBound()
        {
            if (!_isBound || _ownerRuntime == null || _projectiles == null)
            {
                throw new InvalidOperationException(
                    "Player Ranged Weapon Runtime не связан с активным игроком.");
            }
        }
    }
}
