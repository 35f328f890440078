/*
 * Holds an immutable, validated set of fourteen creature stat values and compares such sets by
 * value. Each shorter constructor forwards to the next longer one and fills its missing trailing
 * values with defaults. The fourteen-argument constructor is the only one that validates and
 * assigns. It hands the first seven values to CreatureStatsDefinition for their range checks and
 * copies them back, then checks the other seven itself, so both structs apply the same ranges to
 * the shared fields. IsInitialized re-applies those ranges, and equality, hashing and both
 * operators compare all fourteen fields.
 */
namespace Raid.Gameplay.Stats
{
    /// <summary>
    /// As a readonly struct with get-only properties, a value can't change after construction; a
    /// different stat means building a new instance through one of the constructors.
    /// </summary>
    public readonly struct CreatureEffectiveStats : System.IEquatable<CreatureEffectiveStats>
    {
        /// <summary>
        /// Forwards with hitReactionResistance 0, and the chain adds the rest. For example, new
        /// CreatureEffectiveStats(100, 1, 1, 1, 0.25f, 0.5f) ends with movement, dash, damage-taken
        /// and ranged-damage-taken at 1, and dodge, crystal drops and kill shield at 0.
        /// </summary>
        public CreatureEffectiveStats(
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
        /// Supplies 1 for both movementSpeedMultiplier and dashDistanceMultiplier; callers that
        /// need other values must use a longer overload.
        /// </summary>
        public CreatureEffectiveStats(
            float maxHealth,
            float generalDamageMultiplier,
            float meleeDamageMultiplier,
            float rangedDamageMultiplier,
            float invulnerabilityDuration,
            float knockbackResistance,
            float hitReactionResistance)
            : this(
                maxHealth,
                generalDamageMultiplier,
                meleeDamageMultiplier,
                rangedDamageMultiplier,
                invulnerabilityDuration,
                knockbackResistance,
                hitReactionResistance,
                1f,
                1f)
        {
        }

        /// <summary>
        /// Supplies damageTakenMultiplier 1 and otherwise passes every argument through unchanged.
        /// </summary>
        public CreatureEffectiveStats(
            float maxHealth,
            float generalDamageMultiplier,
            float meleeDamageMultiplier,
            float rangedDamageMultiplier,
            float invulnerabilityDuration,
            float knockbackResistance,
            float hitReactionResistance,
            float movementSpeedMultiplier,
            float dashDistanceMultiplier)
            : this(
                maxHealth,
                generalDamageMultiplier,
                meleeDamageMultiplier,
                rangedDamageMultiplier,
                invulnerabilityDuration,
                knockbackResistance,
                hitReactionResistance,
                movementSpeedMultiplier,
                dashDistanceMultiplier,
                1f)
        {
        }

        /// <summary>
        /// Supplies rangedDamageTakenMultiplier 1, so ranged damage taken is not set apart from
        /// general damage taken unless a longer overload is used.
        /// </summary>
        public CreatureEffectiveStats(
            float maxHealth,
            float generalDamageMultiplier,
            float meleeDamageMultiplier,
            float rangedDamageMultiplier,
            float invulnerabilityDuration,
            float knockbackResistance,
            float hitReactionResistance,
            float movementSpeedMultiplier,
            float dashDistanceMultiplier,
            float damageTakenMultiplier)
            : this(
                maxHealth,
                generalDamageMultiplier,
                meleeDamageMultiplier,
                rangedDamageMultiplier,
                invulnerabilityDuration,
                knockbackResistance,
                hitReactionResistance,
                movementSpeedMultiplier,
                dashDistanceMultiplier,
                damageTakenMultiplier,
                1f)
        {
        }

        /// <summary>
        /// The last three values default to 0, which passes both the unit-interval check on
        /// dodgeChance and the non-negative checks on the other two.
        /// </summary>
        public CreatureEffectiveStats(
            float maxHealth,
            float generalDamageMultiplier,
            float meleeDamageMultiplier,
            float rangedDamageMultiplier,
            float invulnerabilityDuration,
            float knockbackResistance,
            float hitReactionResistance,
            float movementSpeedMultiplier,
            float dashDistanceMultiplier,
            float damageTakenMultiplier,
            float rangedDamageTakenMultiplier)
            : this(
                maxHealth,
                generalDamageMultiplier,
                meleeDamageMultiplier,
                rangedDamageMultiplier,
                invulnerabilityDuration,
                knockbackResistance,
                hitReactionResistance,
                movementSpeedMultiplier,
                dashDistanceMultiplier,
                damageTakenMultiplier,
                rangedDamageTakenMultiplier,
                0f,
                0f,
                0f)
        {
        }

        /// <summary>
        /// Every other constructor ends here. Any out-of-range value throws
        /// ArgumentOutOfRangeException before any property is assigned, so no partly filled
        /// instance escapes.
        /// </summary>
        public CreatureEffectiveStats(
            float maxHealth,
            float generalDamageMultiplier,
            float meleeDamageMultiplier,
            float rangedDamageMultiplier,
            float invulnerabilityDuration,
            float knockbackResistance,
            float hitReactionResistance,
            float movementSpeedMultiplier,
            float dashDistanceMultiplier,
            float damageTakenMultiplier,
            float rangedDamageTakenMultiplier,
            float dodgeChance,
            float extraBloodCrystalDropsOnKill,
            float killShieldDuration)
        {
            // Building the definition runs its checks before any of this struct's own checks:
            // maxHealth above 0, the three damage multipliers and invulnerability non-negative,
            // and both resistances within [0, 1]. With two bad inputs, such as maxHealth 0 and
            // dodgeChance 2, the exception therefore names maxHealth. Those exceptions come from
            // CreatureStatsDefinition and, unlike the ones thrown below, don't carry the rejected
            // value.
            CreatureStatsDefinition definition = new CreatureStatsDefinition(
                maxHealth,
                generalDamageMultiplier,
                meleeDamageMultiplier,
                rangedDamageMultiplier,
                invulnerabilityDuration,
                knockbackResistance,
                hitReactionResistance);

            EnsureNonNegativeFinite(movementSpeedMultiplier, nameof(movementSpeedMultiplier));
            EnsureNonNegativeFinite(dashDistanceMultiplier, nameof(dashDistanceMultiplier));
            EnsureNonNegativeFinite(damageTakenMultiplier, nameof(damageTakenMultiplier));
            EnsureNonNegativeFinite(rangedDamageTakenMultiplier, nameof(rangedDamageTakenMultiplier));
            // Dodge chance is the only one of the seven extra values with an upper bound: 1 passes
            // and 1.01 throws.
            EnsureUnitInterval(dodgeChance, nameof(dodgeChance));
            EnsureNonNegativeFinite(extraBloodCrystalDropsOnKill, nameof(extraBloodCrystalDropsOnKill));
            EnsureNonNegativeFinite(killShieldDuration, nameof(killShieldDuration));

            // The first seven values are read back from the validated definition, which stores its
            // arguments unchanged, so they equal the incoming parameters.
            MaxHealth = definition.MaxHealth;
            GeneralDamageMultiplier = definition.GeneralDamageMultiplier;
            MeleeDamageMultiplier = definition.MeleeDamageMultiplier;
            RangedDamageMultiplier = definition.RangedDamageMultiplier;
            InvulnerabilityDuration = definition.InvulnerabilityDuration;
            KnockbackResistance = definition.KnockbackResistance;
            HitReactionResistance = definition.HitReactionResistance;
            MovementSpeedMultiplier = movementSpeedMultiplier;
            DashDistanceMultiplier = dashDistanceMultiplier;
            DamageTakenMultiplier = damageTakenMultiplier;
            RangedDamageTakenMultiplier = rangedDamageTakenMultiplier;
            DodgeChance = dodgeChance;
            ExtraBloodCrystalDropsOnKill = extraBloodCrystalDropsOnKill;
            KillShieldDuration = killShieldDuration;
        }

        public float MaxHealth { get; }

        public float GeneralDamageMultiplier { get; }

        public float MeleeDamageMultiplier { get; }

        public float RangedDamageMultiplier { get; }

        public float InvulnerabilityDuration { get; }

        public float KnockbackResistance { get; }

        public float HitReactionResistance { get; }

        public float MovementSpeedMultiplier { get; }

        public float DashDistanceMultiplier { get; }

        public float DamageTakenMultiplier { get; }

        public float RangedDamageTakenMultiplier { get; }

        public float DodgeChance { get; }

        public float ExtraBloodCrystalDropsOnKill { get; }

        public float KillShieldDuration { get; }

        /// <summary>
        /// Applies the same range tests that the constructor enforces, so it is true for every
        /// constructed instance. default(CreatureEffectiveStats) skips the constructors and has
        /// MaxHealth 0, which fails the positive check, so it reports false.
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
                    IsUnitInterval(HitReactionResistance) &&
                    IsNonNegativeFinite(MovementSpeedMultiplier) &&
                    IsNonNegativeFinite(DashDistanceMultiplier) &&
                    IsNonNegativeFinite(DamageTakenMultiplier) &&
                    IsNonNegativeFinite(RangedDamageTakenMultiplier) &&
                    IsUnitInterval(DodgeChance) &&
                    IsNonNegativeFinite(ExtraBloodCrystalDropsOnKill) &&
                    IsNonNegativeFinite(KillShieldDuration);
            }
        }

