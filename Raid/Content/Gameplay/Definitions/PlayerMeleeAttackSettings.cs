/*
 * Holds the serialized numbers of one melee attack, grouped into damage, timing, hitbox geometry,
 * impact, usage and movement, and exposes them through read-only properties. A new instance starts
 * from the Default constants, while the two factory methods fill every field with a ready
 * horizontal or ground-blades profile through object initializers on the private fields. Normalize
 * repairs the fields in place. Non-finite values fall back to defaults and finite ones are clamped
 * into their ranges, so after it runs every non-boolean property holds a finite value within its
 * bounds.
 */
using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    /// <summary>
    /// Расчетные геометрия, тайминг и данные удара конкретной атаки ближнего боя.
    /// </summary>
    [Serializable]
    public sealed class PlayerMeleeAttackSettings
    {
        /// <summary>
        /// Lower bound for the hitbox sizes and the active duration. Normalize raises zero or
        /// negative finite values to it, so a width of -2 becomes 0.01.
        /// </summary>
        private const float MinimumPositiveSize = 0.01f;
        private const float DefaultActiveMovementMultiplier = 0.90f;

        /// <summary>
        /// These Default constants serve both as field initializers for a new instance and as the
        /// fallbacks Normalize uses when a stored value is NaN or infinite.
        /// </summary>
        private const float DefaultBaseDamage = 10.0f;
        private const float DefaultMaximumHealthDamageMultiplier = 1.00f;

        private const float DefaultPreparationDuration = 0.05f;
        private const float DefaultActiveDuration = 0.20f;
        private const float DefaultRecoveryDuration = 0.30f;
        private const float DefaultFollowUpWindowDuration = 0.35f;

        private const float DefaultWidth = 1.0f;
        private const float DefaultHeight = 1.0f;

        private const float DefaultBaseKnockbackVelocity = 3.0f;
        private const float DefaultKnockbackAngleDegrees = 45.0f;
        private const float DefaultHitReactionDuration = 0.20f;
        /// <summary>
        /// These bounds are shared by the inspector Range slider and NormalizeAngle, so both limit
        /// the knockback angle to 0 through 90 degrees.
        /// </summary>
        private const float MinimumKnockbackAngleDegrees = 0.0f;
        private const float MaximumKnockbackAngleDegrees = 90.0f;

        [Header("Damage")]
        [SerializeField]
        [Min(0.0f)]
        private float _baseDamage = DefaultBaseDamage;

        [SerializeField]
        [Min(0.0f)]
        private float _healthCost;

        /// <summary>
        /// Min(1) only restrains editing in the inspector. In code, NormalizeDamageMultiplier
        /// replaces anything below 1 or non-finite with the default of 1 instead of clamping it.
        /// </summary>
        [SerializeField]
        [Min(1.0f)]
        private float _maximumHealthDamageMultiplier = DefaultMaximumHealthDamageMultiplier;

        [Header("Timing")]
        [SerializeField]
        [Min(0.0f)]
        private float _preparationDuration = DefaultPreparationDuration;

        [SerializeField]
        [Min(MinimumPositiveSize)]
        private float _activeDuration = DefaultActiveDuration;

        [SerializeField]
        [Min(0.0f)]
        private float _recoveryDuration = DefaultRecoveryDuration;

        [SerializeField]
        [Min(0.0f)]
        private float _followUpWindowDuration = DefaultFollowUpWindowDuration;

        [Header("Geometry")]
        [SerializeField]
        private PlayerMeleeAttackGeometryType _geometryType = PlayerMeleeAttackGeometryType.HorizontalFromWeaponMount;

        [SerializeField]
        [Min(0.0f)]
        private float _forwardOffset;

        /// <summary>
        /// Unlike the forward offset, this has no lower bound and may be negative, as the
        /// ground-blades profile's -0.75 shows. Normalize only rejects NaN and infinity here.
        /// </summary>
        [SerializeField]
        private float _verticalOffset;

        [SerializeField]
        [Min(MinimumPositiveSize)]
        private float _width = DefaultWidth;

        [SerializeField]
        [Min(MinimumPositiveSize)]
        private float _height = DefaultHeight;

        [Header("Impact")]
        [SerializeField]
        [Min(0.0f)]
        private float _baseKnockbackVelocity = DefaultBaseKnockbackVelocity;

        [SerializeField]
        [Range(MinimumKnockbackAngleDegrees, MaximumKnockbackAngleDegrees)]
        private float _knockbackAngleDegrees = DefaultKnockbackAngleDegrees;

        [SerializeField]
        [Min(0.0f)]
        private float _hitReactionDuration = DefaultHitReactionDuration;

        [Header("Usage")]
        [SerializeField]
        private bool _followWeaponMount;

        [SerializeField]
        private bool _canAttackInAir;

        [Header("Movement")]
        [SerializeField]
        [Range(0.0f, 1.0f)]
        private float _activeMovementMultiplier = DefaultActiveMovementMultiplier;

        public float BaseDamage => _baseDamage;
        public float HealthCost => _healthCost;
        public float MaximumHealthDamageMultiplier => _maximumHealthDamageMultiplier;
        public float PreparationDuration => _preparationDuration;
        public float ActiveMovementMultiplier => _activeMovementMultiplier;
        public float ActiveDuration => _activeDuration;
        public float RecoveryDuration => _recoveryDuration;
        public float FollowUpWindowDuration => _followUpWindowDuration;

        public PlayerMeleeAttackGeometryType GeometryType => _geometryType;
        public float ForwardOffset => _forwardOffset;
        public float VerticalOffset => _verticalOffset;
        public float Width => _width;
        public float Height => _height;

        public float BaseKnockbackVelocity => _baseKnockbackVelocity;
        public float KnockbackAngleDegrees => _knockbackAngleDegrees;
        public float HitReactionDuration => _hitReactionDuration;

        public bool FollowWeaponMount => _followWeaponMount;
        public bool CanAttackInAir => _canAttackInAir;

        public static PlayerMeleeAttackSettings CreateHorizontalDefault()
        {
            // The object initializer can set private fields because the factory is a member of
            // this class. Each call returns a new instance, so callers never share one profile
            // object.
            return new PlayerMeleeAttackSettings
            {
                _geometryType = PlayerMeleeAttackGeometryType.HorizontalFromWeaponMount,
                _baseDamage = 35.0f,
                _healthCost = 15.0f,
                _maximumHealthDamageMultiplier = 2.0f,
                _preparationDuration = 0.05f,
                _activeDuration = 0.18f,
                _recoveryDuration = 0.25f,
                _followUpWindowDuration = 0.35f,
                _forwardOffset = 0.05f,
                _verticalOffset = 0.0f,
                _width = 1.35f,
                _height = 0.65f,
                _baseKnockbackVelocity = 2.0f,
                _knockbackAngleDegrees = 15.0f,
                _hitReactionDuration = 0.15f,
                _followWeaponMount = true,
                _canAttackInAir = false
            };
        }

        public static PlayerMeleeAttackSettings CreateGroundBladesDefault()
        {
            // Compared with the horizontal profile, this one has higher damage and health cost, a
            // longer recovery and a zero follow-up window. Its tall hitbox sits 1.25 forward and
            // 0.75 below, and the angle reuses the class default of 45 degrees.
            return new PlayerMeleeAttackSettings
            {
                _geometryType = PlayerMeleeAttackGeometryType.VerticalFromBottom,
                _baseDamage = 60.0f,
                _healthCost = 30.0f,
                _maximumHealthDamageMultiplier = 3.0f,
                _preparationDuration = 0.05f,
                _activeDuration = 0.25f,
                _recoveryDuration = 0.60f,
                _followUpWindowDuration = 0.0f,
                _forwardOffset = 1.25f,
                _verticalOffset = -0.75f,
                _width = 1.0f,
                _height = 1.6f,
                _baseKnockbackVelocity = 3.0f,
                _knockbackAngleDegrees = DefaultKnockbackAngleDegrees,
                _hitReactionDuration = 0.25f,
                _followWeaponMount = false,
                _canAttackInAir = false
            };
        }

        /// <summary>
        /// Rewrites every non-boolean field in place. A normalized value already passes its own
        /// check, so calling this again changes nothing.
        /// </summary>
        internal void Normalize()
        {
            _baseDamage = NormalizeNonNegativeFinite(_baseDamage, DefaultBaseDamage);
            _healthCost = NormalizeNonNegativeFinite(_healthCost, 0.0f);
            _maximumHealthDamageMultiplier = NormalizeDamageMultiplier(_maximumHealthDamageMultiplier);

            _preparationDuration = NormalizeNonNegativeFinite(_preparationDuration, DefaultPreparationDuration);
            _activeDuration = NormalizePositiveFinite(_activeDuration, DefaultActiveDuration);
            _recoveryDuration = NormalizeNonNegativeFinite(_recoveryDuration, DefaultRecoveryDuration);
            _followUpWindowDuration = NormalizeNonNegativeFinite(_followUpWindowDuration, DefaultFollowUpWindowDuration);

            // After deserialization an enum field can hold any integer, for example 5. Such a
            // value matches neither defined member and is reset to the horizontal geometry.
            if (_geometryType != PlayerMeleeAttackGeometryType.HorizontalFromWeaponMount
                && _geometryType != PlayerMeleeAttackGeometryType.VerticalFromBottom)
            {
                _geometryType = PlayerMeleeAttackGeometryType.HorizontalFromWeaponMount;
            }

            _forwardOffset = NormalizeNonNegativeFinite(_forwardOffset, 0.0f);
            _verticalOffset = NormalizeFinite(_verticalOffset, 0.0f);
            _width = NormalizePositiveFinite(_width, DefaultWidth);
            _height = NormalizePositiveFinite(_height, DefaultHeight);

            _baseKnockbackVelocity = NormalizeNonNegativeFinite(_baseKnockbackVelocity, DefaultBaseKnockbackVelocity);
            _knockbackAngleDegrees = NormalizeAngle(_knockbackAngleDegrees);
            _hitReactionDuration = NormalizeNonNegativeFinite(_hitReactionDuration, DefaultHitReactionDuration);

            _activeMovementMultiplier = NormalizeUnitInterval(
                _activeMovementMultiplier,
                DefaultActiveMovementMultiplier);
        }

        /// <summary>
        /// This method falls back instead of clamping. Both 0.5 and NaN yield 1.0, while 2.5 passes
        /// through unchanged.
        /// </summary>
        private static float NormalizeDamageMultiplier(float value)
        {
            return IsFinite(value) && value >= 1.0f
                ? value
                : DefaultMaximumHealthDamageMultiplier;
        }

        /// <summary>
        /// Finite values are raised to at least 0.01, so 0 becomes 0.01 and 1.35 stays as it is.
        /// NaN or infinity returns the caller's fallback, which is not checked itself.
        /// </summary>
        private static float NormalizePositiveFinite(float value, float fallback)
        {
            return IsFinite(value)
                ? Mathf.Max(MinimumPositiveSize, value)
                : fallback;
        }

        /// <summary>
        /// A negative finite value becomes 0, so -3 gives 0. A non-finite value gives the fallback.
        /// </summary>
        private static float NormalizeNonNegativeFinite(float value, float fallback)
        {
            return IsFinite(value)
                ? Mathf.Max(0.0f, value)
                : fallback;
        }

        /// <summary>
        /// Clamp01 maps 1.5 to 1 and -0.2 to 0, which keeps the active movement multiplier a
        /// fraction between 0 and 1.
        /// </summary>
        private static float NormalizeUnitInterval(float value, float fallback)
        {
            return IsFinite(value)
                ? Mathf.Clamp01(value)
                : fallback;
        }

        /// <summary>
        /// Keeps any finite value, including negatives, and replaces only NaN or infinity.
        /// </summary>
        private static float NormalizeFinite(float value, float fallback)
        {
            return IsFinite(value)
                ? value
                : fallback;
        }

        /// <summary>
        /// For example, 120 becomes 90, -10 becomes 0, and NaN becomes the default of 45.
        /// </summary>
        private static float NormalizeAngle(float value)
        {
            return IsFinite(value)
                ? Mathf.Clamp(value, MinimumKnockbackAngleDegrees, MaximumKnockbackAngleDegrees)
                : DefaultKnockbackAngleDegrees;
        }

        /// <summary>
        /// Positive and negative infinity both count as non-finite, along with NaN.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
