/*
 * Holds the immutable balance data of an enemy ranged weapon and checks it when built. The
 * constructor runs one check per argument, in parameter order, and throws for the first argument
 * that fails. IsInitialized repeats those same rules, so a default or unchecked value can be
 * detected. Equality and hashing cover all sixteen properties. The static helpers at the end hold
 * the rules themselves, so the constructor and IsInitialized apply exactly the same ranges.
 * interceptionCapabilities is stored without a check, and IsInitialized does not test it either.
 */
using System;
using Raid.Gameplay.Projectiles;

namespace Raid.Gameplay.Weapons.EnemyRanged
{
    /// <summary>
    /// Иммутабельные баланс-данные дальнего оружия врага: урон, подготовка выстрела, пауза между
    /// выстрелами, магазин с перезарядкой и параметры projectile.
    /// </summary>
    public readonly struct EnemyRangedWeaponDefinition : IEquatable<EnemyRangedWeaponDefinition>
    {
        /// <summary>
        /// Damage, durations, spawn offset, knockback and hit reaction may be zero; distance,
        /// radius, speed, lifetime and the magazine must be positive, and the projectile length
        /// must be at least its diameter.
        /// </summary>
        public EnemyRangedWeaponDefinition(
            float baseDamage,
            float preparationDuration,
            float betweenShotsDuration,
            int magazineSize,
            float reloadDuration,
            float maxDistance,
            float projectileSpawnOffset,
            float projectileRadius,
            float projectileLength,
            float projectileSpeed,
            float projectileLifetime,
            float baseKnockbackVelocity,
            float hitReactionDuration,
            RangedAimCommitTiming aimCommitTiming,
            float activeMovementMultiplier = 1f,
            ProjectileInterceptionCapabilities interceptionCapabilities = ProjectileInterceptionCapabilities.None)
        {
            // Checks follow parameter order, so the exception names the first argument that fails.
            EnsureNonNegativeFinite(baseDamage, nameof(baseDamage));
            EnsureNonNegativeFinite(preparationDuration, nameof(preparationDuration));
            EnsureNonNegativeFinite(betweenShotsDuration, nameof(betweenShotsDuration));
            // A magazine holds at least one shot; there is no upper limit.
            if (magazineSize < 1)
                throw new ArgumentOutOfRangeException(nameof(magazineSize), magazineSize, "Магазин должен содержать хотя бы один выстрел.");
            EnsureNonNegativeFinite(reloadDuration, nameof(reloadDuration));
            EnsurePositiveFinite(maxDistance, nameof(maxDistance));
            EnsureNonNegativeFinite(projectileSpawnOffset, nameof(projectileSpawnOffset));
            EnsurePositiveFinite(projectileRadius, nameof(projectileRadius));
            // The length must be at least twice the radius. Example: with a radius of 0.25, the
            // length must be at least 0.5, so 0.4 is rejected.
            if (!IsValidProjectileLength(projectileLength, projectileRadius))
                throw new ArgumentOutOfRangeException(nameof(projectileLength), projectileLength,
                    "Длина projectile должна быть конечной и не меньше его диаметра.");
            EnsurePositiveFinite(projectileSpeed, nameof(projectileSpeed));
            EnsurePositiveFinite(projectileLifetime, nameof(projectileLifetime));
            EnsureNonNegativeFinite(baseKnockbackVelocity, nameof(baseKnockbackVelocity));
            EnsureNonNegativeFinite(hitReactionDuration, nameof(hitReactionDuration));
            // Only the two named timings are accepted, so an enum value cast from any other number
            // is rejected.
            if (!IsDefinedAimCommitTiming(aimCommitTiming))
                throw new ArgumentOutOfRangeException(nameof(aimCommitTiming), aimCommitTiming,
                    "Момент фиксации ranged aim не поддерживается.");
            // The multiplier is accepted from 0 to 1, with both ends included.
            if (!IsUnitInterval(activeMovementMultiplier))
                throw new ArgumentOutOfRangeException(nameof(activeMovementMultiplier), activeMovementMultiplier,
                    "Множитель движения должен быть в диапазоне от 0 до 1.");

            // Properties are assigned only after every check has passed, so a failed check
            // produces no value.
            BaseDamage = baseDamage;
            PreparationDuration = preparationDuration;
            BetweenShotsDuration = betweenShotsDuration;
            MagazineSize = magazineSize;
            ReloadDuration = reloadDuration;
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
            InterceptionCapabilities = interceptionCapabilities;
        }

        public float BaseDamage { get; }
        public float PreparationDuration { get; }
        public float BetweenShotsDuration { get; }
        public int MagazineSize { get; }
        public float ReloadDuration { get; }
        public float MaxDistance { get; }
        public float ProjectileSpawnOffset { get; }
        public float ProjectileRadius { get; }
        public float ProjectileLength { get; }
        public float ProjectileSpeed { get; }
        public float ProjectileLifetime { get; }
        public float BaseKnockbackVelocity { get; }
        public float HitReactionDuration { get; }
        public RangedAimCommitTiming AimCommitTiming { get; }
        public float ActiveMovementMultiplier { get; }
        public ProjectileInterceptionCapabilities InterceptionCapabilities { get; }

        /// <summary>
        /// Repeats the constructor rules, so default(EnemyRangedWeaponDefinition), whose magazine
        /// is zero, reports false.
        /// </summary>
        public bool IsInitialized =>
            IsNonNegativeFinite(BaseDamage) && IsNonNegativeFinite(PreparationDuration) &&
            IsNonNegativeFinite(BetweenShotsDuration) && MagazineSize >= 1 &&
            IsNonNegativeFinite(ReloadDuration) && IsPositiveFinite(MaxDistance) &&
            IsNonNegativeFinite(ProjectileSpawnOffset) && IsPositiveFinite(ProjectileRadius) &&
            IsValidProjectileLength(ProjectileLength, ProjectileRadius) &&
            IsPositiveFinite(ProjectileSpeed) && IsPositiveFinite(ProjectileLifetime) &&
            IsNonNegativeFinite(BaseKnockbackVelocity) && IsNonNegativeFinite(HitReactionDuration) &&
            IsDefinedAimCommitTiming(AimCommitTiming) && IsUnitInterval(ActiveMovementMultiplier);

        /// <summary>
        /// float.Equals treats NaN as equal to NaN, so a value always equals itself.
        /// </summary>
        public bool Equals(EnemyRangedWeaponDefinition other) =>
            BaseDamage.Equals(other.BaseDamage) && PreparationDuration.Equals(other.PreparationDuration) &&
            BetweenShotsDuration.Equals(other.BetweenShotsDuration) && MagazineSize == other.MagazineSize &&
            ReloadDuration.Equals(other.ReloadDuration) && MaxDistance.Equals(other.MaxDistance) &&
            ProjectileSpawnOffset.Equals(other.ProjectileSpawnOffset) && ProjectileRadius.Equals(other.ProjectileRadius) &&
            ProjectileLength.Equals(other.ProjectileLength) && ProjectileSpeed.Equals(other.ProjectileSpeed) &&
            ProjectileLifetime.Equals(other.ProjectileLifetime) && BaseKnockbackVelocity.Equals(other.BaseKnockbackVelocity) &&
            HitReactionDuration.Equals(other.HitReactionDuration) && AimCommitTiming == other.AimCommitTiming &&
            ActiveMovementMultiplier.Equals(other.ActiveMovementMultiplier) &&
            InterceptionCapabilities == other.InterceptionCapabilities;

        public override bool Equals(object obj) => obj is EnemyRangedWeaponDefinition other && Equals(other);

        /// <summary>
        /// Adds the same sixteen properties that Equals compares, so equal definitions get equal
        /// hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(BaseDamage);
            hash.Add(PreparationDuration);
            hash.Add(BetweenShotsDuration);
            hash.Add(MagazineSize);
            hash.Add(ReloadDuration);
            hash.Add(MaxDistance);
            hash.Add(ProjectileSpawnOffset);
            hash.Add(ProjectileRadius);
            hash.Add(ProjectileLength);
            hash.Add(ProjectileSpeed);
            hash.Add(ProjectileLifetime);
            hash.Add(BaseKnockbackVelocity);
            hash.Add(HitReactionDuration);
            hash.Add(AimCommitTiming);
            hash.Add(ActiveMovementMultiplier);
            hash.Add(InterceptionCapabilities);
            return hash.ToHashCode();
        }

