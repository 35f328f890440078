using System;
using UnityEngine;

namespace Raid.Gameplay.Unity.Presentation
{
    /// <summary>
    /// Чистый интегратор Laser Slow Vignette с Unscaled SmoothStep-переходом.
    /// Нулевая длительность перехода применяет target мгновенно,
    /// zero-delta сохраняет прогресс, а смена цели стартует переход от текущего weight.
    /// </summary>
    public sealed class PlayerLaserSlowScreenFxTransition
    {
        private float _currentWeight;
        private float _startWeight;
        private float _targetWeight;
        private float _duration;
        private float _elapsed;
        private bool _isTransitionActive;

        /// <summary>
        /// Текущий вес этого локального Fx-слоя.
        /// </summary>
        public float CurrentWeight => _currentWeight;

        /// <summary>
        /// Целевой вес: 1 для активного Laser, 0 для неактивного.
        /// </summary>
        public float TargetWeight => _targetWeight;

        /// <summary>
        /// Идёт ли активный переход интенсивности.
        /// </summary>
        public bool IsTransitionActive => _isTransitionActive;

        /// <summary>
        /// Задаёт новый target и стартует анимацию только при реальном изменении цели.
        /// </summary>
        public void SetTarget(
            bool isActive,
            float transitionDuration)
        {
            EnsureNonNegativeFinite(transitionDuration, nameof(transitionDuration));

            float requestedTarget = isActive ? 1f : 0f;

            // Repeating the same target does nothing, so a fade in progress is not restarted every
            // frame.
            if (Mathf.Approximately(_targetWeight, requestedTarget))
            {
                return;
            }

            // Starting from the current weight means a reversal mid-fade continues from where it
            // was: from 0.4 toward 0, not a jump from 1.
            _startWeight = _currentWeight;
            _targetWeight = requestedTarget;
            _elapsed = 0f;
            _duration = transitionDuration;

            // Snaps when the duration is zero or the weight is already at the target, so Tick
            // never runs a transition it does not need.
            if (_duration <= 0f ||
                Mathf.Approximately(_currentWeight, _targetWeight))
            {
                _currentWeight = _targetWeight;
                _isTransitionActive = false;
                return;
            }

            _isTransitionActive = true;
        }

        /// <summary>
        /// Продвигает SmoothStep-переход с чистым Unscaled delta.
        /// Нулевой delta сохраняет прогресс и не меняет вычисленный weight.
        /// </summary>
        public float Tick(float unscaledDeltaTime)
        {
            EnsureNonNegativeFinite(unscaledDeltaTime, nameof(unscaledDeltaTime));

            if (!_isTransitionActive)
            {
                return _currentWeight;
            }

            // Zero-delta frame сохраняет уже записанный currentWeight.
            // Это критично для replay, TimeScale hitstop, focus-freeze и редкого 0fps-frame.
            _elapsed = Mathf.Min(_duration, _elapsed + unscaledDeltaTime);

            float normalized = _duration > 0f
                ? _elapsed / _duration
                : 1f;

            _currentWeight = Mathf.SmoothStep(
                _startWeight,
                _targetWeight,
                normalized);

            // Snaps exactly to the target at the end, so later approximate comparisons against 0
            // or 1 hold.
            if (_elapsed >= _duration)
            {
                _currentWeight = _targetWeight;
                _isTransitionActive = false;
            }

            return _currentWeight;
        }

        /// <summary>
        /// Закрывает Fx-слой и возвращает нейтральное состояние.
        /// </summary>
        public void Reset()
        {
            _currentWeight = 0f;
            _startWeight = 0f;
            _targetWeight = 0f;
            _duration = 0f;
            _elapsed = 0f;
            _isTransitionActive = false;
        }

        private static void EnsureNonNegativeFinite(
            float value,
            string parameterName)
        {
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
            }
        }
    }
}
