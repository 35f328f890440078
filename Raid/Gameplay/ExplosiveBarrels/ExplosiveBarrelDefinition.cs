/*
 * Describes an explosive barrel: the damage and base knockback it deals, its blast area, how long
 * its fuse burns and an optional creature effect it applies. The shorter constructor forwards with
 * no effect. The longer one validates damage, knockback and fuse before building the area from the
 * radius, whose own constructor rejects a non-positive or non-finite radius. The applied effect is
 * matched by its Id alone in both equality and hashing, and a missing effect is allowed.
 */
using System;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Explosions;

namespace Raid.Gameplay.ExplosiveBarrels
{
    public readonly struct ExplosiveBarrelDefinition : IEquatable<ExplosiveBarrelDefinition>
    {
        private readonly bool _isInitialized;

        /// <summary>
        /// Builds a barrel with no applied effect, so HasAppliedEffect is false.
        /// </summary>
        public ExplosiveBarrelDefinition(
            float outgoingDamage,
            float baseKnockbackVelocity,
            float radius,
            float fuseDuration)
            : this(
                outgoingDamage,
                baseKnockbackVelocity,
                radius,
                fuseDuration,
                appliedEffect: null)
        {
        }

        public ExplosiveBarrelDefinition(
            float outgoingDamage,
            float baseKnockbackVelocity,
            float radius,
            float fuseDuration,
            CreatureEffectDefinition appliedEffect)
        {
            EnsurePositiveFinite(outgoingDamage, nameof(outgoingDamage));
            // Knockback may be zero, unlike damage and fuse duration, which must be strictly
            // positive.
            EnsureNonNegativeFinite(baseKnockbackVelocity, nameof(baseKnockbackVelocity));
            EnsurePositiveFinite(fuseDuration, nameof(fuseDuration));

            OutgoingDamage = outgoingDamage;
            BaseKnockbackVelocity = baseKnockbackVelocity;
            // The radius is checked here, after the other three values, by the
            // ExplosiveAreaHitDefinition constructor; a bad radius throws from that constructor
            // under the name radius.
            AreaHit = new ExplosiveAreaHitDefinition(radius);
            FuseDuration = fuseDuration;
            AppliedEffect = appliedEffect;
            _isInitialized = true;
        }

        public float OutgoingDamage { get; }

        public float BaseKnockbackVelocity { get; }

        public ExplosiveAreaHitDefinition AreaHit { get; }

        public float FuseDuration { get; }

        public CreatureEffectDefinition AppliedEffect { get; }

        public bool HasAppliedEffect => AppliedEffect != null;

        /// <summary>
        /// Does not look at AppliedEffect, so a null effect still counts as initialized; a default
        /// instance fails on the flag and its zero values.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized &&
            IsPositiveFinite(OutgoingDamage) &&
            IsNonNegativeFinite(BaseKnockbackVelocity) &&
            AreaHit.IsInitialized &&
            IsPositiveFinite(FuseDuration);

        /// <summary>
        /// Two different effect instances with the same Id count as equal here.
        /// </summary>
        public bool Equals(ExplosiveBarrelDefinition other) =>
            OutgoingDamage == other.OutgoingDamage &&
            BaseKnockbackVelocity == other.BaseKnockbackVelocity &&
            AreaHit.Equals(other.AreaHit) &&
            FuseDuration == other.FuseDuration &&
            HaveEqualAppliedEffects(AppliedEffect, other.AppliedEffect) &&
            _isInitialized == other._isInitialized;

        public override bool Equals(object obj) =>
            obj is ExplosiveBarrelDefinition other && Equals(other);

        /// <summary>
        /// Folds the same fields as Equals with multiply-by-397 and XOR, using the effect's Id hash
        /// so that effects with equal Ids hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = OutgoingDamage.GetHashCode();

                hashCode = hashCode * 397 ^ BaseKnockbackVelocity.GetHashCode();
                hashCode = hashCode * 397 ^ AreaHit.GetHashCode();
                hashCode = hashCode * 397 ^ FuseDuration.GetHashCode();
                hashCode = hashCode * 397 ^ ResolveAppliedEffectHashCode(AppliedEffect);
                hashCode = hashCode * 397 ^ _isInitialized.GetHashCode();

                return hashCode;
            }
        }

        public static bool operator ==(
            ExplosiveBarrelDefinition left,
            ExplosiveBarrelDefinition right) =>
            left.Equals(right);

        public static bool operator !=(
            ExplosiveBarrelDefinition left,
            ExplosiveBarrelDefinition right) =>
            !left.Equals(right);

        /// <summary>
        /// The same reference, including both null, is equal; exactly one null is unequal;
        /// otherwise only the Ids are compared.
        /// </summary>
        private static bool HaveEqualAppliedEffects(
            CreatureEffectDefinition left,
            CreatureEffectDefinition right)
        {
            if (ReferenceEquals(left, right))
                return true;

            if (left == null || right == null)
                return false;

            return left.Id == right.Id;
        }

        /// <summary>
        /// A null effect hashes to 0; otherwise the Id's hash is used, matching how
        /// HaveEqualAppliedEffects compares.
        /// </summary>
        private static int ResolveAppliedEffectHashCode(CreatureEffectDefinition effect) =>
            effect?.Id.GetHashCode() ?? 0;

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

        private static bool IsPositiveFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value) && value > 0.0f;

        private static bool IsNonNegativeFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0.0f;
    }
}
