/*
 * An immutable set of tuning values for the summoner's aggro behaviour: a base radius, a larger
 * engaged radius, and two durations. The constructor validates every value and throws
 * ArgumentOutOfRangeException on the first one that fails, so any constructed instance satisfies
 * the same rules that IsInitialized re-checks. A default instance holds all zeros, which fails
 * those rules. Equality and hashing are value-based over all four floats.
 */
using System;

namespace Raid.Gameplay.Enemies.Summoner
{
    public readonly struct EnemySummonerAiDefinition : IEquatable<EnemySummonerAiDefinition>
    {
        public EnemySummonerAiDefinition(
            float baseAggroRadius,
            float engagedAggroRadius,
            float expandDuration,
            float returnDuration)
        {
            // Both radii must be finite and strictly positive, while both durations may be zero,
            // so an instant change is allowed but a zero radius is not.
            EnsurePositiveFinite(baseAggroRadius, nameof(baseAggroRadius));
            EnsurePositiveFinite(engagedAggroRadius, nameof(engagedAggroRadius));
            EnsureNonNegativeFinite(expandDuration, nameof(expandDuration));
            EnsureNonNegativeFinite(returnDuration, nameof(returnDuration));

            // Equal radii are accepted: base 5 and engaged 5 pass, while base 5 and engaged 4
            // throw.
            if (engagedAggroRadius < baseAggroRadius)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(engagedAggroRadius),
                    engagedAggroRadius,
                    "Engaged радиус не может быть меньше базового радиуса.");
            }

            BaseAggroRadius = baseAggroRadius;
            EngagedAggroRadius = engagedAggroRadius;
            ExpandDuration = expandDuration;
            ReturnDuration = returnDuration;
        }

        public float BaseAggroRadius { get; }

        public float EngagedAggroRadius { get; }

        public float ExpandDuration { get; }

        public float ReturnDuration { get; }

        /// <summary>
        /// Recomputes the constructor's rules instead of storing a flag. For
        /// default(EnemySummonerAiDefinition) the base radius is 0, which fails IsPositiveFinite,
        /// so the result is false without any exception.
        /// </summary>
        public bool IsInitialized =>
            IsPositiveFinite(BaseAggroRadius) &&
            IsPositiveFinite(EngagedAggroRadius) &&
            EngagedAggroRadius >= BaseAggroRadius &&
            IsNonNegativeFinite(ExpandDuration) &&
            IsNonNegativeFinite(ReturnDuration);

        public bool Equals(EnemySummonerAiDefinition other)
        {
            // Floats are compared exactly with no tolerance, so radii that differ only by rounding
            // make two definitions unequal.
            return BaseAggroRadius.Equals(other.BaseAggroRadius) &&
                   EngagedAggroRadius.Equals(other.EngagedAggroRadius) &&
                   ExpandDuration.Equals(other.ExpandDuration) &&
                   ReturnDuration.Equals(other.ReturnDuration);
        }

        public override bool Equals(object obj)
        {
            return obj is EnemySummonerAiDefinition other && Equals(other);
        }

        public override int GetHashCode()
        {
            // The multiply-by-397 and XOR chain may overflow int, and unchecked lets it wrap
            // instead of throwing when the project enables overflow checking.
            unchecked
            {
                int hashCode = BaseAggroRadius.GetHashCode();
                hashCode = (hashCode * 397) ^ EngagedAggroRadius.GetHashCode();
                hashCode = (hashCode * 397) ^ ExpandDuration.GetHashCode();
                hashCode = (hashCode * 397) ^ ReturnDuration.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(
            EnemySummonerAiDefinition left,
            EnemySummonerAiDefinition right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            EnemySummonerAiDefinition left,
            EnemySummonerAiDefinition right)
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

        /// <summary>
        /// Zero fails here, so a default-valued radius is rejected.
        /// </summary>
        private static bool IsPositiveFinite(float value)
        {
            return IsFinite(value) && value > 0.0f;
        }

        /// <summary>
        /// Zero passes here, unlike IsPositiveFinite, which is what lets the durations be zero.
        /// </summary>
        private static bool IsNonNegativeFinite(float value)
        {
            return IsFinite(value) && value >= 0.0f;
        }

        /// <summary>
        /// Rejects NaN and both infinities, since NaN would slip past the later &gt; and &gt;=
        /// comparisons in a way that reads oddly.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
