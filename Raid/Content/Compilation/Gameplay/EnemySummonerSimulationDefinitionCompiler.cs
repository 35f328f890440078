/*
 * Builds an EnemySummonerSimulationDefinition from an authored summoner asset: a summoner AI
 * definition and a homing weapon that wraps an ordinary ranged shot. The first shot is an
 * EnemyRangedWeaponDefinition filled partly from weapon settings and partly from fixed or AI
 * values. The homing layer adds the final speed, turn rate and maximum deviation. Missing settings
 * throw InvalidOperationException directly, and ArgumentExceptions during construction are
 * rethrown as InvalidOperationException naming the asset.
 */
using System;
using Raid.Gameplay.Enemies.Summoner;
using Raid.Gameplay.Weapons;
using Raid.Gameplay.Weapons.EnemyRanged;
using Raid.Gameplay.Weapons.EnemySummoner;
using Raid.Content.Gameplay.Definitions;

namespace Raid.Content.Compilation.Gameplay
{
    public static class EnemySummonerSimulationDefinitionCompiler
    {
        public static EnemySummonerSimulationDefinition Compile(
            EnemySummonerSimulationDefinitionSO source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // Both settings are read before either is checked. The AI check runs first, so an
            // asset missing both reports only the AI settings.
            EnemySummonerAiSettings aiSettings = source.Ai;
            EnemySummonerWeaponSettings weaponSettings = source.Weapon;

            if (aiSettings == null)
            {
                throw new InvalidOperationException(
                    $"Summoner simulation definition " +
                    $"'{source.name}' не содержит AI settings.");
            }

            if (weaponSettings == null)
            {
                throw new InvalidOperationException(
                    $"Summoner simulation definition " +
                    $"'{source.name}' не содержит weapon settings.");
            }

            try
            {
                var aiDefinition = new EnemySummonerAiDefinition(
                    aiSettings.BaseAggroRadius,
                    aiSettings.EngagedAggroRadius,
                    aiSettings.ExpandDuration,
                    aiSettings.ReturnDuration
                );

                // The shot's maximum distance comes from the AI's EngagedAggroRadius, not from
                // weapon settings, so changing that radius changes both values. Aim timing is
                // fixed at OnFire, and the active movement multiplier slot is fixed at 1f, so
                // neither can be authored for the summoner.
                var initialShot = new EnemyRangedWeaponDefinition(
                    weaponSettings.Damage,
                    weaponSettings.PreparationDuration,
                    weaponSettings.BetweenShotsDuration,
                    weaponSettings.MagazineSize,
                    weaponSettings.ReloadDuration,
                    aiSettings.EngagedAggroRadius,
                    weaponSettings.ProjectileSpawnOffset,
                    weaponSettings.ProjectileRadius,
                    weaponSettings.ProjectileLength,
                    weaponSettings.InitialProjectileSpeed,
                    weaponSettings.ProjectileLifetime,
                    weaponSettings.BaseKnockbackVelocity,
                    weaponSettings.HitReactionDuration,
                    RangedAimCommitTiming.OnFire,
                    1f,
                    ProjectileInterceptionCapabilitiesCompiler.Compile(
                        weaponSettings.InterceptionCapabilities
                    )
                );

                // InitialProjectileSpeed goes into the inner shot, while FinalProjectileSpeed is
                // given to this wrapper.
                var homingDefinition = new EnemySummonerWeaponDefinition(
                    initialShot,
                    weaponSettings.FinalProjectileSpeed,
                    weaponSettings.HomingTurnRateDegreesPerSecond,
                    weaponSettings.MaximumHomingDeviationDegrees
                );

                return new EnemySummonerSimulationDefinition(
                    aiDefinition,
                    homingDefinition
                );
            }
            catch (ArgumentException exception)
            {
                throw new InvalidOperationException(
                    $"Не удалось скомпилировать Summoner simulation definition " +
                    $"'{source.name}'.",
                    exception
                );
            }
        }
    }
}
