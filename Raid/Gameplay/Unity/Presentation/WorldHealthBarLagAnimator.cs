/*
 * Animates a two-layer health bar: a main fill and a trailing lag fill, both moving toward a
 * target fill in 0..1. SetTarget records the new target and picks a damage or heal transition.
 * Tick, fed frame time, first waits out that transition's delay, then interpolates linearly over
 * its catch-up duration, and Complete finally sets both fills to the target. On damage the main
 * fill jumps down and the lag fill trails after it; on heal the lag fill jumps up and the main
 * fill grows toward it. SnapTo or a first SetTarget must run before Tick or the fill getters, and
 * Clear returns the animator to the uninitialized state.
 */
using System;

namespace Raid.Gameplay.Unity.Presentation
{
    internal sealed class WorldHealthBarLagAnimator
    {
        /// <summary>
        /// Tolerance for SetTarget: a value within 0.0001 of the current target counts as unchanged
        /// and starts no transition.
        /// </summary>
        private const float ComparisonEpsilon = 0.0001f;

        /// <summary>
        /// The constructor validates these, and the catch-up durations must be positive because
        /// Tick divides elapsed time by them.
        /// </summary>
        private readonly float _damageDelay;
        private readonly float _damageCatchUpDuration;
        private readonly float _healDelay;
        private readonly float _healCatchUpDuration;

        private float _mainFill01;
        private float _lagFill01;
        /// <summary>
        /// The value both fills end at; _catchUpStartFill01 below is the moving fill's value when
        /// its transition began, the from end of the interpolation.
        /// </summary>
        private float _targetFill01;
        /// <summary>
        /// Counted down before any catch-up time accumulates.
        /// </summary>
        private float _delayRemaining;
        private float _catchUpElapsed;
        /// <summary>
        /// Zero only while Mode is None, and in that mode Tick returns before dividing by it.
        /// </summary>
        private float _catchUpDuration;
        private float _catchUpStartFill01;
        private bool _isInitialized;

        public WorldHealthBarLagAnimator(
            float damageDelay,
            float damageCatchUpDuration,
            float healDelay,
            float healCatchUpDuration)
        {
            EnsureNonNegativeFinite(damageDelay, nameof(damageDelay));
            EnsurePositiveFinite(damageCatchUpDuration, nameof(damageCatchUpDuration));
            EnsureNonNegativeFinite(healDelay, nameof(healDelay));
            EnsurePositiveFinite(healCatchUpDuration, nameof(healCatchUpDuration));

            _damageDelay = damageDelay;
            _damageCatchUpDuration = damageCatchUpDuration;
            _healDelay = healDelay;
            _healCatchUpDuration = healCatchUpDuration;
        }

        public bool IsInitialized => _isInitialized;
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

        /// <summary>
        /// Unlike the fill getters, Mode does not check initialization.
        /// </summary>
        public WorldHealthBarLagMode Mode { get; private set; }

        /// <summary>
        /// Jumps both fills to the value with no animation and cancels any transition; SetTarget
        /// also takes this path on its first call.
        /// </summary>
        public void SnapTo(float fill01)
        {
            EnsureNormalizedFinite(fill01, nameof(fill01));

            _mainFill01 = fill01;
            _lagFill01 = fill01;
            _targetFill01 = fill01;
            _delayRemaining = 0.0f;
            _catchUpElapsed = 0.0f;
            _catchUpDuration = 0.0f;
            _catchUpStartFill01 = fill01;
            Mode = WorldHealthBarLagMode.None;
            _isInitialized = true;
        }

        /// <summary>
        /// Returns true when a transition started or the animator was initialized, and false when
        /// the value is within tolerance of the current target. Direction is judged against the
        /// previous target, not the displayed fills, so a new target during a transition restarts
        /// the delay from the fills' current values.
        /// </summary>
        public bool SetTarget(float fill01)
        {
            EnsureNormalizedFinite(fill01, nameof(fill01));

            if (!_isInitialized)
            {
                SnapTo(fill01);
                return true;
            }

            if (ApproximatelyEqual(fill01, _targetFill01))
            {
                return false;
            }

            var previousTarget = _targetFill01;
            _targetFill01 = fill01;

            if (fill01 < previousTarget)
            {
                BeginDamage(previousTarget, fill01);
            }
            else
            {
                BeginHeal(fill01);
            }

            return true;
        }

