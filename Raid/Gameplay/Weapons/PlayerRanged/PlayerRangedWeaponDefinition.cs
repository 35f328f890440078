/*
 * An immutable value that holds the tuning numbers of a ranged weapon and checks them. The
 * constructor passes each argument through an Ensure helper, which throws
 * ArgumentOutOfRangeException when the matching Is predicate fails. IsInitialized runs the same
 * predicates over the stored properties, so a value built with default(...) reports false: its
 * zero MaximumHealthDamageMultiplier fails the at-least-one rule. Equals, GetHashCode and both
 * operators compare every stored property, the Blood Crystal profile included.
 */
using System;
using Raid.Gameplay.BloodCrystals;

namespace Raid.Gameplay.Weapons.PlayerRanged
{
    /// <summary>
    /// Описывает параметры стартового дальнобойного оружия игрока.
    /// </summary>
    public readonly struct PlayerRangedWeaponDefinition : IEquatable<PlayerRangedWeaponDefinition>
    {
        /// <summary>
        /// Создает описание дальнобойного оружия.
        /// </summary>
        /// <param name="baseDamage">Базовый урон выстрела.</param>
        /// <param name="healthCost">Стоимость выстрела в состоянии здоровья.</param>
        /// <param name="maximumHealthDamageMultiplier">Множитель sacrifice за полный maximum health.</param>
        /// <param name="preparationDuration">Длительность подготовки выстрела в секундах.</param>
        /// <param name="recoveryDuration">Длительность восстановления после выстрела в секундах.</param>
        /// <param name="maxDistance">Максимальная дистанция выстрела.</param>
        /// <param name="projectileSpawnOffset">Расстояние рождения projectile от точки оружия.</param>
        /// <param name="projectileRadius">Радиус projectile.</param>
        /// <param name="projectileLength">Рабочая длина projectile.</param>
        /// <param name="projectileSpeed">Скорость projectile.</param>
        /// <param name="projectileLifetime">Время жизни projectile в секундах.</param>
        /// <param name="baseKnockbackVelocity">Базовая скорость отброса цели.</param>
        /// <param name="hitReactionDuration">Длительность реакции цели на попадание в секундах.</param>
        /// <param name="aimCommitTiming">Момент фиксации направления выстрела.</param>
        /// <param name="bloodCrystalProfile">Явный ranged-профиль Blood Crystal.</param>
        /// <param name="activeMovementMultiplier">Множитель движения в активности оружия.</param>
        public PlayerRangedWeaponDefinition(
            float baseDamage,
            float healthCost,
            float maximumHealthDamageMultiplier,
            float preparationDuration,
            float recoveryDuration,
            float maxDistance,
            float projectileSpawnOffset,
            float projectileRadius,
            float projectileLength,
            float projectileSpeed,
            float projectileLifetime,
            float baseKnockbackVelocity,
            float hitReactionDuration,
            RangedAimCommitTiming aimCommitTiming = RangedAimCommitTiming.OnFire,
            BloodCrystalProfileDefinition bloodCrystalProfile = default,
            float activeMovementMultiplier = 1f)
        {
            // The checks run in parameter order and the first failure throws. If baseDamage is -1
            // and maxDistance is 0, the exception names baseDamage. Reordering these lines changes
            // which parameter a caller sees reported.
            EnsureNonNegativeFinite(baseDamage, nameof(baseDamage));
            EnsureNonNegativeFinite(healthCost, nameof(healthCost));
            // The multiplier has a lower bound of 1, not 0. A value of 0.5 throws even though it
            // is finite and positive.
            EnsureDamageMultiplier(maximumHealthDamageMultiplier, nameof(maximumHealthDamageMultiplier));
            EnsureNonNegativeFinite(preparationDuration, nameof(preparationDuration));
            EnsureNonNegativeFinite(recoveryDuration, nameof(recoveryDuration));
            // Zero is rejected here. The spawn offset on the next line still accepts 0.
            EnsurePositiveFinite(maxDistance, nameof(maxDistance));
            EnsureNonNegativeFinite(projectileSpawnOffset, nameof(projectileSpawnOffset));
            EnsurePositiveFinite(projectileRadius, nameof(projectileRadius));
            // The length rule is tested against the radius, which the previous line has already
            // proven positive. So when this throws, the cause is the length itself: it is not
            // finite, not positive, or shorter than the diameter.
            EnsureProjectileLength(projectileLength, projectileRadius);
            EnsurePositiveFinite(projectileSpeed, nameof(projectileSpeed));
            EnsurePositiveFinite(projectileLifetime, nameof(projectileLifetime));
            EnsureNonNegativeFinite(baseKnockbackVelocity, nameof(baseKnockbackVelocity));
            EnsureNonNegativeFinite(hitReactionDuration, nameof(hitReactionDuration));
            // Only OnPreparationStart and OnFire are accepted. Any other integer cast to
            // RangedAimCommitTiming throws.
            EnsureAimCommitTiming(aimCommitTiming);
            // Both ends are inclusive, so 0 and 1 pass and 1.01 throws. The parameter defaults to
            // 1, which passes.
            EnsureUnitInterval(activeMovementMultiplier, nameof(activeMovementMultiplier));

            // Nothing is assigned until every check has passed, so a constructor call that throws
            // never leaves a half-filled value.
            BaseDamage = baseDamage;
            HealthCost = healthCost;
            MaximumHealthDamageMultiplier = maximumHealthDamageMultiplier;
            PreparationDuration = preparationDuration;
            RecoveryDuration = recoveryDuration;
            MaxDistance = maxDistance;
            ProjectileSpawnOffset = projectileSpawnOffset;
            ProjectileRadius = projectileRadius;
            ProjectileLength = projectileLength;
            ProjectileSpeed = projectileSpeed;
            ProjectileLifetime = projectileLifetime;
            BaseKnockbackVelocity = baseKnockbackVelocity;
            HitReactionDuration = hitReactionDuration;
            AimCommitTiming = aimCommitTiming;
            ActiveMovementMultiplier = activeMovementMultiplier;
            // This constructor does not check the profile, and IsInitialized does not test it
            // either.
            BloodCrystalProfile = bloodCrystalProfile;
        }

        /// <summary>Возвращает стартовые параметры обычных дальнобойных выстрелов.</summary>
        public static PlayerRangedWeaponDefinition Default => new PlayerRangedWeaponDefinition(
            10f,
            0f,
            1f,
            0.35f,
            0.45f,
            8f,
            0.35f,
            0.15f,
            1f,
            10f,
            1.5f,
            6f,
            0.25f);

        /// <summary>Базовый урон выстрела.</summary>
        public float BaseDamage { get; }

        /// <summary>Стоимость выстрела в состоянии здоровья.</summary>
        public float HealthCost { get; }

        /// <summary>Множитель sacrifice за полный maximum health.</summary>
        public float MaximumHealthDamageMultiplier { get; }

        /// <summary>Длительность подготовки выстрела в секундах.</summary>
        public float PreparationDuration { get; }

        /// <summary>Длительность восстановления после выстрела в секундах.</summary>
        public float RecoveryDuration { get; }

        /// <summary>Максимальная дистанция выстрела.</summary>
        public float MaxDistance { get; }

        /// <summary>Расстояние рождения projectile от точки оружия.</summary>
        public float ProjectileSpawnOffset { get; }

        /// <summary>Множитель движения в активности оружия.</summary>
        public float ActiveMovementMultiplier { get; }

        /// <summary>Радиус projectile.</summary>
        public float ProjectileRadius { get; }

        /// <summary>Рабочая длина projectile.</summary>
        public float ProjectileLength { get; }

        /// <summary>Скорость projectile.</summary>
        public float ProjectileSpeed { get; }

        /// <summary>Время жизни projectile в секундах.</summary>
        public float ProjectileLifetime { get; }

        /// <summary>Базовая скорость отброса цели.</summary>
        public float BaseKnockbackVelocity { get; }

        /// <summary>Длительность реакции цели на попадание в секундах.</summary>
        public float HitReactionDuration { get; }

        /// <summary>Момент фиксации направления выстрела.</summary>
        public RangedAimCommitTiming AimCommitTiming { get; }

        /// <summary>Ranged-профиль Blood Crystal.</summary>
        public BloodCrystalProfileDefinition BloodCrystalProfile { get; }

        /// <summary>Признак инициализированного профиля.</summary>
        public bool IsInitialized
        {
            // The predicates are re-evaluated on every read, and no result is cached. This is what
            // makes a default or zero-filled value report false without any separate flag.
            get
            {
                // This mirrors the constructor checks in the same order and stops at the first
                // false term. Every stored property is tested except BloodCrystalProfile. Any new
                // constrained property has to be added both here and in the constructor to keep
                // the two in step.
                return IsNonNegativeFinite(BaseDamage)
                    && IsNonNegativeFinite(HealthCost)
                    && IsDamageMultiplier(MaximumHealthDamageMultiplier)
                    && IsNonNegativeFinite(PreparationDuration)
                    && IsNonNegativeFinite(RecoveryDuration)
                    && IsPositiveFinite(MaxDistance)
                    && IsNonNegativeFinite(ProjectileSpawnOffset)
                    && IsPositiveFinite(ProjectileRadius)
                    && IsValidProjectileLength(ProjectileLength, ProjectileRadius)
                    && IsPositiveFinite(ProjectileSpeed)
                    && IsPositiveFinite(ProjectileLifetime)
                    && IsNonNegativeFinite(BaseKnockbackVelocity)
                    && IsNonNegativeFinite(HitReactionDuration)
                    && IsDefinedAimCommitTiming(AimCommitTiming)
                    && IsUnitInterval(ActiveMovementMultiplier);
            }
        }

        /// <summary>
        /// Сравнивает два дальнобойных профиля по всем значениям.
        /// </summary>
        /// <param name="other">Профиль для сравнения.</param>
        /// <returns>Результат равенства.</returns>
        public bool Equals(PlayerRangedWeaponDefinition other)
        {
            // The comparison uses float.Equals rather than ==, which treats NaN as equal to
            // itself; validated values are finite anyway. Every stored property takes part, so two
            // definitions that differ only in BloodCrystalProfile are unequal.
            return BaseDamage.Equals(other.BaseDamage)
                && HealthCost.Equals(other.HealthCost)
                && MaximumHealthDamageMultiplier.Equals(other.MaximumHealthDamageMultiplier)
                && PreparationDuration.Equals(other.PreparationDuration)
                && RecoveryDuration.Equals(other.RecoveryDuration)
                && MaxDistance.Equals(other.MaxDistance)
                && ProjectileSpawnOffset.Equals(other.ProjectileSpawnOffset)
                && ProjectileRadius.Equals(other.ProjectileRadius)
                && ProjectileLength.Equals(other.ProjectileLength)
                && ProjectileSpeed.Equals(other.ProjectileSpeed)
                && ProjectileLifetime.Equals(other.ProjectileLifetime)
                && BaseKnockbackVelocity.Equals(other.BaseKnockbackVelocity)
                && HitReactionDuration.Equals(other.HitReactionDuration)
                && AimCommitTiming == other.AimCommitTiming
                && BloodCrystalProfile.Equals(other.BloodCrystalProfile)
                && ActiveMovementMultiplier.Equals(other.ActiveMovementMultiplier);
        }

        /// <summary>См. <see cref="object.Equals(object)"/>.</summary>
        public override bool Equals(object obj)
        {
            // A null argument or a box holding any other type fails the pattern match and yields
            // false.
            return obj is PlayerRangedWeaponDefinition other && Equals(other);
        }

        /// <summary>См. <see cref="object.GetHashCode"/>.</summary>
        public override int GetHashCode()
        {
            // Each step multiplies the running hash by 397 and XORs in the next field, in the same
            // order as Equals lists them. Overflow wraps under C#'s default unchecked arithmetic.
            // Any field added to Equals must also be folded in here, or equal values could hash
            // differently.
            return ((((((((((((((BaseDamage.GetHashCode() * 397
                ^ HealthCost.GetHashCode()) * 397
                ^ MaximumHealthDamageMultiplier.GetHashCode()) * 397
                ^ PreparationDuration.GetHashCode()) * 397
                ^ RecoveryDuration.GetHashCode()) * 397
                ^ MaxDistance.GetHashCode()) * 397
                ^ ProjectileSpawnOffset.GetHashCode()) * 397
                ^ ProjectileRadius.GetHashCode()) * 397
                ^ ProjectileLength.GetHashCode()) * 397
                ^ ProjectileSpeed.GetHashCode()) * 397
                ^ ProjectileLifetime.GetHashCode()) * 397
                ^ BaseKnockbackVelocity.GetHashCode()) * 397
                ^ HitReactionDuration.GetHashCode()) * 397
                ^ AimCommitTiming.GetHashCode()) * 397
                ^ BloodCrystalProfile.GetHashCode()) * 397
                ^ ActiveMovementMultiplier.GetHashCode();
        }

        /// <summary>Сравнивает два дальнобойных профиля.</summary>
        public static bool operator ==(
            PlayerRangedWeaponDefinition left,
            PlayerRangedWeaponDefinition right)
        {
            // This delegates to Equals, so == always agrees with Equals and GetHashCode.
            return left.Equals(right);
        }

        /// <summary>Сравнивает два дальнобойных профиля.</summary>
        public static bool operator !=(
            PlayerRangedWeaponDefinition left,
            PlayerRangedWeaponDefinition right)
        {
            // This is the exact negation of Equals, so exactly one of == and != is true for any
            // pair.
            return !left.Equals(right);
        }

        /// <summary>
        /// Used for values where 0 is allowed, such as damage, cost, durations, spawn offset and
        /// knockback.
        /// </summary>
        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsNonNegativeFinite(value))
            {
                // The exception carries the caller's parameter name and the rejected value, so the
                // log shows which argument failed.
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
            }
        }

        /// <summary>
        /// Used for values where 0 is rejected: distance, radius, speed and lifetime.
        /// </summary>
        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsPositiveFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и положительным.");
            }
        }

        /// <summary>
        /// The message on this check mentions the movement multiplier, which is its only caller.
        /// </summary>
        private static void EnsureUnitInterval(float value, string parameterName)
        {
            if (!IsUnitInterval(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Множитель движения должен быть в диапазоне от 0 до 1.");
            }
        }

        /// <summary>
        /// Both bounds are inclusive. A NaN fails IsFinite before the range checks.
        /// </summary>
        private static bool IsUnitInterval(float value)
        {
            return IsFinite(value) && value >= 0f && value <= 1f;
        }

        /// <summary>
        /// The constructor's only caller is the maximum health multiplier.
        /// </summary>
        private static void EnsureDamageMultiplier(float value, string parameterName)
        {
            if (!IsDamageMultiplier(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Множитель урона должен быть конечным и не меньше единицы.");
            }
        }

        /// <summary>
        /// The error is always reported against projectileLength, even though the rule also reads
        /// the radius.
        /// </summary>
        private static void EnsureProjectileLength(float projectileLength, float projectileRadius)
        {
            if (!IsValidProjectileLength(projectileLength, projectileRadius))
            {
                // The message describes the length-versus-diameter rule.
                throw new ArgumentOutOfRangeException(
                    nameof(projectileLength),
                    projectileLength,
                    "Длина projectile должна быть конечной и не меньше его диаметра.");
            }
        }

        /// <summary>
        /// The exception names the parameter "value", not aimCommitTiming.
        /// </summary>
        private static void EnsureAimCommitTiming(RangedAimCommitTiming value)
        {
            if (!IsDefinedAimCommitTiming(value))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    value,
                    "Момент фиксации ranged aim не поддерживается.");
            }
        }

        /// <summary>
        /// Length must be at least twice the radius, and the product is computed in double. With
        /// the default radius 0.15, the diameter is about 0.3, so a length of 1 passes and 0.25
        /// would throw. The radius is rechecked here because IsInitialized calls this without the
        /// constructor's earlier radius check.
        /// </summary>
        private static bool IsValidProjectileLength(float projectileLength, float projectileRadius)
        {
            return IsPositiveFinite(projectileLength)
                && IsPositiveFinite(projectileRadius)
                && projectileLength >= projectileRadius * 2d;
        }

        /// <summary>
        /// Without the IsFinite call, positive infinity would pass, because it satisfies &gt;= 0.
        /// NaN fails both terms.
        /// </summary>
        private static bool IsNonNegativeFinite(float value)
        {
            return IsFinite(value) && value >= 0f;
        }

        /// <summary>
        /// Zero and negative zero both fail the strict &gt; 0 comparison.
        /// </summary>
        private static bool IsPositiveFinite(float value)
        {
            return IsFinite(value) && value > 0f;
        }

        /// <summary>
        /// Exactly 1 is accepted. Positive infinity is excluded by IsFinite.
        /// </summary>
        private static bool IsDamageMultiplier(float value)
        {
            return IsFinite(value) && value >= 1f;
        }

        /// <summary>
        /// This rejects NaN, positive infinity and negative infinity. Every range predicate in the
        /// struct calls it first.
        /// </summary>
        private static bool IsFinite(float value)
        {
            // Both tests are needed, because float.IsInfinity returns false for NaN.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// The accepted values are listed by name, so any other RangedAimCommitTiming value fails
        /// here until it is added to this list.
        /// </summary>
        private static bool IsDefinedAimCommitTiming(RangedAimCommitTiming value)
        {
            return value == RangedAimCommitTiming.OnPreparationStart
                || value == RangedAimCommitTiming.OnFire;
        }
    }
}
