/*
 * Holds an immutable set of dash parameters: speed, duration, cooldown and the number of dashes
 * allowed in the air. The constructor validates every argument and throws
 * ArgumentOutOfRangeException before any property is assigned, so a constructed value always has
 * finite, positive speed and duration. A default(CreatureDashDefinition) skips the constructor and
 * holds zeros, which IsInitialized reports as false. Equality and hashing cover all four
 * properties.
 */
using System;

namespace Raid.Gameplay.Definitions
{
    public readonly struct CreatureDashDefinition
        : IEquatable<CreatureDashDefinition>
    {
        public CreatureDashDefinition(
            float speed,
            float duration,
            float cooldown,
            int airDashCount)
        {
            // Speed and duration must be above zero, while a zero cooldown is allowed.
            EnsurePositiveFinite(speed, nameof(speed));
            EnsurePositiveFinite(duration, nameof(duration));
            EnsureNonNegativeFinite(cooldown, nameof(cooldown));

            if (airDashCount < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(airDashCount),
                    "Количество воздушных dash не может быть отрицательным.");
            }

            Speed = speed;
            Duration = duration;
            Cooldown = cooldown;
            AirDashCount = airDashCount;
        }

        /// <summary>
        /// Builds a new validated instance on every access rather than caching one.
        /// </summary>
        public static CreatureDashDefinition Default =>
            new CreatureDashDefinition(12.0f, 0.16f, 0.2f, 1);

        public float Speed { get; }

        public float Duration { get; }

        public float Cooldown { get; }

        public int AirDashCount { get; }

        /// <summary>
        /// Checks only speed and duration, because these are zero only in a default struct;
        /// cooldown and air dash count may legally be zero.
        /// </summary>
        public bool IsInitialized => Speed > 0.0f && Duration > 0.0f;

        public bool Equals(CreatureDashDefinition other)
        {
            return Speed.Equals(other.Speed)
                && Duration.Equals(other.Duration)
                && Cooldown.Equals(other.Cooldown)
                && AirDashCount == other.AirDashCount;
        }

        public override bool Equals(object obj)
        {
            return obj is CreatureDashDefinition other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int result = Speed.GetHashCode();
                // Multiplying by 397 before each XOR makes field order matter, so swapping the
                // duration and cooldown values usually changes the hash.
                result = result * 397 ^ Duration.GetHashCode();
                result = result * 397 ^ Cooldown.GetHashCode();
                result = result * 397 ^ AirDashCount;
                return result;
            }
        }

        public static bool operator ==(
            CreatureDashDefinition left,
            CreatureDashDefinition right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            CreatureDashDefinition left,
            CreatureDashDefinition right)
        {
            return !left.Equals(right);
        }

        private static void EnsurePositiveFinite(
            float value,
            string parameterName)
        {
            // NaN must be tested explicitly because NaN <= 0 is false and would otherwise pass;
            // positive infinity is likewise greater than zero.
            if (float.IsNaN(value)
                || float.IsInfinity(value)
                || value <= 0.0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Параметр dash должен быть конечным и положительным.");
            }
        }

        private static void EnsureNonNegativeFinite(
            float value,
            string parameterName)
        {
            // Negative zero passes this check, since -0.0f < 0.0f is false.
            if (float.IsNaN(value)
                || float.IsInfinity(value)
                || value < 0.0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Параметр dash должен быть конечным и неотрицательным.");
            }
        }
    }
}
