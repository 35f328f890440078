/*
 * Builds an EnemyThrowerSimulationDefinition from an authored thrower asset, pairing an
 * EnemyRangedAiDefinition with an EnemyThrowerWeaponDefinition. AI and weapon settings must be
 * present, otherwise InvalidOperationException is thrown before construction. Inside the try,
 * fourteen AI values are passed in constructor order, along with the weapon's damage, timing,
 * projectile shape, arc height, knockback and interception values. Any ArgumentException is
 * rethrown as InvalidOperationException naming the asset.
 */
using System;
using Raid.Gameplay.Enemies.Ranged;
using Raid.Gameplay.Enemies.Thrower;
using Raid.Gameplay.Weapons.EnemyThrower;
using Raid.Content.Gameplay.Definitions;

namespace Raid.Content.Compilation.Gameplay
{
    public static class EnemyThrowerSimulationDefinitionCompiler
    {
        public static EnemyThrowerSimulationDefinition Compile(
            EnemyThrowerSimulationDefinitionSO source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // The thrower shares EnemyRangedAiSettings with the ranged and bomber compilers.
            EnemyRangedAiSettings aiSettings = source.Ai;

            if (aiSettings == null)
            {
                throw new InvalidOperationException(
                    $"Thrower simulation definition " +
                    $"'{source.name}' не содержит AI settings.");
            }

            EnemyThrowerWeaponSettings weaponSettings = source.Weapon;

            if (weaponSettings == null)
            {
                throw new InvalidOperationException(
                    $"Thrower simulation definition " +
                    $"'{source.name}' не содержит weapon settings.");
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

                // The arguments are positional, so their order must match the constructor:
                // ProjectileSpeed sits before the three arc heights and ProjectileLifetime after
                // them. The bomber compiler fills the same constructor with BombLaunchSpeed as the
                // speed and FuseDuration in the lifetime slot. Unlike the bomber's fixed None,
                // interception capabilities here are read from the asset.
                var weaponDefinition = new EnemyThrowerWeaponDefinition(
                    weaponSettings.BaseDamage,
                    weaponSettings.PreparationDuration,
                    weaponSettings.BetweenShotsDuration,
                    weaponSettings.MagazineSize,
                    weaponSettings.ReloadDuration,
                    weaponSettings.MaxDistance,
                    weaponSettings.ProjectileRadius,
                    weaponSettings.ProjectileLength,
                    weaponSettings.ProjectileSpeed,
                    weaponSettings.MinimumArcHeight,
                    weaponSettings.PreferredArcHeight,
                    weaponSettings.MaximumArcHeight,
                    weaponSettings.ProjectileLifetime,
                    weaponSettings.BaseKnockbackVelocity,
                    weaponSettings.HitReactionDuration,
                    weaponSettings.ActiveMovementMultiplier,
                    ProjectileInterceptionCapabilitiesCompiler.Compile(
                        weaponSettings.InterceptionCapabilities
                    )
                );

                // Only the AI and weapon are compiled; the asset contributes nothing else.
                return new EnemyThrowerSimulationDefinition(
                    aiDefinition,
                    weaponDefinition
                );
            }
            catch (ArgumentException exception)
            {
                throw new InvalidOperationException(
                    $"Не удалось скомпилировать " +
                    $"thrower simulation definition " +
                    $"'{source.name}'.",
                    exception
                );
            }
        }
    }
}
