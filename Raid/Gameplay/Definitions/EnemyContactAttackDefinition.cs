/*
 * Immutable, validated description of an enemy's contact attack: damage, base knockback speed,
 * knockback angle in degrees limited to 0..90, and hit stun duration. The shorter constructors
 * chain to the four-argument one and fill in 40 degrees and 0.2 for the omitted values, so each
 * constructed value goes through the same checks. IsInitialized re-applies those checks to the
 * stored values. This lets EnemyDefinition reject default(EnemyContactAttackDefinition), whose
 * zero damage is not positive.
 */
using System;

namespace Raid.Gameplay.Definitions
{
    public readonly struct EnemyContactAttackDefinition : IEquatable<EnemyContactAttackDefinition>
    {
        /// <summary>
        /// Defaults shared by the shorter constructors and by Default.
        /// </summary>
        private const float DefaultKnockbackAngleDegrees = 40f;
        /// <summary>
        /// Inclusive bounds used by IsAngleValid, so exactly 0 or exactly 90 degrees is accepted.
        /// </summary>
        private const float MinimumKnockbackAngleDegrees = 0f;
        private const float MaximumKnockbackAngleDegrees = 90f;
        private const float DefaultHitStunDuration = 0.2f;

        public EnemyContactAttackDefinition(
            float damage,
            float baseKnockbackVelocity)
            : this(
                damage,
                baseKnockbackVelocity,
                DefaultKnockbackAngleDegrees,
                DefaultHitStunDuration)
        {
        }

        /// <summary>
        /// The hit stun comes from DefaultHitStunDuration through the chained four-argument
        /// constructor.
        /// </summary>
        public EnemyContactAttackDefinition(
            float damage,
            float baseKnockbackVelocity,
            float knockbackAngleDegrees)
            : this(
                damage,
                baseKnockbackVelocity,
                knockbackAngleDegrees,
                DefaultHitStunDuration)
        {
            EnsurePositiveFinite(damage, nameof(damage));
            EnsureNonNegativeFinite(
                baseKnockbackVelocity,
                nameof(baseKnockbackVelocity));
            EnsureAngleValid(
                knockbackAngleDegrees,
                nameof(knockbackAngleDegrees));

            Damage = damage;
            BaseKnockbackVelocity = baseKnockbackVelocity;
            KnockbackAngleDegrees = knockbackAngleDegrees;
        }

        public EnemyContactAttackDefinition(
            float damage,
            float baseKnockbackVelocity,
            float knockbackAngleDegrees,
            float hitStunDuration)
        {
            EnsurePositiveFinite(damage, nameof(damage));
            EnsureNonNegativeFinite(
                baseKnockbackVelocity,
                nameof(baseKnockbackVelocity));
            EnsureAngleValid(
                knockbackAngleDegrees,
                nameof(knockbackAngleDegrees));
            // Zero hit stun is allowed; a negative, NaN or infinite value throws.
            EnsureNonNegativeFinite(hitStunDuration, nameof(hitStunDuration));

            Damage = damage;
            BaseKnockbackVelocity = baseKnockbackVelocity;
            KnockbackAngleDegrees = knockbackAngleDegrees;
            HitStunDuration = hitStunDuration;
        }

        /// <summary>
        /// Built fresh on each access through the validating constructor: damage 10, knockback 8,
        /// 40 degrees and 0.2 hit stun.
        /// </summary>
        public static EnemyContactAttackDefinition Default =>
            new EnemyContactAttackDefinition(
                10f,
                8f,
                DefaultKnockbackAngleDegrees,
                DefaultHitStunDuration);

        public float Damage { get; }

        public float BaseKnockbackVelocity { get; }

        public float KnockbackAngleDegrees { get; }

        public float HitStunDuration { get; }

        /// <summary>
        /// Applies the same rules the constructors enforce to the stored values. It returns false
        /// only for an instance that no constructor produced, such as default.
        /// </summary>
        public bool IsInitialized =>
            IsPositiveFinite(Damage)
            && IsNonNegativeFinite(BaseKnockbackVelocity)
            && IsAngleValid(KnockbackAngleDegrees)
            && IsNonNegativeFinite(HitStunDuration);

        /// <summary>
        /// Exact float comparison on all four values.
        /// </summary>
        public bool Equals(EnemyContactAttackDefinition other)
        {
            return Damage.Equals(other.Damage)
                && BaseKnockbackVelocity.Equals(other.BaseKnockbackVelocity)
                && KnockbackAngleDegrees.Equals(other.KnockbackAngleDegrees)
                && HitStunDuration.Equals(other.HitStunDuration);
        }

        public override bool Equals(object obj)
        {
            return obj is EnemyContactAttackDefinition definition
                && Equals(definition);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Damage.GetHashCode();
                hashCode = (hashCode * 397)
                    ^ BaseKnockbackVelocity.GetHashCode();
                hashCode = (hashCode * 397)
                    ^ KnockbackAngleDegrees.GetHashCode();
                return (hashCode * 397) ^ HitStunDuration.GetHashCode();
            }
        }

        public static bool operator ==(
            EnemyContactAttackDefinition left,
            EnemyContactAttackDefinition right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            EnemyContactAttackDefinition left,
            EnemyContactAttackDefinition right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Used for damage; the rejected value is attached to the exception.
        /// </summary>
        private static void EnsurePositiveFinite(
            float value,
            string parameterName)
        {
            if (!IsPositiveFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Урон контактной атаки должен быть конечным и положительным.");
            }
        }

        /// <summary>
        /// Used for both base knockback and hit stun; zero passes.
        /// </summary>
        private static void EnsureNonNegativeFinite(
            float value,
            string parameterName)
        {
            if (!IsNonNegativeFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Отбрасывание контактной атаки должно быть конечным и неотрицательным.");
            }
        }

        /// <summary>
        /// Example: 45 passes, while -1, 90.5 or NaN throws.
        /// </summary>
        private static void EnsureAngleValid(
            float value,
            string parameterName)
        {
            if (!IsAngleValid(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Угол контактного отбрасывания должен быть конечным " +
                    "и находиться в диапазоне от 0 до 90 градусов.");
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

        private static bool IsAngleValid(float value)
        {
            return IsFinite(value)
                && value >= MinimumKnockbackAngleDegrees
                && value <= MaximumKnockbackAngleDegrees;
        }

        /// <summary>
        /// NaN compares false against every bound, and infinity would pass a plain lower bound, so
        /// finiteness is checked first by every predicate above.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
