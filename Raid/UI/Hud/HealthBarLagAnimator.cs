/*
 * Drives a health bar drawn as two fills, so that a change in health shows as an instant jump plus
 * a trailing band that catches up after a delay. SetTarget picks the direction. A drop moves the
 * main fill at once and lets the lag fill shrink later, while a rise moves the lag fill at once
 * and lets the main fill grow later. Tick uses up the delay first, then moves the trailing fill
 * linearly toward the target. SnapTo or a first SetTarget must run before Tick or the fill and
 * mode getters, and Clear returns to that uninitialized state.
 */
using System;

namespace Raid.UI.Hud
{
    public sealed class HealthBarLagAnimator
    {
        /// <summary>
        /// Tolerance for treating a new target as a repeat, so float noise such as 0.50004 against
        /// 0.5 starts no animation.
        /// </summary>
        private const float ComparisonEpsilon = 0.0001F;

        private readonly float _damageDelaySeconds;
        private readonly float _damageCatchUpDurationSeconds;
        private readonly float _healDelaySeconds;
        private readonly float _healCatchUpDurationSeconds;

        private float _mainFill01;
        private float _lagFill01;
        private float _targetFill01;
        /// <summary>
        /// Seconds still to wait before the catch-up starts; Tick spends this first.
        /// </summary>
        private float _delayRemaining;
        private float _catchUpElapsed;
        private float _catchUpDuration;
        /// <summary>
        /// Fill the catch-up interpolates from: the lag fill for damage, the main fill for heal.
        /// </summary>
        private float _catchUpStartFill01;
        private HealthBarLagMode _mode;
        private bool _isInitialized;

        public HealthBarLagAnimator(
            float damageDelaySeconds,
            float damageCatchUpDurationSeconds,
            float healDelaySeconds,
            float healCatchUpDurationSeconds)
        {
            EnsureNonNegativeFinite(damageDelaySeconds, nameof(damageDelaySeconds));
            EnsurePositiveFinite(damageCatchUpDurationSeconds, nameof(damageCatchUpDurationSeconds));
            EnsureNonNegativeFinite(healDelaySeconds, nameof(healDelaySeconds));
            EnsurePositiveFinite(healCatchUpDurationSeconds, nameof(healCatchUpDurationSeconds));

            _damageDelaySeconds = damageDelaySeconds;
            _damageCatchUpDurationSeconds = damageCatchUpDurationSeconds;
            _healDelaySeconds = healDelaySeconds;
            _healCatchUpDurationSeconds = healCatchUpDurationSeconds;
        }

        public bool IsInitialized => _isInitialized;
        /// <summary>
        /// Unlike the getters below, this returns false instead of throwing when uninitialized.
        /// </summary>
        public bool IsAnimating => _isInitialized && _mode != HealthBarLagMode.None;
        public float MainFill01
        {
            get
            {
                EnsureInitialized();
                return _mainFill01;
            }
        }

        public float LagFill01
        {
            get
            {
                EnsureInitialized();
                return _lagFill01;
            }
        }

        public float TargetFill01
        {
            get
            {
                EnsureInitialized();
                return _targetFill01;
            }
        }

        public HealthBarLagMode Mode
        {
            get
            {
                EnsureInitialized();
                return _mode;
            }
        }

        public void SnapTo(float fill01)
        {
            EnsureNormalizedFinite(fill01, nameof(fill01));
            _mainFill01 = fill01;
            _lagFill01 = fill01;
            _targetFill01 = fill01;
            _delayRemaining = 0.0F;
            _catchUpElapsed = 0.0F;
            _catchUpDuration = 0.0F;
            _catchUpStartFill01 = fill01;
            _mode = HealthBarLagMode.None;
            _isInitialized = true;
        }

        public bool SetTarget(float targetFill01)
        {
            EnsureNormalizedFinite(targetFill01, nameof(targetFill01));

            // The first target is shown at once with no animation, and counts as a change.
            if (!_isInitialized)
            {
                SnapTo(targetFill01);
                return true;
            }

            // A repeat target leaves any running animation and its timers untouched.
            if (ApproximatelyEqual(targetFill01, _targetFill01))
            {
                return false;
            }

            var previousTarget = _targetFill01;
            _targetFill01 = targetFill01;
            // Example: the target goes from 0.8 to 0.5, so the main fill drops to 0.5 and the lag
            // fill later slides from 0.8 down to 0.5.
            if (targetFill01 < previousTarget)
            {
                BeginDamage(previousTarget, targetFill01);
            }
            else
            {
                BeginHeal(targetFill01);
            }

            return true;
        }

