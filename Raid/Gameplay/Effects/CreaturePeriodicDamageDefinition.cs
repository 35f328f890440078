/*
 * Holds a validated damage amount per tick and the interval between ticks, both finite and
 * positive. A private flag set only by the constructor marks constructed values;
 * default(CreaturePeriodicDamageDefinition) leaves it false with zero fields. IsPositiveFinite
 * serves both the constructor's checks and IsInitialized, and equality and hashing include the
 * flag.
 */
using System;

namespace Raid.Gameplay.Effects
{
    /// <summary>
    /// Periodic damage settings of a creature.
    /// </summary>
    public readonly struct CreaturePeriodicDamageDefinition
        : IEquatable<CreaturePeriodicDamageDefinition>
    {
        private readonly bool _isInitialized;

        public CreaturePeriodicDamageDefinition(
            float damagePerTick,
            float interval)
        {
            EnsurePositiveFinite(damagePerTick, nameof(damagePerTick));
            EnsurePositiveFinite(interval, nameof(interval));

            DamagePerTick = damagePerTick;
            Interval = interval;
            // Reached only after both checks pass, so a true flag always comes with finite,
            // positive fields.
            _isInitialized = true;
        }

        public float DamagePerTick { get; }

        public float Interval { get; }

        /// <summary>
        /// Rechecks the values as well as the flag; for a default instance the flag alone already
        /// yields false.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized
            && IsPositiveFinite(DamagePerTick)
            && IsPositiveFinite(Interval);

        public bool Equals(CreaturePeriodicDamageDefinition other)
        {
            return DamagePerTick.Equals(other.DamagePerTick)
                && Interval.Equals(other.Interval)
                && _isInitialized == other._isInitialized;
        }

        public override bool Equals(object obj)
        {
            return obj is CreaturePeriodicDamageDefinition other
                && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int result = DamagePerTick.GetHashCode();
                result = result * 397 ^ Interval.GetHashCode();
                result = result * 397 ^ _isInitialized.GetHashCode();
                return result;
            }
        }

        public static bool operator ==(
            CreaturePeriodicDamageDefinition left,
            CreaturePeriodicDamageDefinition right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            CreaturePeriodicDamageDefinition left,
            CreaturePeriodicDamageDefinition right)
        {
            return !left.Equals(right);
        }

        private static void EnsurePositiveFinite(
            float value,
            string parameterName)
        {
            if (!IsPositiveFinite(value))
            {
                // Passes the rejected value so that it appears in the exception message.
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и положительным.");
            }
        }

        private static bool IsPositiveFinite(float value)
        {
            // The infinity test is what rejects positive infinity, which would otherwise satisfy
            // value > 0.
            return !float.IsNaN(value)
                && !float.IsInfinity(value)
                && value > 0.0f;
        }
    }
}