        /// <summary>
        /// Both operators delegate to Equals(EnemyRangedWeaponDefinition), so they compare by
        /// value.
        /// </summary>
        public static bool operator ==(EnemyRangedWeaponDefinition left, EnemyRangedWeaponDefinition right) => left.Equals(right);
        public static bool operator !=(EnemyRangedWeaponDefinition left, EnemyRangedWeaponDefinition right) => !left.Equals(right);

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        { if (!IsNonNegativeFinite(value)) throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и неотрицательным."); }
        private static void EnsurePositiveFinite(float value, string parameterName)
        { if (!IsPositiveFinite(value)) throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и положительным."); }

        /// <summary>
        /// The radius is doubled in double precision before the comparison, and a NaN, infinite or
        /// non-positive length or radius fails.
        /// </summary>
        private static bool IsValidProjectileLength(float projectileLength, float projectileRadius) =>
            IsPositiveFinite(projectileLength) && IsPositiveFinite(projectileRadius) && projectileLength >= projectileRadius * 2d;
        /// <summary>
        /// Lists the accepted timings explicitly rather than relying on Enum.IsDefined.
        /// </summary>
        private static bool IsDefinedAimCommitTiming(RangedAimCommitTiming value) =>
            value == RangedAimCommitTiming.OnPreparationStart || value == RangedAimCommitTiming.OnFire;
        /// <summary>
        /// Accepts 0 to 1 with both ends included; NaN and infinities fail the IsFinite check
        /// first.
        /// </summary>
        private static bool IsUnitInterval(float value) => IsFinite(value) && value >= 0f && value <= 1f;
        private static bool IsNonNegativeFinite(float value) => IsFinite(value) && value >= 0f;
        private static bool IsPositiveFinite(float value) => IsFinite(value) && value > 0f;
        /// <summary>
        /// Used by every range rule, so NaN and both infinities are rejected wherever a float is
        /// checked.
        /// </summary>
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
