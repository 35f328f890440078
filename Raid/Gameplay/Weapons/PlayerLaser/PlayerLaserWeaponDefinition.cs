/*
 * Holds the laser's balance values as an immutable, validated value type. The constructor checks
 * every argument for finiteness and range before storing anything, so any constructed instance
 * meets these rules. A default(...) value bypasses the checks, and IsInitialized is how callers
 * recognise it. Default builds a baseline set of values through the same constructor. Equality and
 * hashing both cover all nineteen values, so two definitions are equal only when every balance
 * value matches.
 */
using System;

namespace Raid.Gameplay.Weapons.PlayerLaser
{
    /// <summary>
    /// Иммутабельные баланс-данные лазера игрока: damage ticks, цена в Blood и здоровье, длительности
    /// фаз, замедление времени, ограниченный поворот луча и его капсула.
    /// </summary>
    public readonly struct PlayerLaserWeaponDefinition : IEquatable<PlayerLaserWeaponDefinition>
    {
        /// <summary>
        /// Damage, costs, wind-up, bursts, cooldown and knockback may be zero; the tick interval,
        /// time-scale transitions, turn limits and the capsule must be positive.
        /// </summary>
        public PlayerLaserWeaponDefinition(
            float damagePerTick,
            float healthCostPerTick,
            int bloodStacksPerTick,
            float tickInterval,
            float startupHealthCost,
            float preparationDuration,
            float minimumBurstDuration,
            float maximumBurstDuration,
            float cooldownDuration,
            float activeMovementMultiplier,
            float activeTimeScaleMultiplier,
            float timeScaleEnterDuration,
            float timeScaleExitDuration,
            float maximumTurnSpeed,
            float turnAcceleration,
            float turnDeceleration,
            float maxDistance,
            float capsuleThickness,
            float baseKnockbackVelocity)
        {
            // Each Ensure helper throws ArgumentOutOfRangeException carrying the parameter name
            // and value. Checks run in argument order, so the first bad argument is the one
            // reported.
            EnsureNonNegativeFinite(damagePerTick, nameof(damagePerTick));
            EnsureNonNegativeFinite(healthCostPerTick, nameof(healthCostPerTick));
            // The Blood cost is an integer count and must be at least one; unlike the health costs
            // and damage, it cannot be zero.
            if (bloodStacksPerTick < 1)
                throw new ArgumentOutOfRangeException(nameof(bloodStacksPerTick), bloodStacksPerTick, "Цена тика в Blood должна быть положительной.");
            // The tick interval must be strictly above zero. IsInitialized repeats this test,
            // which lets a default definition, with its zero interval, be told apart from a
            // constructed one.
            EnsurePositiveFinite(tickInterval, nameof(tickInterval));
            EnsureNonNegativeFinite(startupHealthCost, nameof(startupHealthCost));
            EnsureNonNegativeFinite(preparationDuration, nameof(preparationDuration));
            EnsureNonNegativeFinite(minimumBurstDuration, nameof(minimumBurstDuration));
            EnsureNonNegativeFinite(maximumBurstDuration, nameof(maximumBurstDuration));
            // Both bursts are already known to be finite and non-negative here. Equal values such
            // as 0.4 and 0.4 pass, while 0.5 and 0.4 throw.
            if (maximumBurstDuration < minimumBurstDuration)
                throw new ArgumentOutOfRangeException(nameof(maximumBurstDuration), maximumBurstDuration,
                    "Максимальная длительность луча не может быть меньше минимальной.");
            EnsureNonNegativeFinite(cooldownDuration, nameof(cooldownDuration));
            // The movement multiplier accepts the closed range 0 to 1, so both 0 and 1 pass.
            // Unlike the time-scale multiplier below, it may be zero.
            if (!IsFinite(activeMovementMultiplier) || activeMovementMultiplier < 0f || activeMovementMultiplier > 1f)
                throw new ArgumentOutOfRangeException(nameof(activeMovementMultiplier), activeMovementMultiplier,
                    "Множитель движения должен быть в диапазоне от 0 до 1.");
            // The time-scale multiplier must be above 0 and at most 1. For example, 0.4 passes,
            // while 0, 1.5 and NaN throw.
            if (!IsPositiveFinite(activeTimeScaleMultiplier) || activeTimeScaleMultiplier > 1f)
                throw new ArgumentOutOfRangeException(nameof(activeTimeScaleMultiplier), activeTimeScaleMultiplier,
                    "Множитель времени должен быть больше 0 и не больше 1.");
            // The transition durations, turn limits, distance and capsule thickness must all be
            // strictly positive, so none of them can be zero in a constructed definition.
            EnsurePositiveFinite(timeScaleEnterDuration, nameof(timeScaleEnterDuration));
            EnsurePositiveFinite(timeScaleExitDuration, nameof(timeScaleExitDuration));
            EnsurePositiveFinite(maximumTurnSpeed, nameof(maximumTurnSpeed));
            EnsurePositiveFinite(turnAcceleration, nameof(turnAcceleration));
            EnsurePositiveFinite(turnDeceleration, nameof(turnDeceleration));
            EnsurePositiveFinite(maxDistance, nameof(maxDistance));
            EnsurePositiveFinite(capsuleThickness, nameof(capsuleThickness));
            // Knockback may be zero but not negative.
            EnsureNonNegativeFinite(baseKnockbackVelocity, nameof(baseKnockbackVelocity));

            // Fields are assigned only after every validation step has passed.
            DamagePerTick = damagePerTick;
            HealthCostPerTick = healthCostPerTick;
            BloodStacksPerTick = bloodStacksPerTick;
            TickInterval = tickInterval;
            StartupHealthCost = startupHealthCost;
            PreparationDuration = preparationDuration;
            MinimumBurstDuration = minimumBurstDuration;
            MaximumBurstDuration = maximumBurstDuration;
            CooldownDuration = cooldownDuration;
            ActiveMovementMultiplier = activeMovementMultiplier;
            ActiveTimeScaleMultiplier = activeTimeScaleMultiplier;
            TimeScaleEnterDuration = timeScaleEnterDuration;
            TimeScaleExitDuration = timeScaleExitDuration;
            MaximumTurnSpeed = maximumTurnSpeed;
            TurnAcceleration = turnAcceleration;
            TurnDeceleration = turnDeceleration;
            MaxDistance = maxDistance;
            CapsuleThickness = capsuleThickness;
            BaseKnockbackVelocity = baseKnockbackVelocity;
        }

        /// <summary>Возвращает стартовые параметры лазера, те же, что у настроек по умолчанию.</summary>
        public static PlayerLaserWeaponDefinition Default => new PlayerLaserWeaponDefinition(
            50f,
            5f,
            1,
            0.1f,
            20f,
            0.3f,
            0.4f,
            3f,
            7f,
            0.3f,
            0.4f,
            0.2f,
            0.3f,
            220f,
            900f,
            1200f,
            10f,
            0.6f,
            6f);

        /// <summary>
        /// Zero passes validation; negative or non-finite values do not.
        /// </summary>
        public float DamagePerTick { get; }
        public float HealthCostPerTick { get; }
        /// <summary>Стаки Blood, покрывающие полную цену одного тика.</summary>
        public int BloodStacksPerTick { get; }
        public float TickInterval { get; }
        public float StartupHealthCost { get; }
        public float PreparationDuration { get; }
        public float MinimumBurstDuration { get; }
        /// <summary>
        /// In a constructed definition this is never below MinimumBurstDuration.
        /// </summary>
        public float MaximumBurstDuration { get; }
        public float CooldownDuration { get; }
        public float ActiveMovementMultiplier { get; }
        public float ActiveTimeScaleMultiplier { get; }
        public float TimeScaleEnterDuration { get; }
        public float TimeScaleExitDuration { get; }
        /// <summary>Максимальная скорость поворота луча в градусах в секунду.</summary>
        public float MaximumTurnSpeed { get; }
        public float TurnAcceleration { get; }
        public float TurnDeceleration { get; }
        /// <summary>
        /// This is positive in every constructed definition and is one of the values IsInitialized
        /// tests.
        /// </summary>
        public float MaxDistance { get; }
        public float CapsuleThickness { get; }
        public float BaseKnockbackVelocity { get; }

        /// <summary>
        /// default(PlayerLaserWeaponDefinition) has a zero tick interval and no Blood cost, so it
        /// reports false.
        /// </summary>
        public bool IsInitialized => BloodStacksPerTick >= 1 && IsPositiveFinite(TickInterval)
            && IsPositiveFinite(MaximumTurnSpeed) && IsPositiveFinite(MaxDistance) && IsPositiveFinite(CapsuleThickness);

        /// <summary>
        /// Compares each float with float.Equals, which treats NaN as equal to itself. This keeps
        /// Equals consistent with GetHashCode, which adds the same nineteen values.
        /// </summary>
        public bool Equals(PlayerLaserWeaponDefinition other) =>
            DamagePerTick.Equals(other.DamagePerTick) && HealthCostPerTick.Equals(other.HealthCostPerTick) &&
            BloodStacksPerTick == other.BloodStacksPerTick && TickInterval.Equals(other.TickInterval) &&
            StartupHealthCost.Equals(other.StartupHealthCost) && PreparationDuration.Equals(other.PreparationDuration) &&
            MinimumBurstDuration.Equals(other.MinimumBurstDuration) && MaximumBurstDuration.Equals(other.MaximumBurstDuration) &&
            CooldownDuration.Equals(other.CooldownDuration) && ActiveMovementMultiplier.Equals(other.ActiveMovementMultiplier) &&
            ActiveTimeScaleMultiplier.Equals(other.ActiveTimeScaleMultiplier) &&
            TimeScaleEnterDuration.Equals(other.TimeScaleEnterDuration) && TimeScaleExitDuration.Equals(other.TimeScaleExitDuration) &&
            MaximumTurnSpeed.Equals(other.MaximumTurnSpeed) && TurnAcceleration.Equals(other.TurnAcceleration) &&
            TurnDeceleration.Equals(other.TurnDeceleration) && MaxDistance.Equals(other.MaxDistance) &&
            CapsuleThickness.Equals(other.CapsuleThickness) && BaseKnockbackVelocity.Equals(other.BaseKnockbackVelocity);

        /// <summary>
        /// For a boxed definition, this unboxes and reuses the typed Equals; null or any other type
        /// gives false.
        /// </summary>
        public override bool Equals(object obj) => obj is PlayerLaserWeaponDefinition other && Equals(other);

        /// <summary>
        /// Adds the same nineteen values that Equals compares, so equal definitions always produce
        /// equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(DamagePerTick);
            hash.Add(HealthCostPerTick);
            hash.Add(BloodStacksPerTick);
            hash.Add(TickInterval);
            hash.Add(StartupHealthCost);
            hash.Add(PreparationDuration);
            hash.Add(MinimumBurstDuration);
            hash.Add(MaximumBurstDuration);
            hash.Add(CooldownDuration);
            hash.Add(ActiveMovementMultiplier);
            hash.Add(ActiveTimeScaleMultiplier);
            hash.Add(TimeScaleEnterDuration);
            hash.Add(TimeScaleExitDuration);
            hash.Add(MaximumTurnSpeed);
            hash.Add(TurnAcceleration);
            hash.Add(TurnDeceleration);
            hash.Add(MaxDistance);
            hash.Add(CapsuleThickness);
            hash.Add(BaseKnockbackVelocity);
            return hash.ToHashCode();
        }

        /// <summary>
        /// Rejects NaN, both infinities and negative values; zero passes.
        /// </summary>
        private static void EnsureNonNegativeFinite(float value, string parameterName)
        { if (!IsFinite(value) || value < 0f) throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и неотрицательным."); }
        /// <summary>
        /// Zero fails here as well as NaN, infinities and negative values.
        /// </summary>
        private static void EnsurePositiveFinite(float value, string parameterName)
        { if (!IsPositiveFinite(value)) throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и положительным."); }
        /// <summary>
        /// IsFinite runs first, so NaN and infinities are rejected before the comparison with zero.
        /// </summary>
        private static bool IsPositiveFinite(float value) => IsFinite(value) && value > 0f;
        /// <summary>
        /// float.IsInfinity covers both positive and negative infinity.
        /// </summary>
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
