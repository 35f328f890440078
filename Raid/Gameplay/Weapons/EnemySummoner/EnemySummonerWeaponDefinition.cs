using System;
using Raid.Gameplay.Weapons.EnemyRanged;

namespace Raid.Gameplay.Weapons.EnemySummoner
{
    /// <summary>
    /// Параметры summoner weapon: ranged delivery, финальная скорость projectile и ограничения homing.
    /// </summary>
    public readonly struct EnemySummonerWeaponDefinition : IEquatable<EnemySummonerWeaponDefinition>
    {
        /// <summary>
        /// Формирует определение summoner weapon.
        /// </summary>
        /// <param name="deliveryDefinition">Базовое ranged delivery definition с AimCommitTiming.OnFire.</param>
        /// <param name="finalProjectileSpeed">Финальная скорость projectile, не выше начальной.</param>
        /// <param name="homingTurnRateDegreesPerSecond">Максимальная скорость разворота homing в градусах в секунду.</param>
        /// <param name="maximumHomingDeviationDegrees">Максимальное отклонение homing в градусах, от 0 до 180.</param>
        public EnemySummonerWeaponDefinition(
            EnemyRangedWeaponDefinition deliveryDefinition,
            float finalProjectileSpeed,
            float homingTurnRateDegreesPerSecond,
            float maximumHomingDeviationDegrees)
        {
            // Checked first, because the checks below read ProjectileSpeed and AimCommitTiming
            // from this definition.
            if (!deliveryDefinition.IsInitialized)
            {
                throw new ArgumentException(
                    "Summoner delivery definition должен быть инициализирован.",
                    nameof(deliveryDefinition));
            }

            // The per-value checks run before the cross-field speed comparison. A NaN final speed
            // is then reported as out of range; if it reached the comparison, NaN > x would be
            // false and it would pass.
            EnsurePositiveFinite(finalProjectileSpeed, nameof(finalProjectileSpeed));
            // Must be strictly positive: a zero turn rate is rejected, while a zero deviation is
            // allowed.
            EnsurePositiveFinite(homingTurnRateDegreesPerSecond, nameof(homingTurnRateDegreesPerSecond));
            EnsureDeviation(maximumHomingDeviationDegrees);

            // Equal speeds are allowed, so the projectile keeps or loses speed and never gains it.
            // With an initial speed of 12, a final speed of 12 passes and 12.5 throws.
            if (finalProjectileSpeed > deliveryDefinition.ProjectileSpeed)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(finalProjectileSpeed),
                    finalProjectileSpeed,
                    "Финальная скорость projectile не может превышать начальную.");
            }

            // Only OnFire is accepted. IsInitialized repeats this rule, so a value that breaks it
            // can never report itself as valid.
            if (deliveryDefinition.AimCommitTiming != RangedAimCommitTiming.OnFire)
            {
                throw new ArgumentException(
                    "Summoner weapon требует AimCommitTiming.OnFire.",
                    nameof(deliveryDefinition));
            }

            // Fields are assigned only after every check passes. Every constructed value therefore
            // satisfies IsInitialized; only default fails it.
            DeliveryDefinition = deliveryDefinition;
            FinalProjectileSpeed = finalProjectileSpeed;
            HomingTurnRateDegreesPerSecond = homingTurnRateDegreesPerSecond;
            MaximumHomingDeviationDegrees = maximumHomingDeviationDegrees;
        }

        /// <summary>
        /// Базовый ranged envelope с AimCommitTiming.OnFire.
        /// </summary>
        public EnemyRangedWeaponDefinition DeliveryDefinition { get; }

        /// <summary>
        /// Финальная скорость projectile.
        /// </summary>
        public float FinalProjectileSpeed { get; }

        /// <summary>
        /// Максимальная скорость разворота homing в градусах в секунду.
        /// </summary>
        public float HomingTurnRateDegreesPerSecond { get; }

        /// <summary>
        /// Максимальное отклонение homing в градусах.
        /// </summary>
        public float MaximumHomingDeviationDegrees { get; }

        /// <summary>
        /// Определение удовлетворяет всем инвариантам.
        /// </summary>
        public bool IsInitialized =>
            DeliveryDefinition.IsInitialized
            && DeliveryDefinition.AimCommitTiming == RangedAimCommitTiming.OnFire
            && IsPositiveFinite(FinalProjectileSpeed)
            && FinalProjectileSpeed <= DeliveryDefinition.ProjectileSpeed
            && IsPositiveFinite(HomingTurnRateDegreesPerSecond)
            && IsValidDeviation(MaximumHomingDeviationDegrees);

        /// <summary>
        /// Сравнивает все параметры определения.
        /// </summary>
        /// <param name="other">Сравниваемое определение.</param>
        public bool Equals(EnemySummonerWeaponDefinition other)
            => DeliveryDefinition.Equals(other.DeliveryDefinition)
               && FinalProjectileSpeed.Equals(other.FinalProjectileSpeed)
               && HomingTurnRateDegreesPerSecond.Equals(other.HomingTurnRateDegreesPerSecond)
               && MaximumHomingDeviationDegrees.Equals(other.MaximumHomingDeviationDegrees);

        /// <summary>
        /// Сравнивает объект, если это EnemySummonerWeaponDefinition; иначе возвращает false.
        /// </summary>
        /// <param name="obj">Сравниваемый объект.</param>
        public override bool Equals(object obj) => obj is EnemySummonerWeaponDefinition other && Equals(other);

        /// <summary>
        /// Возвращает хеш-код, составленный из параметров определения.
        /// </summary>
        public override int GetHashCode()
            => unchecked(((DeliveryDefinition.GetHashCode() * 397)
                          ^ FinalProjectileSpeed.GetHashCode()) * 397
                         ^ HomingTurnRateDegreesPerSecond.GetHashCode())
               * 397
               ^ MaximumHomingDeviationDegrees.GetHashCode();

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

        private static void EnsureDeviation(float value)
        {
            if (!IsValidDeviation(value))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    value,
                    "Максимальное отклонение homing должно находиться в диапазоне [0, 180].");
            }
        }

        /// <summary>
        /// Both bounds are inclusive: 0 and 180 pass, while -0.1 and 180.5 fail. NaN and the
        /// infinities fail through IsFinite.
        /// </summary>
        private static bool IsValidDeviation(float value) => IsFinite(value) && value >= 0f && value <= 180f;

        private static bool IsPositiveFinite(float value) => IsFinite(value) && value > 0f;

        /// <summary>
        /// NaN and both infinities fail; the range and positivity helpers rely on this before they
        /// compare.
        /// </summary>
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
