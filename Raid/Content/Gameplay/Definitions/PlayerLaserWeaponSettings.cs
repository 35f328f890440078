/*
 * Tunable numbers for the player's laser: per-tick damage and costs, startup cost and preparation,
 * burst length bounds and cooldown, the slowdown of movement and time while firing, aim turning
 * rates, and the reach and thickness of its capsule. Properties hand back the stored fields, and
 * Normalize repairs them in place. Non-finite values take the default constants, and each lower
 * bound is enforced by clamping or by fallback, depending on the helper. Two cross-field rules
 * keep the maximum burst at least the minimum and keep the capsule thickness within its reach.
 */
using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    [Serializable]
    public sealed class PlayerLaserWeaponSettings
    {
        /// <summary>
        /// Serves only as the inspector floor; NormalizePositive keeps any value above zero,
        /// however small.
        /// </summary>
        private const float MinimumPositiveValue = 0.01f;
        private const float DefaultDamagePerTick = 50f;
        private const float DefaultHealthCostPerTick = 5f;
        private const float DefaultTickInterval = 0.1f;
        /// <summary>
        /// Blood stacks per tick are bounded by these two constants, both in the inspector range
        /// and in the clamp at the end of Normalize.
        /// </summary>
        private const int MinimumBloodStacksPerTick = 1;
        private const int MaximumBloodStacksPerTick = 20;
        private const int DefaultBloodStacksPerTick = 1;
        private const float DefaultStartupHealthCost = 20f;
        private const float DefaultPreparationDuration = 0.3f;
        private const float DefaultMinimumBurstDuration = 0.4f;
        private const float DefaultMaximumBurstDuration = 3f;
        private const float DefaultCooldownDuration = 7f;
        private const float DefaultActiveMovementMultiplier = 0.3f;
        private const float DefaultActiveTimeScaleMultiplier = 0.4f;
        private const float DefaultTimeScaleEnterDuration = 0.2f;
        private const float DefaultTimeScaleExitDuration = 0.3f;
        private const float DefaultMaximumTurnSpeed = 220f;
        private const float DefaultTurnAcceleration = 900f;
        private const float DefaultTurnDeceleration = 1200f;
        private const float DefaultMaxDistance = 10f;
        private const float DefaultCapsuleThickness = 0.6f;
        private const float DefaultBaseKnockbackVelocity = 6f;

        [Header("Damage Tick")]
        [SerializeField]
        [Min(0f)]
        private float _damagePerTick = DefaultDamagePerTick;

        [SerializeField]
        [Min(0f)]
        private float _baseKnockbackVelocity = DefaultBaseKnockbackVelocity;

        [SerializeField]
        [Min(0f)]
        private float _healthCostPerTick = DefaultHealthCostPerTick;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _tickInterval = DefaultTickInterval;

        [Header("Blood Cost")]
        [SerializeField]
        [Range(MinimumBloodStacksPerTick, MaximumBloodStacksPerTick)]
        private int _bloodStacksPerTick = DefaultBloodStacksPerTick;

        [Header("Start")]
        [SerializeField]
        [Min(0f)]
        private float _startupHealthCost = DefaultStartupHealthCost;

        [SerializeField]
        [Min(0f)]
        private float _preparationDuration = DefaultPreparationDuration;

        [Header("Burst")]
        [SerializeField]
        [Min(0f)]
        private float _minimumBurstDuration = DefaultMinimumBurstDuration;

        [SerializeField]
        [Min(0f)]
        private float _maximumBurstDuration = DefaultMaximumBurstDuration;

        [SerializeField]
        [Min(0f)]
        private float _cooldownDuration = DefaultCooldownDuration;

        [Header("Movement")]
        [SerializeField]
        [Range(0f, 1f)]
        private float _activeMovementMultiplier = DefaultActiveMovementMultiplier;

        [Header("Time")]
        [SerializeField]
        [Range(0.05f, 1f)]
        private float _activeTimeScaleMultiplier = DefaultActiveTimeScaleMultiplier;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _timeScaleEnterDuration = DefaultTimeScaleEnterDuration;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _timeScaleExitDuration = DefaultTimeScaleExitDuration;

        [Header("Aiming")]
        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _maximumTurnSpeed = DefaultMaximumTurnSpeed;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _turnAcceleration = DefaultTurnAcceleration;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _turnDeceleration = DefaultTurnDeceleration;

        [Header("Capsule")]
        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _maxDistance = DefaultMaxDistance;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _capsuleThickness = DefaultCapsuleThickness;

        public float BaseKnockbackVelocity => _baseKnockbackVelocity;

        public float DamagePerTick => _damagePerTick;

        public float HealthCostPerTick => _healthCostPerTick;

        public float TickInterval => _tickInterval;

        public float StartupHealthCost => _startupHealthCost;

        public float PreparationDuration => _preparationDuration;

        public float MinimumBurstDuration => _minimumBurstDuration;

        public float MaximumBurstDuration => _maximumBurstDuration;

        public float CooldownDuration => _cooldownDuration;

        public float ActiveMovementMultiplier => _activeMovementMultiplier;

        public float ActiveTimeScaleMultiplier => _activeTimeScaleMultiplier;

        public float MaximumTurnSpeed => _maximumTurnSpeed;

        public float TurnAcceleration => _turnAcceleration;

        public float TurnDeceleration => _turnDeceleration;

        public float MaxDistance => _maxDistance;

        public float CapsuleThickness => _capsuleThickness;

        public float TimeScaleEnterDuration => _timeScaleEnterDuration;

        public float TimeScaleExitDuration => _timeScaleExitDuration;

        public int BloodStacksPerTick => _bloodStacksPerTick;

        public static PlayerLaserWeaponSettings CreateDefault() => new();

        /// <summary>
        /// Both burst durations are normalized before they are compared, so the comparison never
        /// sees NaN or a negative value.
        /// </summary>
        internal void Normalize()
        {
            // NormalizeNonNegative clamps negatives up to zero instead of using the default: a
            // damage of -5 becomes 0, while NaN becomes 50.
            _damagePerTick = NormalizeNonNegative(_damagePerTick, DefaultDamagePerTick);
            _healthCostPerTick = NormalizeNonNegative(_healthCostPerTick, DefaultHealthCostPerTick);
            _tickInterval = NormalizePositive(_tickInterval, DefaultTickInterval);
            _startupHealthCost = NormalizeNonNegative(_startupHealthCost, DefaultStartupHealthCost);
            _preparationDuration = NormalizeNonNegative(_preparationDuration, DefaultPreparationDuration);
            _minimumBurstDuration = NormalizeNonNegative(_minimumBurstDuration, DefaultMinimumBurstDuration);
            _maximumBurstDuration = NormalizeNonNegative(_maximumBurstDuration, DefaultMaximumBurstDuration);
            _baseKnockbackVelocity = NormalizeNonNegative(_baseKnockbackVelocity, DefaultBaseKnockbackVelocity);
            // Raises the maximum to the minimum when they cross: a minimum of 2 and a maximum of 1
            // leave both at 2.
            if (_maximumBurstDuration < _minimumBurstDuration)
            {
                _maximumBurstDuration = _minimumBurstDuration;
            }
            _cooldownDuration = NormalizeNonNegative(_cooldownDuration, DefaultCooldownDuration);
            // Finite values are clamped into [0, 1], so -0.5 becomes 0 and 1.7 becomes 1; only NaN
            // or infinity takes the default 0.3.
            _activeMovementMultiplier = float.IsNaN(_activeMovementMultiplier) || float.IsInfinity(_activeMovementMultiplier)
                ? DefaultActiveMovementMultiplier
                : Mathf.Clamp01(_activeMovementMultiplier);
            // Zero or a negative value takes the default 0.4 rather than the 0.05 floor, while
            // positive values are clamped: 0.01 becomes 0.05 and 3 becomes 1.
            _activeTimeScaleMultiplier = float.IsNaN(_activeTimeScaleMultiplier)
                || float.IsInfinity(_activeTimeScaleMultiplier)
                || _activeTimeScaleMultiplier <= 0f
                ? DefaultActiveTimeScaleMultiplier
                : Mathf.Clamp(_activeTimeScaleMultiplier, 0.05f, 1f);
            _timeScaleEnterDuration = NormalizePositive(_timeScaleEnterDuration, DefaultTimeScaleEnterDuration);
            _timeScaleExitDuration = NormalizePositive(_timeScaleExitDuration, DefaultTimeScaleExitDuration);
            _maximumTurnSpeed = NormalizePositive(_maximumTurnSpeed, DefaultMaximumTurnSpeed);
            _turnAcceleration = NormalizePositive(_turnAcceleration, DefaultTurnAcceleration);
            _turnDeceleration = NormalizePositive(_turnDeceleration, DefaultTurnDeceleration);
            _maxDistance = NormalizePositive(_maxDistance, DefaultMaxDistance);
            _capsuleThickness = NormalizePositive(_capsuleThickness, DefaultCapsuleThickness);
            // Thickness is capped by the capsule reach after both are normalized: a thickness of
            // 12 with a reach of 10 becomes 10.
            _capsuleThickness = Mathf.Min(_capsuleThickness, _maxDistance);
            // Unlike the float fields, an out-of-range stack count is clamped rather than reset: 0
            // becomes 1 and 50 becomes 20.
            _bloodStacksPerTick = Mathf.Clamp(
                _bloodStacksPerTick,
                MinimumBloodStacksPerTick,
                MaximumBloodStacksPerTick);
        }

        /// <summary>
        /// Zero, negatives, NaN and infinities all return the fallback.
        /// </summary>
        private static float NormalizePositive(float value, float fallback)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f ? value : fallback;
        }

        /// <summary>
        /// Only NaN and infinities return the fallback; finite negatives become zero.
        /// </summary>
        private static float NormalizeNonNegative(float value, float fallback)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) ? Mathf.Max(0f, value) : fallback;
        }
    }
}
