/*
 * Carries the same values as EnemyMeleeWeaponDefinition, except that the damage is exposed as
 * Damage. The constructor passes every argument to a definition constructor, so the same
 * validation and exceptions apply, then copies the values out of that definition and sets a flag.
 * IsInitialized checks the flag and then builds a definition again from the stored values, turning
 * any validation exception into false.
 */
namespace Raid.Gameplay.Weapons.EnemyMelee
{
    using System;

    /// <summary>Итоговые базовые параметры оружия перед временными эффектами.</summary>
    public readonly struct EnemyMeleeWeaponEffectiveStats : IEquatable<EnemyMeleeWeaponEffectiveStats>
    {
        /// <summary>
        /// Set only by the constructor, so default(EnemyMeleeWeaponEffectiveStats) has it false; it
        /// also takes part in Equals and GetHashCode.
        /// </summary>
        private readonly bool _isInitialized;

        public EnemyMeleeWeaponEffectiveStats(
            float damage,
            float preparationDuration,
            float activeDuration,
            float recoveryDuration,
            EnemyMeleeSweepDefinition sweep,
            float baseKnockbackVelocity,
            float knockbackAngleDegrees,
            float hitReactionDuration,
            float activeMovementMultiplier = 1f,
            float preparationMovementMultiplier = 1f)
        {
            // Validation is delegated to this definition rather than repeated here, so any change
            // to the definition's rules also changes what this constructor accepts.
            var definition = new EnemyMeleeWeaponDefinition(
                damage,
                preparationDuration,
                activeDuration,
                recoveryDuration,
                sweep,
                baseKnockbackVelocity,
                knockbackAngleDegrees,
                hitReactionDuration,
                activeMovementMultiplier,
                preparationMovementMultiplier);

            // Values are read back from the validated definition, with BaseDamage becoming Damage.
            Damage = definition.BaseDamage;
            PreparationDuration = definition.PreparationDuration;
            ActiveDuration = definition.ActiveDuration;
            PreparationMovementMultiplier = definition.PreparationMovementMultiplier;
            ActiveMovementMultiplier = definition.ActiveMovementMultiplier;
            RecoveryDuration = definition.RecoveryDuration;
            Sweep = definition.Sweep;
            BaseKnockbackVelocity = definition.BaseKnockbackVelocity;
            KnockbackAngleDegrees = definition.KnockbackAngleDegrees;
            HitReactionDuration = definition.HitReactionDuration;
            _isInitialized = true;
        }

        public float Damage { get; }
        public float PreparationDuration { get; }
        public float PreparationMovementMultiplier { get; }
        public float ActiveMovementMultiplier { get; }
        public float ActiveDuration { get; }
        public float RecoveryDuration { get; }
        public EnemyMeleeSweepDefinition Sweep { get; }
        public float AttackRadius => Sweep.AttackRadius;
        public float CapsuleThickness => Sweep.CapsuleThickness;
        public float SweepStartAngleDegrees => Sweep.SweepStartAngleDegrees;
        public float SweepEndAngleDegrees => Sweep.SweepEndAngleDegrees;
        public float BaseKnockbackVelocity { get; }
        public float KnockbackAngleDegrees { get; }
        public float HitReactionDuration { get; }

        public bool IsInitialized
        {
            get
            {
                // Returns early for a default value, so no definition is built for it; the sweep
                // check repeats one that the definition constructor also makes.
                if (!_isInitialized || !Sweep.IsInitialized)
                    return false;

                // Building a definition re-applies every range rule to the stored values; if it
                // succeeds, the result comes from the definition's own IsInitialized.
                try
                {
                    var definition = new EnemyMeleeWeaponDefinition(
                        Damage,
                        PreparationDuration,
                        ActiveDuration,
                        RecoveryDuration,
                        Sweep,
                        BaseKnockbackVelocity,
                        KnockbackAngleDegrees,
                        HitReactionDuration,
                        ActiveMovementMultiplier,
                        PreparationMovementMultiplier);
                    return definition.IsInitialized;
                }
                catch (ArgumentException)
                {
                    // ArgumentOutOfRangeException derives from ArgumentException, so the range
                    // failures and the sweep failure all end here and read as not initialized.
                    return false;
                }
            }
        }

        /// <summary>
        /// Unlike the definition's Equals, this one also compares the initialization flag, so a
        /// default value never equals a constructed one.
        /// </summary>
        public bool Equals(EnemyMeleeWeaponEffectiveStats other) =>
            Damage.Equals(other.Damage) &&
            PreparationDuration.Equals(other.PreparationDuration) &&
            ActiveDuration.Equals(other.ActiveDuration) &&
            RecoveryDuration.Equals(other.RecoveryDuration) &&
            Sweep.Equals(other.Sweep) &&
            BaseKnockbackVelocity.Equals(other.BaseKnockbackVelocity) &&
            KnockbackAngleDegrees.Equals(other.KnockbackAngleDegrees) &&
            HitReactionDuration.Equals(other.HitReactionDuration) &&
            ActiveMovementMultiplier.Equals(other.ActiveMovementMultiplier) &&
            PreparationMovementMultiplier.Equals(other.PreparationMovementMultiplier) &&
            _isInitialized == other._isInitialized;

        public override bool Equals(object obj) =>
            obj is EnemyMeleeWeaponEffectiveStats stats && Equals(stats);

        public override int GetHashCode() => (((((((((Damage.GetHashCode() * 397 ^
            PreparationDuration.GetHashCode()) * 397 ^
            ActiveDuration.GetHashCode()) * 397 ^ RecoveryDuration.GetHashCode()) * 397 ^ Sweep.GetHashCode()) * 397 ^
            BaseKnockbackVelocity.GetHashCode()) * 397 ^ KnockbackAngleDegrees.GetHashCode()) * 397 ^
            HitReactionDuration.GetHashCode()) * 397 ^ ActiveMovementMultiplier.GetHashCode()) * 397 ^
            PreparationMovementMultiplier.GetHashCode()) * 397 ^ _isInitialized.GetHashCode();

        public static bool operator ==(EnemyMeleeWeaponEffectiveStats left, EnemyMeleeWeaponEffectiveStats right) =>
            left.Equals(right);

        public static bool operator !=(EnemyMeleeWeaponEffectiveStats left, EnemyMeleeWeaponEffectiveStats right) =>
            !left.Equals(right);
    }
}
