/*
 * Holds the validated settings for one melee attack: damage and health cost, the durations of its
 * phases, the placement and size of its hit box, knockback and the movement multiplier while
 * active. The constructor checks each argument before any property is assigned, so a bad value
 * throws ArgumentOutOfRangeException and no instance is produced. A constructed instance reports
 * IsInitialized true, while default(PlayerMeleeAttackDefinition) holds zeros and reports false,
 * which PlayerMeleeWeaponDefinition and PlayerMeleeAttackEffectiveStats use to reject it. Equals
 * and GetHashCode cover all eighteen properties plus the initialized flag, so two definitions
 * built from the same arguments compare equal and hash alike.
 */
using System;

namespace Raid.Gameplay.Weapons.PlayerMelee
{
    /// <summary>
    /// Immutable configuration of one melee attack.
    /// </summary>
    public readonly struct PlayerMeleeAttackDefinition : IEquatable<PlayerMeleeAttackDefinition>
    {
        /// <summary>
        /// activeMovementMultiplier is the only optional parameter, so callers that leave it out
        /// get 1, which EnsureUnitInterval accepts as its upper bound.
        /// </summary>
        public PlayerMeleeAttackDefinition(
            float baseDamage,
            float healthCost,
            float maximumHealthDamageMultiplier,
            float preparationDuration,
            float activeDuration,
            float recoveryDuration,
            float followUpWindowDuration,
            PlayerMeleeAttackGeometryMode geometryMode,
            float forwardOffset,
            float verticalOffset,
            float width,
            float height,
            float baseKnockbackVelocity,
            float knockbackAngleDegrees,
            float hitReactionDuration,
            bool followWeaponMount,
            bool canAttackInAir,
            float activeMovementMultiplier = 1f)
        {
            // Each check rejects NaN and both infinities through IsFinite before it compares the
            // range, so a NaN argument throws even though every comparison with NaN is false.
            EnsureNonNegativeFinite(baseDamage, "baseDamage");
            EnsureNonNegativeFinite(healthCost, "healthCost");

            // The multiplier has a lower bound of 1 and no upper bound: 1 and 5 are accepted, 0.99
            // throws.
            if (!IsFinite(maximumHealthDamageMultiplier) || maximumHealthDamageMultiplier < 1f)
            {
                throw new ArgumentOutOfRangeException("maximumHealthDamageMultiplier");
            }

            EnsureNonNegativeFinite(preparationDuration, "preparationDuration");
            // Only the active phase must be strictly longer than zero; preparation, recovery and
            // the follow-up window may be exactly 0.
            EnsurePositiveFinite(activeDuration, "activeDuration");
            EnsureNonNegativeFinite(recoveryDuration, "recoveryDuration");
            EnsureNonNegativeFinite(followUpWindowDuration, "followUpWindowDuration");
            // Any integer can be cast to the enum type, so the value is checked against the two
            // named members.
            EnsureGeometryMode(geometryMode);

            // The forward offset cannot be negative, while the vertical offset may take any finite
            // sign, so the box can sit below the origin but not behind it.
            EnsureNonNegativeFinite(forwardOffset, "forwardOffset");
            EnsureFinite(verticalOffset, "verticalOffset");
            EnsurePositiveFinite(width, "width");
            EnsurePositiveFinite(height, "height");

            EnsureNonNegativeFinite(baseKnockbackVelocity, "baseKnockbackVelocity");

            // The angle range is inclusive at both ends: 0 and 90 are accepted, -1 and 90.5 throw.
            if (!IsFinite(knockbackAngleDegrees) ||
                knockbackAngleDegrees < MinimumKnockbackAngleDegrees ||
                knockbackAngleDegrees > MaximumKnockbackAngleDegrees)
            {
                throw new ArgumentOutOfRangeException("knockbackAngleDegrees");
            }

            EnsureNonNegativeFinite(hitReactionDuration, "hitReactionDuration");
            // Both bounds are inclusive, so 0 and 1 pass and 1.01 throws with its own message.
            EnsureUnitInterval(activeMovementMultiplier, "activeMovementMultiplier");

            BaseDamage = baseDamage;
            HealthCost = healthCost;
            MaximumHealthDamageMultiplier = maximumHealthDamageMultiplier;
            PreparationDuration = preparationDuration;
            ActiveDuration = activeDuration;
            RecoveryDuration = recoveryDuration;
            FollowUpWindowDuration = followUpWindowDuration;
            GeometryMode = geometryMode;
            ForwardOffset = forwardOffset;
            VerticalOffset = verticalOffset;
            Width = width;
            Height = height;
            BaseKnockbackVelocity = baseKnockbackVelocity;
            KnockbackAngleDegrees = knockbackAngleDegrees;
            HitReactionDuration = hitReactionDuration;
            ActiveMovementMultiplier = activeMovementMultiplier;
            FollowWeaponMount = followWeaponMount;
            CanAttackInAir = canAttackInAir;
            // The flag is set only after every check has passed, so it can be true only on an
            // instance whose values all passed validation.
            _isInitialized = true;
        }

        public float BaseDamage { get; }

        public float HealthCost { get; }

        public float MaximumHealthDamageMultiplier { get; }

        public float ActiveMovementMultiplier { get; }

        public float PreparationDuration { get; }

        public float ActiveDuration { get; }

        public float RecoveryDuration { get; }

        public float FollowUpWindowDuration { get; }

        public PlayerMeleeAttackGeometryMode GeometryMode { get; }

        public float ForwardOffset { get; }

        public float VerticalOffset { get; }

        public float Width { get; }

        public float Height { get; }

        public float BaseKnockbackVelocity { get; }

        public float KnockbackAngleDegrees { get; }

        public float HitReactionDuration { get; }

        public bool FollowWeaponMount { get; }

        public bool CanAttackInAir { get; }

        /// <summary>
        /// Distinguishes a built definition from default(PlayerMeleeAttackDefinition), whose fields
        /// are all zero and would otherwise read as a valid attack.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        private const float MinimumKnockbackAngleDegrees = 0f;

        private const float MaximumKnockbackAngleDegrees = 90f;

        private readonly bool _isInitialized;

        /// <summary>
        /// float.Equals compares by value; every float here is finite because the constructor
        /// validated it, and a default instance differs from any built one through _isInitialized.
        /// </summary>
        public bool Equals(PlayerMeleeAttackDefinition other)
        {
            return BaseDamage.Equals(other.BaseDamage)
                && HealthCost.Equals(other.HealthCost)
                && MaximumHealthDamageMultiplier.Equals(other.MaximumHealthDamageMultiplier)
                && PreparationDuration.Equals(other.PreparationDuration)
                && ActiveDuration.Equals(other.ActiveDuration)
                && RecoveryDuration.Equals(other.RecoveryDuration)
                && FollowUpWindowDuration.Equals(other.FollowUpWindowDuration)
                && GeometryMode == other.GeometryMode
                && ForwardOffset.Equals(other.ForwardOffset)
                && VerticalOffset.Equals(other.VerticalOffset)
                && Width.Equals(other.Width)
                && Height.Equals(other.Height)
                && BaseKnockbackVelocity.Equals(other.BaseKnockbackVelocity)
                && KnockbackAngleDegrees.Equals(other.KnockbackAngleDegrees)
                && HitReactionDuration.Equals(other.HitReactionDuration)
                && FollowWeaponMount == other.FollowWeaponMount
                && CanAttackInAir == other.CanAttackInAir
                && ActiveMovementMultiplier.Equals(other.ActiveMovementMultiplier)
                && _isInitialized == other._isInitialized;
        }

        public override bool Equals(object obj)
        {
            return obj is PlayerMeleeAttackDefinition other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Each step multiplies the running hash by 397 and then XORs in the next field,
            // because * binds tighter than ^; unchecked lets the multiplication wrap around
            // instead of throwing on overflow.
            int hash = BaseDamage.GetHashCode();
            hash = unchecked(hash * 397 ^ HealthCost.GetHashCode());
            hash = unchecked(hash * 397 ^ MaximumHealthDamageMultiplier.GetHashCode());
            hash = unchecked(hash * 397 ^ PreparationDuration.GetHashCode());
            hash = unchecked(hash * 397 ^ ActiveDuration.GetHashCode());
            hash = unchecked(hash * 397 ^ RecoveryDuration.GetHashCode());
            hash = unchecked(hash * 397 ^ FollowUpWindowDuration.GetHashCode());
            // The enum's integer value is mixed in directly in place of a GetHashCode call.
            hash = unchecked(hash * 397 ^ (int)GeometryMode);
            hash = unchecked(hash * 397 ^ ForwardOffset.GetHashCode());
            hash = unchecked(hash * 397 ^ VerticalOffset.GetHashCode());
            hash = unchecked(hash * 397 ^ Width.GetHashCode());
            hash = unchecked(hash * 397 ^ Height.GetHashCode());
            hash = unchecked(hash * 397 ^ BaseKnockbackVelocity.GetHashCode());
            hash = unchecked(hash * 397 ^ KnockbackAngleDegrees.GetHashCode());
            hash = unchecked(hash * 397 ^ HitReactionDuration.GetHashCode());
            hash = unchecked(hash * 397 ^ FollowWeaponMount.GetHashCode());
            hash = unchecked(hash * 397 ^ CanAttackInAir.GetHashCode());
            hash = unchecked(hash * 397 ^ ActiveMovementMultiplier.GetHashCode());
            hash = unchecked(hash * 397 ^ _isInitialized.GetHashCode());
            return hash;
        }

        /// <summary>
        /// Accepts exactly the two named members; the exception names the parameter value instead
        /// of the constructor argument.
        /// </summary>
        private static void EnsureGeometryMode(PlayerMeleeAttackGeometryMode value)
        {
            if (value != PlayerMeleeAttackGeometryMode.HorizontalFromWeaponMount &&
                value != PlayerMeleeAttackGeometryMode.VerticalFromBottom)
            {
                throw new ArgumentOutOfRangeException("value");
            }
        }

        /// <summary>
        /// Used where zero is meaningless, such as the active duration and the box size; zero
        /// throws.
        /// </summary>
        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value <= 0f)
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }

        /// <summary>
        /// Zero passes and any negative value throws.
        /// </summary>
        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value < 0f)
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }

        /// <summary>
        /// Unlike the other checks, this one passes a message along with the parameter name.
        /// </summary>
        private static void EnsureUnitInterval(float value, string parameterName)
        {
            if (!IsFinite(value) || value < 0f || value > 1f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Множитель движения должен быть в диапазоне от 0 до 1.");
            }
        }

        /// <summary>
        /// Used for the vertical offset, where any finite value, including a negative one, is
        /// allowed.
        /// </summary>
        private static void EnsureFinite(float value, string parameterName)
        {
            if (!IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }

        /// <summary>
        /// Rejects NaN, positive infinity and negative infinity.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
