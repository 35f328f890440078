/*
 * Describes one enemy melee weapon in full: its damage, the durations of its preparation, active
 * and recovery phases, a sweep shape, knockback speed and angle, hit reaction time, and movement
 * multipliers for the preparation and active phases. The constructor validates every argument with
 * the private Ensure helpers, throwing ArgumentOutOfRangeException or ArgumentException, and
 * IsInitialized re-runs the matching Is checks on the stored values. The sweep is stored whole,
 * and four properties forward its geometry so callers can read it straight from the weapon.
 * Equality and hashing cover every stored value, including the sweep.
 */
namespace Raid.Gameplay.Weapons.EnemyMelee
{
    using System;

    /// <summary>Полное описание конкретного ближнего оружия врага.</summary>
    public readonly struct EnemyMeleeWeaponDefinition : IEquatable<EnemyMeleeWeaponDefinition>
    {
        /// <summary>
        /// Inclusive range for the knockback angle, checked by IsAngleValid; both 0 and 90 are
        /// accepted.
        /// </summary>
        private const float MinimumKnockbackAngleDegrees = 0f;
        private const float MaximumKnockbackAngleDegrees = 90f;

        /// <summary>
        /// Both movement multipliers default to 1 and must lie in 0..1 inclusive; every other
        /// parameter must be supplied.
        /// </summary>
        public EnemyMeleeWeaponDefinition(
            float baseDamage,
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
            // Zero is allowed for damage, preparation, recovery, knockback speed and hit reaction,
            // so a weapon with no wind-up and no knockback is valid; only the active phase must
            // last longer than zero.
            EnsureNonNegativeFinite(baseDamage, nameof(baseDamage));
            EnsureNonNegativeFinite(preparationDuration, nameof(preparationDuration));
            EnsurePositiveFinite(activeDuration, nameof(activeDuration));
            EnsureNonNegativeFinite(recoveryDuration, nameof(recoveryDuration));
            // The sweep is validated through its own IsInitialized, so a default sweep value is
            // rejected here without re-checking each of its fields.
            if (!sweep.IsInitialized)
                throw new ArgumentException("Melee sweep должен быть инициализирован.", nameof(sweep));
            EnsureNonNegativeFinite(baseKnockbackVelocity, nameof(baseKnockbackVelocity));
            EnsureAngleValid(knockbackAngleDegrees, nameof(knockbackAngleDegrees));
            EnsureNonNegativeFinite(hitReactionDuration, nameof(hitReactionDuration));
            EnsureUnitInterval(activeMovementMultiplier, nameof(activeMovementMultiplier));
            EnsureUnitInterval(preparationMovementMultiplier, nameof(preparationMovementMultiplier));
            PreparationMovementMultiplier = preparationMovementMultiplier; ActiveMovementMultiplier = activeMovementMultiplier;

            BaseDamage = baseDamage; PreparationDuration = preparationDuration; ActiveDuration = activeDuration;
            RecoveryDuration = recoveryDuration; Sweep = sweep;
            BaseKnockbackVelocity = baseKnockbackVelocity; KnockbackAngleDegrees = knockbackAngleDegrees;
            HitReactionDuration = hitReactionDuration;
        }

        public float PreparationMovementMultiplier { get; }
        public float ActiveMovementMultiplier { get; }
        public float BaseDamage { get; }
        public float PreparationDuration { get; }
        public float ActiveDuration { get; }
        public float RecoveryDuration { get; }
        public EnemyMeleeSweepDefinition Sweep { get; }
        /// <summary>
        /// These four forward to Sweep, so they always agree with the stored sweep.
        /// </summary>
        public float AttackRadius => Sweep.AttackRadius;
        public float CapsuleThickness => Sweep.CapsuleThickness;
        public float SweepStartAngleDegrees => Sweep.SweepStartAngleDegrees;
        public float SweepEndAngleDegrees => Sweep.SweepEndAngleDegrees;
        public float BaseKnockbackVelocity { get; }
        public float KnockbackAngleDegrees { get; }
        public float HitReactionDuration { get; }

        /// <summary>
        /// No separate flag is kept here; for a default value ActiveDuration is 0, which fails
        /// IsPositiveFinite, and its sweep is unset, so this property is false.
        /// </summary>
        public bool IsInitialized =>
            IsNonNegativeFinite(BaseDamage) &&
            IsNonNegativeFinite(PreparationDuration) && IsPositiveFinite(ActiveDuration) &&
            IsNonNegativeFinite(RecoveryDuration) && Sweep.IsInitialized &&
            IsNonNegativeFinite(BaseKnockbackVelocity) && IsAngleValid(KnockbackAngleDegrees) &&
            IsNonNegativeFinite(HitReactionDuration) &&
            IsUnitInterval(ActiveMovementMultiplier) && IsUnitInterval(PreparationMovementMultiplier);

        /// <summary>
        /// The nested sweep is compared through its own Equals, which also includes the sweep's
        /// initialization flag.
        /// </summary>
        public bool Equals(EnemyMeleeWeaponDefinition other) =>
            BaseDamage.Equals(other.BaseDamage) && PreparationDuration.Equals(other.PreparationDuration) &&
            ActiveDuration.Equals(other.ActiveDuration) && RecoveryDuration.Equals(other.RecoveryDuration) &&
            Sweep.Equals(other.Sweep) &&
            BaseKnockbackVelocity.Equals(other.BaseKnockbackVelocity) &&
            KnockbackAngleDegrees.Equals(other.KnockbackAngleDegrees) &&
            HitReactionDuration.Equals(other.HitReactionDuration) &&
            ActiveMovementMultiplier.Equals(other.ActiveMovementMultiplier) &&
            PreparationMovementMultiplier.Equals(other.PreparationMovementMultiplier);

        public override bool Equals(object obj) => obj is EnemyMeleeWeaponDefinition other && Equals(other);

        /// <summary>
        /// Uses the same multiply-by-397 and XOR pattern as the sweep and folds in
        /// Sweep.GetHashCode, so the hash follows the same members that Equals compares.
        /// </summary>
        public override int GetHashCode() => ((((((((BaseDamage.GetHashCode() * 397 ^
            PreparationDuration.GetHashCode()) * 397 ^ ActiveDuration.GetHashCode()) * 397 ^ RecoveryDuration.GetHashCode()) * 397 ^
            Sweep.GetHashCode()) * 397 ^
            BaseKnockbackVelocity.GetHashCode()) * 397 ^ KnockbackAngleDegrees.GetHashCode()) * 397 ^
            HitReactionDuration.GetHashCode()) * 397 ^ ActiveMovementMultiplier.GetHashCode()) * 397 ^
            PreparationMovementMultiplier.GetHashCode();

        public static bool operator ==(EnemyMeleeWeaponDefinition left, EnemyMeleeWeaponDefinition right) => left.Equals(right);
        public static bool operator !=(EnemyMeleeWeaponDefinition left, EnemyMeleeWeaponDefinition right) => !left.Equals(right);

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        { if (!IsNonNegativeFinite(value)) throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и неотрицательным."); }
        private static void EnsurePositiveFinite(float value, string parameterName)
        { if (!IsPositiveFinite(value)) throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и положительным."); }

        private static void EnsureUnitInterval(float value, string parameterName)
        {
            if (!IsUnitInterval(value))
                throw new ArgumentOutOfRangeException(parameterName, value,
                    "Множитель движения должен быть в диапазоне от 0 до 1.");
        }

        /// <summary>
        /// Both ends pass, so 0 and 1 are accepted, while 1.2 or -0.1 make the constructor throw.
        /// </summary>
        private static bool IsUnitInterval(float value) =>
            IsFinite(value) && value >= 0f && value <= 1f;

        private static void EnsureAngleValid(float value, string parameterName)
        {
            if (!IsAngleValid(value)) throw new ArgumentOutOfRangeException(parameterName, value, "Угол отбрасывания должен быть в диапазоне от 0 до 90 градусов.");
        }

        private static bool IsNonNegativeFinite(float value) => IsFinite(value) && value >= 0f;
        private static bool IsPositiveFinite(float value) => IsFinite(value) && value > 0f;
        private static bool IsAngleValid(float value) => IsFinite(value) && value >= MinimumKnockbackAngleDegrees && value <= MaximumKnockbackAngleDegrees;
        /// <summary>
        /// NaN and infinities fail every check built on this, so the constructor never stores them.
        /// </summary>
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