        /// <summary>
        /// Returns true when a fill moved in this call, and false when idle or still inside the
        /// delay. Time left after the delay carries into catch-up in the same call: after damage
        /// 1.0 to 0.6 with delay 0.2 and catch-up 0.52, Tick(0.3) spends 0.2 on the delay, so
        /// progress = 0.1 / 0.52 ≈ 0.19 and lag = 1.0 + (0.6 - 1.0) × 0.19 ≈ 0.92.
        /// </summary>
        public bool Tick(float deltaTime)
        {
            EnsureInitialized();
            EnsureNonNegativeFinite(deltaTime, nameof(deltaTime));

            if (Mode == WorldHealthBarLagMode.None)
            {
                return false;
            }

            var remainingTime = deltaTime;

            if (_delayRemaining > 0.0f)
            {
                // With <=, a tick that exactly uses up the delay still reports no movement, and
                // catch-up begins on the next tick.
                if (remainingTime <= _delayRemaining)
                {
                    _delayRemaining -= remainingTime;
                    return false;
                }

                remainingTime -= _delayRemaining;
                _delayRemaining = 0.0f;
            }

            _catchUpElapsed += remainingTime;
            var progress = _catchUpElapsed / _catchUpDuration;

            // Setting the exact target instead of interpolating to it keeps the fills from
            // overshooting when progress passes 1.
            if (progress >= 1.0f)
            {
                Complete();
                return true;
            }

            var nextFill01 = Lerp(_catchUpStartFill01, _targetFill01, progress);

            // Damage moves the lag fill down and heal moves the main fill up; the other fill was
            // already set when the transition began.
            if (Mode == WorldHealthBarLagMode.Damage)
            {
                _lagFill01 = nextFill01;
            }
            else
            {
                _mainFill01 = nextFill01;
            }

            return true;
        }

        /// <summary>
        /// Zeroes all state and marks the animator uninitialized, so the fill getters and Tick
        /// throw until SnapTo or SetTarget runs again.
        /// </summary>
        public void Clear()
        {
            _mainFill01 = 0.0f;
            _lagFill01 = 0.0f;
            _targetFill01 = 0.0f;
            _delayRemaining = 0.0f;
            _catchUpElapsed = 0.0f;
            _catchUpDuration = 0.0f;
            _catchUpStartFill01 = 0.0f;
            Mode = WorldHealthBarLagMode.None;
            _isInitialized = false;
        }

        /// <summary>
        /// The main fill drops to the target at once. The lag fill is raised to the previous target
        /// if it is lower, and otherwise keeps its higher value, so repeated hits during a catch-up
        /// continue from where the trailing fill is.
        /// </summary>
        private void BeginDamage(float previousTarget, float target)
        {
            _mainFill01 = target;

            if (_lagFill01 < previousTarget)
            {
                _lagFill01 = previousTarget;
            }

            Mode = WorldHealthBarLagMode.Damage;
            _delayRemaining = _damageDelay;
            _catchUpElapsed = 0.0f;
            _catchUpDuration = _damageCatchUpDuration;
            _catchUpStartFill01 = _lagFill01;
        }

        /// <summary>
        /// The lag fill jumps to the new target, showing the amount restored, and the main fill,
        /// capped at the target, grows from its current value.
        /// </summary>
        private void BeginHeal(float target)
        {
            _lagFill01 = target;

            if (_mainFill01 > target)
            {
                _mainFill01 = target;
            }

            Mode = WorldHealthBarLagMode.Heal;
            _delayRemaining = _healDelay;
            _catchUpElapsed = 0.0f;
            _catchUpDuration = _healCatchUpDuration;
            _catchUpStartFill01 = _mainFill01;
        }

        /// <summary>
        /// Ends a transition with both fills at the target and Mode None.
        /// </summary>
        private void Complete()
        {
            _mainFill01 = _targetFill01;
            _lagFill01 = _targetFill01;
            _delayRemaining = 0.0f;
            _catchUpElapsed = 0.0f;
            _catchUpDuration = 0.0f;
            _catchUpStartFill01 = _targetFill01;
            Mode = WorldHealthBarLagMode.None;
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("World health animator не инициализирован.");
            }
        }

        /// <summary>
        /// Does not clamp; Tick only calls it with progress from 0 up to just below 1.
        /// </summary>
        private static float Lerp(float from, float to, float progress)
        {
            return from + ((to - from) * progress);
        }

        private static bool ApproximatelyEqual(float left, float right)
        {
            return Math.Abs(left - right) <= ComparisonEpsilon;
        }

        private static void EnsureNormalizedFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value < 0.0f || value > 1.0f)
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Fill должен находиться в диапазоне 0..1.");
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value < 0.0f)
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и неотрицательным.");
            }
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value <= 0.0f)
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и положительным.");
            }
        }

        /// <summary>
        /// Rejects NaN and both infinities. The range checks alone would let NaN through, because
        /// every comparison with NaN is false.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
