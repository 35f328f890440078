/*
 * Builds an EnemyBomberSimulationDefinition from an authored bomber asset. The asset must carry AI
 * settings, weapon settings and a shard burst inside the weapon settings. Each missing part throws
 * InvalidOperationException at once, before any definition is built. Inside the try, a ranged AI
 * definition and the weapon pieces are built bottom-up: the thrown bomb, the primary explosion
 * area, the shard burst, and the bomber weapon that groups them. Any ArgumentException from those
 * steps is rethrown as InvalidOperationException naming the asset.
 */
using System;
using Raid.Gameplay.Explosions;
using Raid.Gameplay.Enemies.Bomber;
using Raid.Gameplay.Enemies.Ranged;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Weapons.EnemyBomber;
using Raid.Gameplay.Weapons.EnemyThrower;
using Raid.Content.Gameplay.Definitions;

namespace Raid.Content.Compilation.Gameplay
{
    public static class EnemyBomberSimulationDefinitionCompiler
    {
        public static EnemyBomberSimulationDefinition Compile(
            EnemyBomberSimulationDefinitionSO source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // The bomber reuses the ranged enemy's AI settings and definition type, so the same
            // fourteen values are copied in the same order as in the ranged and thrower compilers.
            EnemyRangedAiSettings aiSettings = source.Ai;

            if (aiSettings == null)
            {
                throw new InvalidOperationException(
                    $"Bomber simulation definition " +
                    $"'{source.name}' не содержит AI settings.");
            }

            EnemyBomberWeaponSettings weaponSettings = source.Weapon;

            if (weaponSettings == null)
            {
                throw new InvalidOperationException(
                    $"Bomber simulation definition " +
                    $"'{source.name}' не содержит weapon settings.");
            }

            // The shard burst is nested inside the weapon settings, so it can only be checked
            // after the weapon null check above.
            ExplosiveBurstSettings shardBurstSettings =
                weaponSettings.ShardBurst;

            if (shardBurstSettings == null)
            {
                throw new InvalidOperationException(
                    $"Bomber simulation definition " +
                    $"'{source.name}' не содержит shard burst settings.");
            }

            try
            {
                var aiDefinition = new EnemyRangedAiDefinition(
                    aiSettings.AggroRadius,
                    aiSettings.DisengageRadius,
                    aiSettings.LostSightGraceDuration,
                    aiSettings.MaximumEngagementVerticalDelta,
                    aiSettings.MinimumPatrolDistance,
                    aiSettings.MaximumPatrolDistance,
                    aiSettings.MinimumPatrolIdleDuration,
                    aiSettings.MaximumPatrolIdleDuration,
                    aiSettings.MinimumHomeIdleDuration,
                    aiSettings.MaximumHomeIdleDuration,
                    aiSettings.PatrolArrivalDistance,
                    aiSettings.PatrolTravelTimeout,
                    aiSettings.PreferredDistancePercent,
                    aiSettings.RetreatDistancePercent
                );

                // The bomb throw is described by a thrower weapon definition. Its damage slot
                // receives ShardDamage, while PrimaryExplosionDamage is passed separately to the
                // bomber weapon below. Its interception capabilities are fixed at None instead of
                // being read from the asset.
                var throwerWeaponDefinition =
                    new EnemyThrowerWeaponDefinition(
                        weaponSettings.ShardDamage,
                        weaponSettings.PreparationDuration,
                        weaponSettings.BetweenShotsDuration,
                        weaponSettings.MagazineSize,
                        weaponSettings.ReloadDuration,
                        weaponSettings.MaxDistance,
                        weaponSettings.BombRadius,
                        weaponSettings.BombLength,
                        weaponSettings.BombLaunchSpeed,
                        weaponSettings.MinimumArcHeight,
                        weaponSettings.PreferredArcHeight,
                        weaponSettings.MaximumArcHeight,
                        weaponSettings.FuseDuration,
                        weaponSettings.BaseKnockbackVelocity,
                        weaponSettings.HitReactionDuration,
                        weaponSettings.ActiveMovementMultiplier,
                        ProjectileInterceptionCapabilities.None
                    );

                var primaryExplosionHit =
                    new ExplosiveAreaHitDefinition(
                        weaponSettings.PrimaryExplosionRadius
                    );

                // Unlike the bomb itself, the shards take their interception capabilities from the
                // authored burst settings through ProjectileInterceptionCapabilitiesCompiler.
                var shardBurst = new ExplosiveBurstDefinition(
                    shardBurstSettings.ProjectileCount,
                    shardBurstSettings.AngleOffsetDegrees,
                    shardBurstSettings.SpawnOffset,
                    shardBurstSettings.ProjectileRadius,
                    shardBurstSettings.ProjectileLength,
                    shardBurstSettings.ProjectileSpeed,
                    shardBurstSettings.ProjectileLifetime,
                    shardBurstSettings.ProjectileMaxDistance,
                    ProjectileInterceptionCapabilitiesCompiler.Compile(
                        shardBurstSettings.InterceptionCapabilities
                    )
                );

                // The thrower, area-hit and burst definitions must already exist, because this
                // constructor receives them as finished objects.
                var weaponDefinition = new EnemyBomberWeaponDefinition(
                    throwerWeaponDefinition,
                    weaponSettings.PrimaryExplosionDamage,
                    primaryExplosionHit,
                    shardBurst
                );

                return new EnemyBomberSimulationDefinition(
                    aiDefinition,
                    weaponDefinition
                );
            }
            catch (ArgumentException exception)
            {
                throw new InvalidOperationException(
                    $"Не удалось скомпилировать bomber simulation definition '{source.name}'.",
                    exception
                );
            }
        }
    }
}
