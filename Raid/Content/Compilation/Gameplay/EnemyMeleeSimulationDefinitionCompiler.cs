/*
 * Builds an EnemyMeleeSimulationDefinition from an authored melee asset: a melee AI definition
 * plus a melee weapon definition that embeds a sweep shape. Missing AI or weapon settings throw
 * InvalidOperationException before anything is built. Later ArgumentExceptions from the
 * constructors are caught and rethrown as InvalidOperationException that names the asset, with the
 * original as the inner exception.
 */
using System;
using Raid.Gameplay.Enemies.Melee;
using Raid.Gameplay.Weapons.EnemyMelee;
using Raid.Content.Gameplay.Definitions;

namespace Raid.Content.Compilation.Gameplay
{
    public static class EnemyMeleeSimulationDefinitionCompiler
    {
        public static EnemyMeleeSimulationDefinition Compile(
            EnemyMeleeSimulationDefinitionSO source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            EnemyMeleeAiSettings aiSettings = source.Ai;

            if (aiSettings == null)
            {
                throw new InvalidOperationException(
                    $"Melee simulation definition " +
                    $"'{source.name}' не содержит AI settings.");
            }

            EnemyMeleeWeaponSettings weaponSettings = source.Weapon;

            if (weaponSettings == null)
            {
                throw new InvalidOperationException(
                    $"Melee simulation definition " +
                    $"'{source.name}' не содержит weapon settings.");
            }

            try
            {
                // Takes the same first thirteen values that the other compilers pass to the ranged
                // AI definition, without RetreatDistancePercent.
                var aiDefinition = new EnemyMeleeAiDefinition(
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
                    aiSettings.PreferredDistancePercent
                );

                // The sweep is built first because the weapon definition receives it as one
                // argument. It holds the attack radius, the capsule thickness and the start and
                // end sweep angles in degrees.
                var sweepDefinition =
                    new EnemyMeleeSweepDefinition(
                        weaponSettings.AttackRadius,
                        weaponSettings.CapsuleThickness,
                        weaponSettings.SweepStartAngleDegrees,
                        weaponSettings.SweepEndAngleDegrees
                    );

                // Movement multipliers are passed for both the preparation and the active phase,
                // while the ranged and thrower weapons receive only the active one.
                var weaponDefinition = new EnemyMeleeWeaponDefinition(
                    weaponSettings.BaseDamage,
                    weaponSettings.PreparationDuration,
                    weaponSettings.ActiveDuration,
                    weaponSettings.RecoveryDuration,
                    sweepDefinition,
                    weaponSettings.BaseKnockbackVelocity,
                    weaponSettings.KnockbackAngleDegrees,
                    weaponSettings.HitReactionDuration,
                    weaponSettings.ActiveMovementMultiplier,
                    weaponSettings.PreparationMovementMultiplier
                );

                // The AI and weapon definitions are built independently and are only paired here.
                return new EnemyMeleeSimulationDefinition(
                    aiDefinition,
                    weaponDefinition
                );
            }
            catch (ArgumentException exception)
            {
                throw new InvalidOperationException(
                    $"Не удалось скомпилировать melee simulation definition '{source.name}'.",
                    exception
                );
            }
        }
    }
}