        /// <summary>
        /// Compares each field with float.Equals, which treats NaN as equal to NaN and 0 as equal
        /// to -0. Constructed instances can't hold NaN, but -0 passes the non-negative checks.
        /// </summary>
        public bool Equals(CreatureEffectiveStats other)
        {
            return MaxHealth.Equals(other.MaxHealth) &&
                GeneralDamageMultiplier.Equals(other.GeneralDamageMultiplier) &&
                MeleeDamageMultiplier.Equals(other.MeleeDamageMultiplier) &&
                RangedDamageMultiplier.Equals(other.RangedDamageMultiplier) &&
                InvulnerabilityDuration.Equals(other.InvulnerabilityDuration) &&
                KnockbackResistance.Equals(other.KnockbackResistance) &&
                HitReactionResistance.Equals(other.HitReactionResistance) &&
                MovementSpeedMultiplier.Equals(other.MovementSpeedMultiplier) &&
                DashDistanceMultiplier.Equals(other.DashDistanceMultiplier) &&
                DamageTakenMultiplier.Equals(other.DamageTakenMultiplier) &&
                RangedDamageTakenMultiplier.Equals(other.RangedDamageTakenMultiplier) &&
                DodgeChance.Equals(other.DodgeChance) &&
                ExtraBloodCrystalDropsOnKill.Equals(other.ExtraBloodCrystalDropsOnKill) &&
                KillShieldDuration.Equals(other.KillShieldDuration);
        }

