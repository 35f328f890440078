/*
 * Builds an EnemyRangedSimulationDefinition from an authored ranged asset. AI and weapon settings
 * are required, and a missing one throws InvalidOperationException before construction starts. The
 * method copies fourteen AI values into an EnemyRangedAiDefinition and converts the authored
 * aim-lock flag and interception capabilities. It then passes everything to
 * EnemyRangedWeaponDefinition in its parameter order. Any ArgumentException from those
 * constructors or converters is rethrown as InvalidOperationException carrying the asset name.
 */
using System;
using Raid.Gameplay.Enemies.Ranged;
using Raid.Gameplay.Weapons;
using Raid.Gameplay.Weapons.EnemyRanged;
using Raid.Content.Gameplay.Definitions;

namespace Raid.Content.Compilation.Gameplay
{
    public static class EnemyRangedSimulationDefinitionCompiler
    {
        public static EnemyRangedSimulationDefinition Compile(
            EnemyRangedSimulationDefinitionSO source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // The same settings type is also read by the thrower and bomber compilers, which build
            // the AI definition the same way.
            EnemyRangedAiSettings aiSettings = source.Ai;

            if (aiSettings == null)
            {
                throw new InvalidOperationException(
                    $"Ranged simulation definition " +
                    $"'{source.name}' не содержит AI settings.");
            }

            EnemyRangedWeaponSettings weaponSettings = source.Weapon;

            if (weaponSettings == null)
            {
                throw new InvalidOperationException(
                    $"Ranged simulation definition " +
                    $"'{source.name}' не содержит weapon settings.");
            }

            // The null checks stay outside the try and throw InvalidOperationException, which the
            // catch below does not handle, so their messages reach the caller as written.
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

                // An authored bool picks when the aim direction is fixed. True locks it when
                // preparation starts. False locks it when the shot fires, so the shooter
                // keeps tracking the target through the wind-up.
                RangedAimCommitTiming aimCommitTiming =
                    weaponSettings.LockAimOnPreparationStart
                        ? RangedAimCommitTiming.OnPreparationStart
                        : RangedAimCommitTiming.OnFire;

                // The arguments are positional and must match the constructor order exactly.
                // Damage, timings, projectile shape and knockback are passed as authored. The
                // summoner compiler builds the same type with its own values for distance, aim
                // timing and movement multiplier.
                var weaponDefinition = new EnemyRangedWeaponDefinition(
                    weaponSettings.BaseDamage,
                    weaponSettings.PreparationDuration,
                    weaponSettings.BetweenShotsDuration,
                    weaponSettings.MagazineSize,
                    weaponSettings.ReloadDuration,
                    weaponSettings.MaxDistance,
                    weaponSettings.ProjectileSpawnOffset,
                    weaponSettings.ProjectileRadius,
                    weaponSettings.ProjectileLength,
                    weaponSettings.ProjectileSpeed,
                    weaponSettings.ProjectileLifetime,
                    weaponSettings.BaseKnockbackVelocity,
                    weaponSettings.HitReactionDuration,
                    aimCommitTiming,
                    weaponSettings.ActiveMovementMultiplier,
                    ProjectileInterceptionCapabilitiesCompiler.Compile(
                        weaponSettings.InterceptionCapabilities
                    )
                );

                // Pairs the compiled AI and weapon. Nothing else from the asset is read.
                return new EnemyRangedSimulationDefinition(
                    aiDefinition,
                    weaponDefinition
                );
            }
            catch (ArgumentException exception)
            {
                throw new InvalidOperationException(
                    $"Не удалось скомпилировать " +
                    $"ranged simulation definition " +
                    $"'{source.name}'.",
                    exception
                );
            }
        }
    }
}
