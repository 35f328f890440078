/*
 * Copies every authored laser setting into a PlayerLaserWeaponDefinition with no conversion:
 * per-tick damage and costs, timing, time scale, turning, range, capsule thickness and knockback.
 */
using Raid.Content.Gameplay.Definitions;
using Raid.Gameplay.Weapons.PlayerLaser;

namespace Raid.Content.Compilation.Gameplay
{
    /// <summary>
    /// Компилирует authoring-настройки лазера в runtime-definition.
    /// </summary>
    public static class PlayerLaserWeaponDefinitionCompiler
    {
        public static PlayerLaserWeaponDefinition Compile(PlayerLaserWeaponSettings source)
        {
            if (source == null)
            {
                throw new System.ArgumentNullException(nameof(source));
            }

            // The arguments are positional and copied unchanged, so their order must match the
            // constructor's parameter order; swapping two values of the same type would still
            // compile.
            return new PlayerLaserWeaponDefinition(
                source.DamagePerTick,
                source.HealthCostPerTick,
                source.BloodStacksPerTick,
                source.TickInterval,
                source.StartupHealthCost,
                source.PreparationDuration,
                source.MinimumBurstDuration,
                source.MaximumBurstDuration,
                source.CooldownDuration,
                source.ActiveMovementMultiplier,
                source.ActiveTimeScaleMultiplier,
                source.TimeScaleEnterDuration,
                source.TimeScaleExitDuration,
                source.MaximumTurnSpeed,
                source.TurnAcceleration,
                source.TurnDeceleration,
                source.MaxDistance,
                source.CapsuleThickness,
                source.BaseKnockbackVelocity);
        }
    }
}
