/*
 * Turns a blood crystal authoring asset into a runtime profile. It copies the tuning values, maps
 * the pickup mode to a pickup policy and resolves the optional pickup effect. The effect grant is
 * built inside the constructor call's try block. As a result, an ArgumentException from either the
 * profile constructor or the catalog lookup is rewrapped as an InvalidOperationException that
 * names the asset.
 */
using System;
using Raid.Content.Gameplay.BloodCrystals;
using Raid.Gameplay.BloodCrystals;
using Raid.Gameplay.Effects;

namespace Raid.Content.Compilation.Gameplay
{
    /// <summary>
    /// Компилирует authoring-профиль кровяного кристалла в runtime-definition.
    /// </summary>
    public static class BloodCrystalProfileDefinitionCompiler
    {
        /// <summary>
        /// With no catalog, any pickup effect is compiled straight from its own asset.
        /// </summary>
        public static BloodCrystalProfileDefinition Compile(BloodCrystalSettingsSO source)
        {
            return Compile(source, null);
        }

        /// <summary>
        /// With a catalog the pickup effect is taken from it by id, so the crystal grants the same
        /// definition the rest of the run uses; without one the effect asset is compiled on its
        /// own.
        /// </summary>
        public static BloodCrystalProfileDefinition Compile(
            BloodCrystalSettingsSO source,
            CreatureEffectCatalog effectCatalog)
        {
            // A null source throws ArgumentNullException outside the try block, so it is not
            // rewrapped.
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            try
            {
                // Any pickup mode other than AutomaticPlayer maps to the Contact policy.
                return new BloodCrystalProfileDefinition(
                    new BloodCrystalTypeId(source.TypeId),
                    source.HealAmount,
                    source.WorldLifetime,
                    source.PickupDelay,
                    source.MinimumHorizontalEjectionSpeed,
                    source.MaximumHorizontalEjectionSpeed,
                    source.VerticalEjectionSpeed,
                    source.WorldFadeOutDuration,
                    source.HudLiftDuration,
                    source.HudLiftDistancePixels,
                    source.HudFlightSpeedPixelsPerSecond,
                    source.HudFlightArcHeightPixels,
                    source.HudApproachOffsetFromHealthBarPixels,
                    source.HudAbsorbOffsetFromHealthBarPixels,
                    source.HudArrivalDistancePixels,
                    source.HudAbsorbDuration,
                    CompileEffectGrant(source, effectCatalog),
                    source.PickupMode == BloodCrystalPickupMode.AutomaticPlayer
                        ? BloodCrystalPickupPolicy.AutomaticPlayer
                        : BloodCrystalPickupPolicy.Contact);
            }
            catch (ArgumentException exception)
            {
                // Only ArgumentException is wrapped. The message names the asset, and the original
                // exception is kept as the inner exception.
                throw new InvalidOperationException(
                    $"Не удалось скомпилировать Blood Crystal Profile '{source.name}'.",
                    exception);
            }
        }

        private static BloodCrystalEffectGrantDefinition CompileEffectGrant(
            BloodCrystalSettingsSO source,
            CreatureEffectCatalog effectCatalog)
        {
            // With no pickup effect asset there is no grant, and EffectStackCount is not read.
            if (source.PickupEffect == null)
            {
                return BloodCrystalEffectGrantDefinition.None;
            }

            // The asset is compiled even when a catalog is given, because its id is needed for the
            // lookup.
            CreatureEffectDefinition effect =
                CreatureEffectDefinitionCompiler.Compile(source.PickupEffect);

            // With a catalog, TryGet replaces effect with the catalog's definition for that id. A
            // missing id throws ArgumentException, which Compile then rewraps.
            if (effectCatalog != null &&
                !effectCatalog.TryGet(effect.Id, out effect))
            {
                throw new ArgumentException(
                    $"Blood Crystal Profile '{source.name}' ссылается на эффект " +
                    $"'{source.PickupEffect.name}', которого нет в каталоге.",
                    nameof(source));
            }

            // The grant pairs the resolved effect with the authored stack count.
            return new BloodCrystalEffectGrantDefinition(effect, source.EffectStackCount);
        }
    }
}
