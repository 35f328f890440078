using System;
using Raid.Core.Space;
using Raid.Gameplay.BloodCrystals;

namespace Raid.Gameplay.Weapons.PlayerRanged
{
    /// <summary>
    /// Хранит уже разрешенные числовые показатели дальнобойного оружия.
    /// </summary>
    public readonly struct PlayerRangedWeaponEffectiveStats : IEquatable<PlayerRangedWeaponEffectiveStats>
    {
        /// <summary>
        /// default(PlayerRangedWeaponEffectiveStats) leaves this false, so a zero-filled instance
        /// reports IsInitialized as false.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Создает разрешенные числовые показатели дальнобойного оружия.
        /// </summary>
        /// <param name="damage">Итоговый базовый урон выстрела.</param>
        /// <param name="healthCost">Итоговая стоимость выстрела в состоянии здоровья.</param>
        /// <param name="maximumHealthDamageMultiplier">Итоговый множитель sacrifice за полный maximum health.</param>
        /// <param name="preparationDuration">Итоговая длительность подготовки в секундах.</param>
        /// <param name="recoveryDuration">Итоговая длительность восстановления в секундах.</param>
        /// <param name="maxDistance">Итоговая максимальная дистанция выстрела.</param>
        /// <param name="projectileSpawnOffset">Итоговое расстояние рождения projectile.</param>
        /// <param name="projectileRadius">Итоговый радиус projectile.</param>
        /// <param name="projectileLength">Итоговая длина projectile.</param>
        /// <param name="projectileSpeed">Итоговая скорость projectile.</param>
        /// <param name="projectileLifetime">Итоговое время жизни projectile.</param>
        /// <param name="baseKnockbackVelocity">Итоговая базовая скорость отброса.</param>
        /// <param name="hitReactionDuration">Итоговая длительность реакции цели.</param>
        /// <param name="bloodCrystalProfile">Ranged-профиль Blood Crystal.</param>
        /// <param name="activeMovementMultiplier">Итоговый множитель движения в активности.</param>
        public PlayerRangedWeaponEffectiveStats(
            float damage,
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
            BloodCrystalProfileDefinition bloodCrystalProfile = default,
            float activeMovementMultiplier = 1f)
        {
            // A temporary definition is built only to reuse its validation. Invalid stats throw
            // ArgumentOutOfRangeException from the definition, so the reported parameter names are
            // the definition's, for example baseDamage rather than damage.
            PlayerRangedWeaponDefinition definition = new PlayerRangedWeaponDefinition(
                damage,
                healthCost,
                maximumHealthDamageMultiplier,
                preparationDuration,
                recoveryDuration,
                maxDistance,
                projectileSpawnOffset,
                projectileRadius,
                projectileLength,
                projectileSpeed,
                projectileLifetime,
                baseKnockbackVelocity,
                hitReactionDuration,
                RangedAimCommitTiming.OnFire,
                bloodCrystalProfile,
                activeMovementMultiplier);

            // Values are copied from the validated definition. Its aim timing is passed only to
            // satisfy the constructor and is not stored here.
            Damage = definition.BaseDamage;
            HealthCost = definition.HealthCost;
            MaximumHealthDamageMultiplier = definition.MaximumHealthDamageMultiplier;
            PreparationDuration = definition.PreparationDuration;
            RecoveryDuration = definition.RecoveryDuration;
            MaxDistance = definition.MaxDistance;
            ProjectileSpawnOffset = definition.ProjectileSpawnOffset;
            ProjectileRadius = definition.ProjectileRadius;
            ProjectileLength = definition.ProjectileLength;
            ProjectileSpeed = definition.ProjectileSpeed;
            ProjectileLifetime = definition.ProjectileLifetime;
            BaseKnockbackVelocity = definition.BaseKnockbackVelocity;
            HitReactionDuration = definition.HitReactionDuration;
            BloodCrystalProfile = definition.BloodCrystalProfile;
            ActiveMovementMultiplier = definition.ActiveMovementMultiplier;
            // Set last, so it is reached only after every value has passed validation.
            _isInitialized = true;
        }

        /// <summary>Итоговый базовый урон выстрела.</summary>
        public float Damage { get; }

        /// <summary>Итоговый множитель движения в активности.</summary>
        public float ActiveMovementMultiplier { get; }

        /// <summary>Итоговая стоимость выстрела в состоянии здоровья.</summary>
        public float HealthCost { get; }

        /// <summary>Итоговый множитель sacrifice за полный maximum health.</summary>
        public float MaximumHealthDamageMultiplier { get; }

        /// <summary>Итоговая длительность подготовки в секундах.</summary>
        public float PreparationDuration { get; }

        /// <summary>Итоговая длительность восстановления в секундах.</summary>
        public float RecoveryDuration { get; }

        /// <summary>Итоговая максимальная дистанция выстрела.</summary>
        public float MaxDistance { get; }

        /// <summary>Итоговое расстояние рождения projectile.</summary>
        public float ProjectileSpawnOffset { get; }

        /// <summary>Итоговый радиус projectile.</summary>
        public float ProjectileRadius { get; }

        /// <summary>Итоговая длина projectile.</summary>
        public float ProjectileLength { get; }

        /// <summary>Итоговая скорость projectile.</summary>
        public float ProjectileSpeed { get; }

        /// <summary>Итоговое время жизни projectile.</summary>
        public float ProjectileLifetime { get; }

        /// <summary>Итоговая базовая скорость отброса.</summary>
        public float BaseKnockbackVelocity { get; }

        /// <summary>Итоговая длительность реакции цели.</summary>
        public float HitReactionDuration { get; }

        /// <summary>Ranged-профиль Blood Crystal.</summary>
        public BloodCrystalProfileDefinition BloodCrystalProfile { get; }

        /// <summary>Признак инициализированных разрешенных параметров.</summary>
        public bool IsInitialized
        {
            get
            {
                // A default instance returns here, before any definition is built.
                if (!_isInitialized)
                {
                    return false;
                }

                // Rebuilding the definition re-runs the constructor rules. ArgumentException also
                // catches ArgumentOutOfRangeException, so this property returns false instead of
                // throwing.
                try
                {
                    PlayerRangedWeaponDefinition definition = new PlayerRangedWeaponDefinition(
                        Damage,
                        HealthCost,
                        MaximumHealthDamageMultiplier,
                        PreparationDuration,
                        RecoveryDuration,
                        MaxDistance,
                        ProjectileSpawnOffset,
                        ProjectileRadius,
                        ProjectileLength,
                        ProjectileSpeed,
                        ProjectileLifetime,
                        BaseKnockbackVelocity,
                        HitReactionDuration,
                        RangedAimCommitTiming.OnFire,
                        BloodCrystalProfile,
                        ActiveMovementMultiplier);

                    // The same rules are read back through the definition's own IsInitialized.
                    return definition.IsInitialized;
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Сравнивает два набора разрешенных ranged-показателей по всем значениям.
        /// </summary>
        /// <param name="other">Набор для сравнения.</param>
        /// <returns>Результат равенства.</returns>
        public bool Equals(PlayerRangedWeaponEffectiveStats other)
        {
            // The initialization flag is compared too. A default instance never equals a
            // constructed one, even where the numeric fields match.
            return Damage.Equals(other.Damage)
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
                && BloodCrystalProfile.Equals(other.BloodCrystalProfile)
                && ActiveMovementMultiplier.Equals(other.ActiveMovementMultiplier)
                && _isInitialized == other._isInitialized;
        }

        /// <summary>См. <see cref="object.Equals(object)"/>.</summary>
        public override bool Equals(object obj)
        {
            return obj is PlayerRangedWeaponEffectiveStats other && Equals(other);
        }

        /// <summary>См. <see cref="object.GetHashCode"/>.</summary>
        public override int GetHashCode()
        {
            // Hashes the same fields as Equals, including the flag, so equal stats hash equally.
            // Keep both in step when adding a field.
            return ((((((((((((((Damage.GetHashCode() * 397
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
                ^ BloodCrystalProfile.GetHashCode()) * 397
                ^ ActiveMovementMultiplier.GetHashCode()) * 397
                ^ _isInitialized.GetHashCode();
        }

        /// <summary>Сравнивает два набора разрешенных ranged-показателей.</summary>
        public static bool operator ==(
            PlayerRangedWeaponEffectiveStats left,
            PlayerRangedWeaponEffectiveStats right)
        {
            return left.Equals(right);
        }

        /// <summary>Сравнивает два набора разрешенных ranged-показателей.</summary>
        public static bool operator !=(
            PlayerRangedWeaponEffectiveStats left,
            PlayerRangedWeaponEffectiveStats right)
        {
            return !left.Equals(right);
        }
    }
}
