/*
 * Builds an ExplosiveBarrelDefinition from authored barrel settings. It copies damage, knockback,
 * radius and fuse duration, compiles the optional applied effect, and rethrows any
 * ArgumentException as InvalidOperationException naming the barrel.
 */
using System;
using Raid.Content.Gameplay.ExplosiveBarrels;
using Raid.Gameplay.ExplosiveBarrels;

namespace Raid.Content.Compilation.Gameplay
{
    public static class ExplosiveBarrelDefinitionCompiler
    {
        public static ExplosiveBarrelDefinition Compile(
            ExplosiveBarrelSettingsSO source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            try
            {
                // A null effect stays null. A broken effect fails in the effect compiler, whose
                // InvalidOperationException is not an ArgumentException and so passes through this
                // catch unwrapped.
                var appliedEffect = source.AppliedEffect == null
                    ? null
                    : CreatureEffectDefinitionCompiler.Compile(
                        source.AppliedEffect);

                return new ExplosiveBarrelDefinition(
                    source.OutgoingDamage,
                    source.BaseKnockbackVelocity,
                    source.Radius,
                    source.FuseDuration,
                    appliedEffect);
            }
            catch (ArgumentException exception)
            {
                throw new InvalidOperationException(
                    $"Не удалось скомпилировать explosive barrel settings " +
                    $"'{source.name}'.",
                    exception);
            }
        }
    }
}
