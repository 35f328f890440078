/*
 * Compiles authored ranged weapon settings into a PlayerRangedWeaponDefinition. Numeric fields are
 * copied unchanged, the aim-lock checkbox becomes a RangedAimCommitTiming value, and an optional
 * blood crystal profile is compiled with the given effect catalog.
 */
using Raid.Content.Gameplay.Definitions;
using Raid.Gameplay.BloodCrystals;
using Raid.Gameplay.Weapons;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Weapons.PlayerRanged;

namespace Raid.Content.Compilation.Gameplay
{
    /// <summary>
    /// Компилирует authoring-настройки дистанционного оружия в runtime-definition.
    /// </summary>
    public static class PlayerRangedWeaponDefinitionCompiler
    {
        /// <summary>
        /// Overload without an effect catalog; if a blood crystal profile is present, it is then
        /// compiled with a null catalog.
        /// </summary>
        public static PlayerRangedWeaponDefinition Compile(PlayerRangedWeaponSettings source)
        {
            return Compile(source, null);
        }

        public static PlayerRangedWeaponDefinition Compile(
            PlayerRangedWeaponSettings source,
            CreatureEffectCatalog effectCatalog)
        {
            if (source == null)
            {
                throw new System.ArgumentNullException(nameof(source));
            }

            // Stays at the default value of BloodCrystalProfileDefinition when no profile is
            // assigned, so the weapon is still built without one.
            var runtimeBloodCrystalProfile = default(BloodCrystalProfileDefinition);

            if (source.BloodCrystalProfile != null)
            {
                // The effect catalog is used only on this path; a weapon without a profile never
                // reads it.
                runtimeBloodCrystalProfile = BloodCrystalProfileDefinitionCompiler.Compile(
                    source.BloodCrystalProfile,
                    effectCatalog);
            }

            // The authoring checkbox picks when aim is committed: checked commits at preparation
            // start, unchecked when the shot fires.
            return new PlayerRangedWeaponDefinition(
                source.BaseDamage,
                source.HealthCost,
                source.MaximumHealthDamageMultiplier,
                source.PreparationDuration,
                source.RecoveryDuration,
                source.MaxDistance,
                source.ProjectileSpawnOffset,
                source.ProjectileRadius,
                source.ProjectileLength,
                source.ProjectileSpeed,
                source.ProjectileLifetime,
                source.BaseKnockbackVelocity,
                source.HitReactionDuration,
                source.LockAimOnPreparationStart
                    ? RangedAimCommitTiming.OnPreparationStart
                    : RangedAimCommitTiming.OnFire,
                runtimeBloodCrystalProfile,
                source.ActiveMovementMultiplier);
        }
    }
}
