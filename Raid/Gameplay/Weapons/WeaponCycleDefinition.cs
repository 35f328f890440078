/*
 * Defines one weapon cycle: a fixed number of attacks, each with a preparation phase and an active
 * phase, gaps between consecutive attacks, and a reload at the end. The constructor rejects
 * negative or non-finite durations, an active duration of zero and a capacity below one.
 * IsInitialized repeats those rules, so default(WeaponCycleDefinition) reports false because its
 * active duration and capacity are zero. EstimatedCycleDuration adds up the phases of one full
 * cycle, and equality and hashing use all five values.
 */
using System;

namespace Raid.Gameplay.Weapons
{
    public readonly struct WeaponCycleDefinition : IEquatable<WeaponCycleDefinition>
    {
        public WeaponCycleDefinition(
            float preparationDuration,
            float activeDuration,
            float betweenAttacksDuration,
            float reloadDuration,
            int attackCapacity)
        {
            // Only the active phase must be strictly positive. Preparation, the gaps and reload
            // may be zero.
            EnsureNonNegativeFinite(preparationDuration, nameof(preparationDuration));
            EnsurePositiveFinite(activeDuration, nameof(activeDuration));
            EnsureNonNegativeFinite(betweenAttacksDuration, nameof(betweenAttacksDuration));
            EnsureNonNegativeFinite(reloadDuration, nameof(reloadDuration));

            if (attackCapacity < 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(attackCapacity),
                    attackCapacity,
                    "Количество атак должно быть не меньше единицы.");
            }

            PreparationDuration = preparationDuration;
            ActiveDuration = activeDuration;
            BetweenAttacksDuration = betweenAttacksDuration;
            ReloadDuration = reloadDuration;
            AttackCapacity = attackCapacity;
        }

        public float PreparationDuration { get; }
        public float ActiveDuration { get; }
        public float BetweenAttacksDuration { get; }
        public float ReloadDuration { get; }
        public int AttackCapacity { get; }

        /// <summary>
        /// Unlike the ranged snapshot, this type has no flag field; validity is derived entirely
        /// from the stored values.
        /// </summary>
        public bool IsInitialized => IsNonNegativeFinite(PreparationDuration)
                                     && IsPositiveFinite(ActiveDuration)
                                     && IsNonNegativeFinite(BetweenAttacksDuration)
                                     && IsNonNegativeFinite(ReloadDuration)
                                     && AttackCapacity >= 1;

        public float EstimatedCycleDuration
        {
            get
            {
                // A default instance returns 0 instead of computing a total from zeroed fields.
                if (!IsInitialized)
                {
                    return 0f;
                }

                // Gaps are counted as capacity minus one because no gap follows the last attack
                // before reload. For example, capacity 3, preparation 0.1, active 0.2, gap 0.5 and
                // reload 1.0 give slots 3 × 0.3 = 0.9, gaps 2 × 0.5 = 1.0 and a total of 2.9.
                double attackSlotsDuration =
                    (double)AttackCapacity * (PreparationDuration + ActiveDuration);
                double gapsDuration =
                    ((double)AttackCapacity - 1.0) * BetweenAttacksDuration;
                double estimatedCycleDuration =
                    attackSlotsDuration + gapsDuration + ReloadDuration;

                // The sum is built in double so that a total beyond float range can be detected
                // here and clamped to float.MaxValue instead of becoming infinity when cast.
                if (estimatedCycleDuration >= float.MaxValue)
                {
                    return float.MaxValue;
                }

                return (float)estimatedCycleDuration;
            }
        }

        public bool Equals(WeaponCycleDefinition other)
        {
            return PreparationDuration.Equals(other.PreparationDuration)
                   && ActiveDuration.Equals(other.ActiveDuration)
                   && BetweenAttacksDuration.Equals(other.BetweenAttacksDuration)
                   && ReloadDuration.Equals(other.ReloadDuration)
                   && AttackCapacity == other.AttackCapacity;
        }

        public override bool Equals(object obj)
        {
            return obj is WeaponCycleDefinition other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = PreparationDuration.GetHashCode();
                hashCode = (hashCode * 397) ^ ActiveDuration.GetHashCode();
                hashCode = (hashCode * 397) ^ BetweenAttacksDuration.GetHashCode();
                hashCode = (hashCode * 397) ^ ReloadDuration.GetHashCode();
                // AttackCapacity is already an int, so it is mixed in directly without
                // GetHashCode.
                hashCode = (hashCode * 397) ^ AttackCapacity;
                return hashCode;
            }
        }

        public static bool operator ==(WeaponCycleDefinition left, WeaponCycleDefinition right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(WeaponCycleDefinition left, WeaponCycleDefinition right)
        {
            return !left.Equals(right);
        }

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

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsNonNegativeFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
            }
        }

        private static bool IsPositiveFinite(float value)
        {
            return IsFinite(value) && value > 0f;
        }

        private static bool IsNonNegativeFinite(float value)
        {
            return IsFinite(value) && value >= 0f;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
