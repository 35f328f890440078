using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    /// <summary>Immutable bounds for a melee role's fixed, inspector-serialized simulation schedule.</summary>
    [Serializable]
    public sealed class EnemyMeleeWeaponSettings
    {
        private const float MinimumPositiveSize = 0.01f;
        private const float DefaultActiveMovementMultiplier = 0.9f;
        private const float DefaultPreparationMovementMultiplier = 0.9f;
        private const float DefaultBaseDamage = 10f;
        private const float DefaultPreparationDuration = 0.2f;
        private const float DefaultActiveDuration = 0.15f;
        private const float DefaultRecoveryDuration = 0.35f;
        private const float DefaultAttackRadius = 1.25f;
        private const float DefaultCapsuleThickness = 0.45f;
        private const float DefaultSweepStartAngleDegrees = 70f;
        private const float DefaultSweepEndAngleDegrees = -35f;
        private const float MinimumSweepAngleDegrees = -90f;
        private const float MaximumSweepAngleDegrees = 90f;
        private const float DefaultBaseKnockbackVelocity = 8f;
        private const float DefaultKnockbackAngleDegrees = 45f;
        private const float DefaultHitReactionDuration = 0.25f;
        private const float MinimumKnockbackAngleDegrees = 0f;
        private const float MaximumKnockbackAngleDegrees = 90f;

        [Header("Damage")]
        [SerializeField, Min(0f)] private float _baseDamage = DefaultBaseDamage;

        [Header("Cycle")]
        [SerializeField, Min(0f)] private float _preparationDuration = DefaultPreparationDuration;
        [SerializeField, Min(MinimumPositiveSize)] private float _activeDuration = DefaultActiveDuration;
        [SerializeField, Min(0f)] private float _recoveryDuration = DefaultRecoveryDuration;

        [Header("Movement")]
        [SerializeField, Range(0f, 1f)] private float _preparationMovementMultiplier = DefaultPreparationMovementMultiplier;
        [SerializeField, Range(0f, 1f)] private float _activeMovementMultiplier = DefaultActiveMovementMultiplier;

        [Header("Geometry")]
        [SerializeField, Min(MinimumPositiveSize)] private float _attackRadius = DefaultAttackRadius;
        [SerializeField, Min(MinimumPositiveSize)] private float _capsuleThickness = DefaultCapsuleThickness;
        [SerializeField, Range(MinimumSweepAngleDegrees, MaximumSweepAngleDegrees)]
        private float _sweepStartAngleDegrees = DefaultSweepStartAngleDegrees;
        [SerializeField, Range(MinimumSweepAngleDegrees, MaximumSweepAngleDegrees)]
        private float _sweepEndAngleDegrees = DefaultSweepEndAngleDegrees;

        [Header("Impact")]
        [SerializeField, Min(0f)] private float _baseKnockbackVelocity = DefaultBaseKnockbackVelocity;
        [SerializeField, Range(MinimumKnockbackAngleDegrees, MaximumKnockbackAngleDegrees)]
        private float _knockbackAngleDegrees = DefaultKnockbackAngleDegrees;
        [SerializeField, Min(0f)] private float _hitReactionDuration = DefaultHitReactionDuration;

        /// <summary>Speed multiplier retained during the active swing window.</summary>
        public float ActiveMovementMultiplier => _activeMovementMultiplier;

        /// <summary>Translation-free damage payload copied into the attack aggregate.</summary>
        public float BaseDamage => _baseDamage;

        /// <summary>Seconds spent tracking and telegraphing before hit tests begin.</summary>
        public float PreparationDuration => _preparationDuration;

        /// <summary>Positive seconds during which the hit volume is eligible.</summary>
        public float ActiveDuration => _activeDuration;

        /// <summary>Speed multiplier retained during preparation and tracking.</summary>
        public float PreparationMovementMultiplier => _preparationMovementMultiplier;

        /// <summary>Seconds spent repositioning, facing, and turning after the active window.</summary>
        public float RecoveryDuration => _recoveryDuration;

        /// <summary>Capsule hemisphere radius in unscaled metres from the attacker center.</summary>
        public float AttackRadius => _attackRadius;

        /// <summary>Capsule half-length in unscaled metres containing attack and body segments.</summary>
        public float CapsuleThickness => _capsuleThickness;

        /// <summary>Yaw sweep origin on the mathematical counterclockwise-positive signed angle plane.</summary>
        public float SweepStartAngleDegrees => _sweepStartAngleDegrees;

        /// <summary>Yaw sweep terminus on the mathematical counterclockwise-positive signed angle plane.</summary>
        public float SweepEndAngleDegrees => _sweepEndAngleDegrees;

        /// <summary>Velocity magnitude requested by a connected attack.</summary>
        public float BaseKnockbackVelocity => _baseKnockbackVelocity;

        /// <summary>Unsigned outward elevation magnitude requested by a connected attack.</summary>
        public float KnockbackAngleDegrees => _knockbackAngleDegrees;

        /// <summary>Seconds of cancellable hit reaction requested by a connected attack.</summary>
        public float HitReactionDuration => _hitReactionDuration;

        /// <summary>Creates validated default melee weapon bounds.</summary>
        public static EnemyMeleeWeaponSettings CreateDefault() => new EnemyMeleeWeaponSettings();

        /// <summary>Repairs malformed authored values before the enclosing definition is used by a session.</summary>
        internal void Normalize()
        {
            // Negative damage becomes 0, and non-finite damage becomes 10.
            _baseDamage = NormalizeNonNegativeFinite(_baseDamage, DefaultBaseDamage);
            _preparationDuration = NormalizeNonNegativeFinite(_preparationDuration, DefaultPreparationDuration);
            _preparationMovementMultiplier = NormalizeUnitInterval(
                _preparationMovementMultiplier,
                DefaultPreparationMovementMultiplier);
            // The active window must be strictly positive. Zero or a negative value restores 0.15
            // rather than flooring to 0.01, so the hit volume is always eligible for some time.
            _activeDuration = NormalizePositiveFinite(_activeDuration, DefaultActiveDuration);
            _recoveryDuration = NormalizeNonNegativeFinite(_recoveryDuration, DefaultRecoveryDuration);
            _attackRadius = NormalizePositiveFinite(_attackRadius, DefaultAttackRadius);
            _capsuleThickness = NormalizePositiveFinite(_capsuleThickness, DefaultCapsuleThickness);
            // Thickness is kept at or below the attack radius. It is repaired only after both are
            // positive, so the comparison uses valid values. For example, radius 1.25 with
            // thickness 2 gives 0.45, and radius 0.3 with thickness 0.5 gives 0.3.
            if (_capsuleThickness > _attackRadius)
            {
                _capsuleThickness = Mathf.Min(DefaultCapsuleThickness, _attackRadius);
            }

            // Both sweep bounds are accepted or reset together, so a lone invalid bound never
            // pairs with a mismatched default.
            NormalizeSweepAngles();
            _baseKnockbackVelocity = NormalizeNonNegativeFinite(
                _baseKnockbackVelocity,
                DefaultBaseKnockbackVelocity);
            // Knockback elevation is clamped to 0–90 degrees. For example, 120 becomes 90, and NaN
            // becomes 45.
            _knockbackAngleDegrees = NormalizeAngle(_knockbackAngleDegrees, DefaultKnockbackAngleDegrees);
            _hitReactionDuration = NormalizeNonNegativeFinite(_hitReactionDuration, DefaultHitReactionDuration);
            // Multipliers are clamped to 0–1. For example, 1.5 becomes 1, and -0.2 becomes 0,
            // which stops movement entirely.
            _activeMovementMultiplier = NormalizeUnitInterval(
                _activeMovementMultiplier,
                DefaultActiveMovementMultiplier);
        }

        /// <summary>
        /// Keeps the signed sweep boundaries finite and within the same 180-degree range that the serialized
        /// sliders enforce, restoring the default sweep when a bound or the start-after-end ordering is invalid.
        /// </summary>
        private void NormalizeSweepAngles()
        {
            // Start must be strictly greater than end. Equal bounds or a reversed sweep, such as
            // start 10 and end 20, reset both to 70 and -35.
            if (IsFinite(_sweepStartAngleDegrees) &&
                IsFinite(_sweepEndAngleDegrees) &&
                _sweepStartAngleDegrees >= MinimumSweepAngleDegrees &&
                _sweepStartAngleDegrees <= MaximumSweepAngleDegrees &&
                _sweepEndAngleDegrees >= MinimumSweepAngleDegrees &&
                _sweepEndAngleDegrees <= MaximumSweepAngleDegrees &&
                _sweepStartAngleDegrees > _sweepEndAngleDegrees)
            {
                return;
            }

            _sweepStartAngleDegrees = DefaultSweepStartAngleDegrees;
            _sweepEndAngleDegrees = DefaultSweepEndAngleDegrees;
        }

        private static float NormalizePositiveFinite(float value, float fallback)
        {
            // Here zero or a negative value returns the fallback. There is no 0.01 floor, so 0.005
            // is kept as is.
            if (!IsFinite(value) || value <= 0f)
            {
                return fallback;
            }

            return value;
        }

        private static float NormalizeNonNegativeFinite(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Max(0f, value);
        }

        /// <summary>Restores an absent or malformed movement multiplier without reinterpreting meaningful percentages.</summary>
        private static float NormalizeUnitInterval(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            // NaN or infinity restores the default. Finite values are only clamped, never
            // rescaled.
            return Mathf.Clamp01(value);
        }

        /// <summary>Keeps authored angles inside their serialized slider domain after external asset mutation.</summary>
        private static float NormalizeAngle(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            // Clamp limits are the knockback slider bounds. Sweep angles use their own check
            // instead.
            return Mathf.Clamp(value, MinimumKnockbackAngleDegrees, MaximumKnockbackAngleDegrees);
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