        public bool Tick(float deltaTime)
        {
            EnsureInitialized();
            EnsureNonNegativeFinite(deltaTime, nameof(deltaTime));

            // With nothing animating, only the argument checks above take effect.
            if (_mode == HealthBarLagMode.None)
            {
                return false;
            }

            var remainingTime = deltaTime;
            if (_delayRemaining > 0.0F)
            {
                // While still waiting, no visible value changes, so the result is false.
                if (remainingTime <= _delayRemaining)
                {
                    _delayRemaining -= remainingTime;
                    return false;
                }

                // The part of the frame left after the delay goes to the catch-up. Example: 0.3 s
                // of delay and a 0.5 s frame give 0.2 s of progress.
                remainingTime -= _delayRemaining;
                _delayRemaining = 0.0F;
            }

            _catchUpElapsed += remainingTime;
            // Divides safely, because both begin methods set a duration the constructor required
            // to be positive, and mode None has already returned.
            var progress = _catchUpElapsed / _catchUpDuration;

            if (progress >= 1.0F)
            {
                CompleteAnimation();
                return true;
            }

            // Reached only when a zero deltaTime arrives with no delay left, so nothing moved.
            if (progress <= 0.0F)
            {
                return false;
            }

            // Example: a start of 0.8, a target of 0.5, a duration of 0.4 s and 0.1 s elapsed give
            // a progress of 0.25, so the fill is 0.725.
            var currentFill = Lerp(_catchUpStartFill01, _targetFill01, progress);
            switch (_mode)
            {
                case HealthBarLagMode.Damage:
                    _lagFill01 = currentFill;
                    break;
                case HealthBarLagMode.Heal:
                    _mainFill01 = currentFill;
                    break;
                default:
                    throw new InvalidOperationException($"Unsupported health lag mode: {_mode}.");
            }

            return true;
        }

        public void Clear()
        {
            // After this the getters and Tick throw until SnapTo or SetTarget runs again.
            _mainFill01 = 0.0F;
            _lagFill01 = 0.0F;
            _targetFill01 = 0.0F;
            _delayRemaining = 0.0F;
            _catchUpElapsed = 0.0F;
            _catchUpDuration = 0.0F;
            _catchUpStartFill01 = 0.0F;
            _mode = HealthBarLagMode.None;
            _isInitialized = false;
        }

        private void BeginDamage(float previousTarget, float targetFill01)
        {
            _mainFill01 = targetFill01;
            // A hit during a running damage animation keeps the lag fill where it is if it is
            // already higher, so repeated hits add to one trailing band. The delay restarts each
            // time.
            if (_lagFill01 < previousTarget)
            {
                _lagFill01 = previousTarget;
            }

            _mode = HealthBarLagMode.Damage;
            _delayRemaining = _damageDelaySeconds;
            _catchUpElapsed = 0.0F;
            _catchUpDuration = _damageCatchUpDurationSeconds;
            _catchUpStartFill01 = _lagFill01;
        }

        private void BeginHeal(float targetFill01)
        {
            // The lag fill jumps up to show the incoming heal, while the main fill grows from its
            // current value. A heal that arrives mid-heal therefore resumes from the partly grown
            // position.
            _lagFill01 = targetFill01;
            // Keeps the main fill from sitting above the new target.
            if (_mainFill01 > targetFill01)
            {
                _mainFill01 = targetFill01;
            }

            _mode = HealthBarLagMode.Heal;
            _delayRemaining = _healDelaySeconds;
            _catchUpElapsed = 0.0F;
            _catchUpDuration = _healCatchUpDurationSeconds;
            _catchUpStartFill01 = _mainFill01;
        }

        /// <summary>
        /// Snaps both fills to the target and stops animating, so overshoot from a large frame
        /// never shows.
        /// </summary>
        private void CompleteAnimation()
        {
            _mainFill01 = _targetFill01;
            _lagFill01 = _targetFill01;
            _delayRemaining = 0.0F;
            _catchUpElapsed = 0.0F;
            _catchUpDuration = 0.0F;
            _catchUpStartFill01 = _targetFill01;
            _mode = HealthBarLagMode.None;
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("Health bar lag animator не был инициализирован.");
            }
        }

        private static float Lerp(float from, float to, float progress)
        {
            return from + ((to - from) * progress);
        }

        private static bool ApproximatelyEqual(float left, float right)
        {
            // Manual absolute value of the difference, compared inclusively against the tolerance.
            var delta = left - right;
            if (delta < 0.0F)
            {
                delta = -delta;
            }

            return delta <= ComparisonEpsilon;
        }

        private static void EnsureNormalizedFinite(float value, string parameterName)
        {
            // NaN fails every comparison, so the finiteness check must come first for NaN to be
            // rejected.
            if (!IsFinite(value) || value < 0.0F || value > 1.0F)
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и находиться в диапазоне 0..1.");
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value < 0.0F)
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и неотрицательным.");
            }
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value <= 0.0F)
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и положительным.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
