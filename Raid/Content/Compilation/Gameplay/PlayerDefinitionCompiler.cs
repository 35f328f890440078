/*
 * Builds the runtime PlayerDefinition from an authored player asset. It first requires the
 * movement, dash, ranged weapon and laser weapon settings blocks, then compiles stats, dash,
 * movement and both weapons and combines them with the air jump count. Missing blocks are reported
 * as InvalidOperationException naming the asset. Any ArgumentException raised while building a
 * part is wrapped the same way, with the original kept as the inner exception.
 */
using Raid.Content.Gameplay.Definitions;
using Raid.Content.Gameplay.Effects;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Weapons.PlayerLaser;
using Raid.Gameplay.Weapons.PlayerRanged;

namespace Raid.Content.Compilation.Gameplay
{
    /// <summary>
    /// Компилирует authoring-определение игрока в runtime-definition основного билда.
    /// Компилятор вызывается вне общего runtime-скрипта и не добавляет зависимость content в gameplay.
    /// </summary>
    public static class PlayerDefinitionCompiler
    {
        /// <summary>
        /// Convenience overload with no effect catalog; the null is passed on to the ranged weapon
        /// compiler.
        /// </summary>
        public static PlayerDefinition Compile(PlayerDefinitionSO source)
        {
            return Compile(source, null);
        }

        public static PlayerDefinition Compile(
            PlayerDefinitionSO source,
            CreatureEffectCatalog effectCatalog)
        {
            if (source == null)
            {
                throw new System.ArgumentNullException(nameof(source));
            }

            var movement = source.Movement;
            // Missing blocks are checked before the try, so each message names the exact block
            // instead of the generic compile failure below. Movement is checked first because dash
            // is read from it.
            if (movement == null)
            {
                throw new System.InvalidOperationException(
                    $"Player definition '{source.name}' не содержит movement settings.");
            }

            var dash = movement.Dash;
            if (dash == null)
            {
                throw new System.InvalidOperationException(
                    $"Player definition '{source.name}' не содержит dash settings.");
            }

            var weapon = source.RangedWeapon;
            if (weapon == null)
            {
                throw new System.InvalidOperationException(
                    $"Player definition '{source.name}' не содержит ranged weapon settings.");
            }

            var laserWeapon = source.LaserWeapon;
            if (laserWeapon == null)
            {
                throw new System.InvalidOperationException(
                    $"Player definition '{source.name}' не содержит laser weapon settings.");
            }

            try
            {
                // Any ArgumentException from the stats compiler is wrapped by the catch below.
                var stats = CreatureStatsDefinitionCompiler.Compile(source.Stats);

                // Dash is built before movement because the movement definition takes it as an
                // argument.
                var dashDefinition = new CreatureDashDefinition(
                    dash.Speed,
                    dash.Duration,
                    dash.Cooldown,
                    dash.AirDashCount);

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
                    movement.BackpedalMovementMultiplier);

                // Only the ranged weapon receives the effect catalog, which may be null; the laser
                // compiler takes the settings alone.
                var rangedWeaponDefinition = PlayerRangedWeaponDefinitionCompiler.Compile(weapon, effectCatalog);
                var laserWeaponDefinition = PlayerLaserWeaponDefinitionCompiler.Compile(laserWeapon);

                return new PlayerDefinition(
                    movementDefinition,
                    stats,
                    rangedWeaponDefinition,
                    source.AirJumpCount,
                    laserWeaponDefinition);
            }
            catch (System.ArgumentException exception)
            {
                throw new System.InvalidOperationException(
                    $"Не удалось скомпилировать player definition '{source.name}'.",
                    exception);
            }
        }
    }
}
