/*
 * Holds seven validated creature stat values and compares them by value. The six-argument
 * constructor forwards to the seven-argument one with hitReactionResistance 0. The seven-argument
 * constructor checks each value in order and throws ArgumentOutOfRangeException on the first one
 * out of range. PlayerDefault and EnemyDefault build preset instances through that same
 * constructor. CreatureEffectiveStats constructs one of these to validate its own first seven
 * values, so changing a range here also changes what that struct accepts.
 */
namespace Raid.Gameplay.Stats
{
    public readonly struct CreatureStatsDefinition : System.IEquatable<CreatureStatsDefinition>
    {
        public CreatureStatsDefinition(
            float maxHealth,
            float generalDamageMultiplier,
            float meleeDamageMultiplier,
            float rangedDamageMultiplier,
            float invulnerabilityDuration,
            float knockbackResistance)
            : this(
                maxHealth,
                generalDamageMultiplier,
                meleeDamageMultiplier,
                rangedDamageMultiplier,
                invulnerabilityDuration,
                knockbackResistance,
                0f)
        {
        }

        /// <summary>
        /// Checks run in parameter order and stop at the first failure, so with maxHealth 0 and
        /// knockbackResistance 2 the exception names maxHealth. Only maxHealth must be strictly
        /// positive; 0 is accepted for every other value.
        /// </summary>
        public CreatureStatsDefinition(
            float maxHealth,
            float generalDamageMultiplier,
            float meleeDamageMultiplier,
            float rangedDamageMultiplier,
            float invulnerabilityDuration,
            float knockbackResistance,
            float hitReactionResistance)
        {
            EnsurePositiveFinite(maxHealth, nameof(maxHealth));
            EnsureNonNegativeFinite(
                generalDamageMultiplier,
                nameof(generalDamageMultiplier));
            EnsureNonNegativeFinite(
                meleeDamageMultiplier,
                nameof(meleeDamageMultiplier));
            EnsureNonNegativeFinite(
                rangedDamageMultiplier,
                nameof(rangedDamageMultiplier));
            EnsureNonNegativeFinite(
                invulnerabilityDuration,
                nameof(invulnerabilityDuration));
            EnsureUnitInterval(
                knockbackResistance,
                nameof(knockbackResistance));
            EnsureUnitInterval(
                hitReactionResistance,
                nameof(hitReactionResistance));

            MaxHealth = maxHealth;
            GeneralDamageMultiplier = generalDamageMultiplier;
            MeleeDamageMultiplier = meleeDamageMultiplier;
            RangedDamageMultiplier = rangedDamageMultiplier;
            InvulnerabilityDuration = invulnerabilityDuration;
            KnockbackResistance = knockbackResistance;
            HitReactionResistance = hitReactionResistance;
        }

        /// <summary>
        /// Builds a new instance, and reruns the constructor checks, on every read. The values are
        /// 100 health, all three damage multipliers at 1, invulnerability 0.25, knockback
        /// resistance 0.5 and hit reaction resistance 0.
        /// </summary>
        public static CreatureStatsDefinition PlayerDefault
        {
            get
            {
                return new CreatureStatsDefinition(
                    100f,
                    1f,
                    1f,
                    1f,
                    0.25f,
                    0.5f,
                    0f);
            }
        }

        /// <summary>
        /// Identical to PlayerDefault except that knockback resistance is 0 instead of 0.5. Two
        /// reads return instances that compare equal.
        /// </summary>
        public static CreatureStatsDefinition EnemyDefault
        {
            get
            {
                return new CreatureStatsDefinition(
                    100f,
                    1f,
                    1f,
                    1f,
                    0.25f,
                    0f,
                    0f);
            }
        }

        public float MaxHealth { get; }

        public float GeneralDamageMultiplier { get; }

        public float MeleeDamageMultiplier { get; }

        public float RangedDamageMultiplier { get; }

        public float InvulnerabilityDuration { get; }

        public float KnockbackResistance { get; }

        public float HitReactionResistance { get; }

        /// <summary>
        /// True for any constructed instance, because the constructor enforces these same tests.
        /// default(CreatureStatsDefinition) has MaxHealth 0 and reports false, so the check tells
        /// an unset value from a real one.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return IsPositiveFinite(MaxHealth) &&
                    IsNonNegativeFinite(GeneralDamageMultiplier) &&
                    IsNonNegativeFinite(MeleeDamageMultiplier) &&
                    IsNonNegativeFinite(RangedDamageMultiplier) &&
                    IsNonNegativeFinite(InvulnerabilityDuration) &&
                    IsUnitInterval(KnockbackResistance) &&
                    IsUnitInterval(HitReactionResistance);
            }
        }

        /// <summary>
        /// Compares each field with float.Equals, so NaN would equal NaN and 0 equals -0. The
        /// constructor already rules out NaN but lets -0 through the non-negative checks.
        /// </summary>
        public bool Equals(CreatureStatsDefinition other)
        {
            return MaxHealth.Equals(other.MaxHealth) &&
                GeneralDamageMultiplier.Equals(other.GeneralDamageMultiplier) &&
                MeleeDamageMultiplier.Equals(other.MeleeDamageMultiplier) &&
                RangedDamageMultiplier.Equals(other.RangedDamageMultiplier) &&
                InvulnerabilityDuration.Equals(other.InvulnerabilityDuration) &&
                KnockbackResistance.Equals(other.KnockbackResistance) &&
                HitReactionResistance.Equals(other.HitReactionResistance);
        }

        public override bool Equals(object obj)
        {
            return obj is CreatureStatsDefinition definition && Equals(definition);
        }

        /// <summary>
        /// Uses the same multiply-by-397 and XOR fold as the other stats structs, over the seven
        /// fields in declaration order. Unchecked makes overflow wrap instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = MaxHealth.GetHashCode();

                hashCode = (hashCode * 397) ^ GeneralDamageMultiplier.GetHashCode();
                hashCode = (hashCode * 397) ^ MeleeDamageMultiplier.GetHashCode();
                hashCode = (hashCode * 397) ^ RangedDamageMultiplier.GetHashCode();
                hashCode = (hashCode * 397) ^ InvulnerabilityDuration.GetHashCode();
                hashCode = (hashCode * 397) ^ KnockbackResistance.GetHashCode();
                hashCode = (hashCode * 397) ^ HitReactionResistance.GetHashCode();

                return hashCode;
            }
        }

        /// <summary>
        /// Both operators go through Equals(CreatureStatsDefinition), so they follow its float
        /// rules rather than those of the float == operator.
        /// </summary>
        public static bool operator ==(
            CreatureStatsDefinition left,
            CreatureStatsDefinition right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            CreatureStatsDefinition left,
            CreatureStatsDefinition right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// The throws in this struct pass the parameter name and a message but not the rejected
        /// value, so the exception's ActualValue is null, unlike in CreatureEffectiveStats.
        /// </summary>
        private static void EnsurePositiveFinite(
            float value,
            string parameterName)
        {
            if (!IsPositiveFinite(value))
            {
                throw new System.ArgumentOutOfRangeException(
                    parameterName,
                    "Значение должно быть конечным и положительным.");
            }
        }

        private static void EnsureNonNegativeFinite(
            float value,
            string parameterName)
        {
            if (!IsNonNegativeFinite(value))
            {
                throw new System.ArgumentOutOfRangeException(
                    parameterName,
                    "Значение должно быть конечным и неотрицательным.");
            }
        }

        /// <summary>
        /// Bounds are inclusive, so 0 and 1 both pass, while 1.01 and any NaN or infinity fail.
        /// </summary>
        private static void EnsureUnitInterval(
            float value,
            string parameterName)
        {
            if (!IsUnitInterval(value))
            {
                throw new System.ArgumentOutOfRangeException(
                    parameterName,
                    "Значение должно быть конечным и находиться в диапазоне от 0 до 1.");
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

        private static bool IsUnitInterval(float value)
        {
            return IsFinite(value) &&
                value >= 0f &&
                value <= 1f;
        }

        /// <summary>
        /// Rejects NaN and both infinities. All three range predicates rely on this before they
        /// compare bounds.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