        public override bool Equals(object obj)
        {
            return obj is CreatureEffectiveStats stats && Equals(stats);
        }

        /// <summary>
        /// Folds the fields in declaration order: h = hash(MaxHealth), then h = h * 397 ^
        /// hash(GeneralDamageMultiplier), and so on through all fourteen. Reordering the lines
        /// changes every hash code.
        /// </summary>
        public override int GetHashCode()
        {
            // Without unchecked, the repeated multiplication by 397 would throw OverflowException
            // in a checked build instead of wrapping.
            unchecked
            {
                int hashCode = MaxHealth.GetHashCode();
                hashCode = (hashCode * 397) ^ GeneralDamageMultiplier.GetHashCode();
                hashCode = (hashCode * 397) ^ MeleeDamageMultiplier.GetHashCode();
                hashCode = (hashCode * 397) ^ RangedDamageMultiplier.GetHashCode();
                hashCode = (hashCode * 397) ^ InvulnerabilityDuration.GetHashCode();
                hashCode = (hashCode * 397) ^ KnockbackResistance.GetHashCode();
                hashCode = (hashCode * 397) ^ HitReactionResistance.GetHashCode();
                hashCode = (hashCode * 397) ^ MovementSpeedMultiplier.GetHashCode();
                hashCode = (hashCode * 397) ^ DashDistanceMultiplier.GetHashCode();
                hashCode = (hashCode * 397) ^ DamageTakenMultiplier.GetHashCode();
                hashCode = (hashCode * 397) ^ RangedDamageTakenMultiplier.GetHashCode();
                hashCode = (hashCode * 397) ^ DodgeChance.GetHashCode();
                hashCode = (hashCode * 397) ^ ExtraBloodCrystalDropsOnKill.GetHashCode();
                hashCode = (hashCode * 397) ^ KillShieldDuration.GetHashCode();

                return hashCode;
            }
        }

        /// <summary>
        /// Delegates to Equals(CreatureEffectiveStats), so == follows float.Equals rules, including
        /// NaN equal to NaN, which differs from the float == operator.
        /// </summary>
        public static bool operator ==(CreatureEffectiveStats left, CreatureEffectiveStats right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(CreatureEffectiveStats left, CreatureEffectiveStats right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Throws with the parameter name and the rejected value. It covers the extra values that
        /// CreatureStatsDefinition doesn't check.
        /// </summary>
        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsNonNegativeFinite(value))
            {
                throw new System.ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
            }
        }

        /// <summary>
        /// Bounds are inclusive, so both 0 and 1 pass. NaN and infinities fail through IsFinite.
        /// </summary>
        private static void EnsureUnitInterval(float value, string parameterName)
        {
            if (!IsUnitInterval(value))
            {
                throw new System.ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно находиться в диапазоне [0, 1].");
            }
        }

        /// <summary>
        /// IsInitialized is the only caller here. The constructor's positive check on MaxHealth
        /// runs inside CreatureStatsDefinition.
        /// </summary>
        private static bool IsPositiveFinite(float value)
        {
            return IsFinite(value) && value > 0f;
        }

        private static bool IsNonNegativeFinite(float value)
        {
            return IsFinite(value) && value >= 0f;
        }

        /// <summary>
        /// NaN would fail the comparisons anyway, but IsFinite rejects it first. Positive infinity
        /// is rejected by IsFinite before the upper bound is tested.
        /// </summary>
        private static bool IsUnitInterval(float value)
        {
            return IsFinite(value) && value >= 0f && value <= 1f;
        }

        /// <summary>
        /// Rejects NaN and both infinities. Every other float, including -0 and very small
        /// subnormal values, counts as finite.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
