/*
 * Builds an EnemyDefinition from an authored enemy asset by combining compiled movement, stats and
 * contact attack definitions with the meta experience reward. Three parts are checked for null
 * first and raise InvalidOperationException directly: the movement settings, the dash settings
 * nested inside them, and the contact attack settings. Everything after that runs inside a try
 * that rethrows any ArgumentException as InvalidOperationException naming the asset.
 */
using System;
using Raid.Content.Gameplay.Definitions;
using Raid.Gameplay.Definitions;

namespace Raid.Content.Compilation.Gameplay
{
    public static class EnemyDefinitionCompiler
    {
        public static EnemyDefinition Compile(EnemyDefinitionSO source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            CreatureMovementSettings movement = source.Movement;

            if (movement == null)
            {
                throw new InvalidOperationException(
                    $"Enemy definition '{source.name}' " +
                    "не содержит movement settings.");
            }

            // Dash settings live inside the movement settings, so this check must follow the
            // movement null check.
            CreatureDashSettings dash = movement.Dash;

            if (dash == null)
            {
                throw new InvalidOperationException(
                    $"Enemy definition '{source.name}' " +
                    "не содержит dash settings.");
            }

            EnemyContactAttackSettings contactAttack =
                source.ContactAttack;

            if (contactAttack == null)
            {
                throw new InvalidOperationException(
                    $"Enemy definition '{source.name}' " +
                    "не содержит contact attack settings.");
            }

            try
            {
                // Stats are not null-checked above. A null Stats makes
                // CreatureStatsDefinitionCompiler throw ArgumentNullException, which derives from
                // ArgumentException and so is wrapped by the catch below with this enemy's name.
                var statsDefinition =
                    CreatureStatsDefinitionCompiler.Compile(source.Stats);

                // The dash definition is built first because the movement definition takes it as
                // one of its arguments.
                var dashDefinition = new CreatureDashDefinition(
                    dash.Speed,
                    dash.Duration,
                    dash.Cooldown,
                    dash.AirDashCount
                );

                var movementDefinition = new CreatureMovementDefinition(
                    movement.MaximumHorizontalSpeed,
                    movement.GroundAcceleration,
                    movement.GroundDeceleration,
                    movement.AirAcceleration,
                    movement.AirDeceleration,
                    movement.JumpSpeed,
                    movement.CoyoteTime,
                    movement.JumpBufferTime,
                    movement.JumpCutMultiplier,
                    movement.MaximumFallSpeed,
                    movement.FastFallAcceleration,
                    movement.MaximumFastFallSpeed,
                    dashDefinition,
                    movement.BackpedalMovementMultiplier
                );

                var contactAttackDefinition =
                    new EnemyContactAttackDefinition(
                        contactAttack.Damage,
                        contactAttack.BaseKnockbackVelocity,
                        contactAttack.KnockbackAngleDegrees,
                        contactAttack.HitStunDuration
                    );

                // MetaExperienceReward is passed through unchanged.
                return new EnemyDefinition(
                    movementDefinition,
                    statsDefinition,
                    contactAttackDefinition,
                    source.MetaExperienceReward
                );
            }
            catch (ArgumentException exception)
            {
                throw new InvalidOperationException(
                    $"Не удалось скомпилировать enemy definition " +
                    $"'{source.name}'.",
                    exception
                );
            }
        }
    }
}
