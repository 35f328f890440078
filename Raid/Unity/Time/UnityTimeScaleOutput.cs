/*
 * Drives UnityEngine.Time.timeScale from two inputs: a freeze state that forces 0 while frozen,
 * and a gameplay scale that is eased toward each new value with SmoothStep over real time.
 * Initialize subscribes to both change events and applies the starting state. Tick must then be
 * called every frame with the unscaled delta to advance any active transition. Tick before
 * Initialize does nothing, Dispose unsubscribes and resets timeScale to 1, and public calls after
 * Dispose throw ObjectDisposedException.
 */
using System;
using Raid.Application.Freeze;
using Raid.Application.Time;
using UnityEngine;

namespace Raid.Unity.Time
{
    /// <summary>
    /// Единственный adapter, которому разрешено писать Unity Time.timeScale.
    /// </summary>
    public sealed class UnityTimeScaleOutput : IDisposable
    {
        private const float DefaultGameplayScale = 1f;

        private readonly IGameFreeze _gameFreeze;
        private readonly IGameplayTimeScale _gameplayTimeScale;
        /// <summary>
        /// The eased gameplay scale is stored separately from timeScale, so freezing does not lose
        /// it and unfreezing reapplies it.
        /// </summary>
        private float _currentGameplayScale = DefaultGameplayScale;
        private float _transitionStartScale = DefaultGameplayScale;
        private float _transitionTargetScale = DefaultGameplayScale;
        private float _transitionDuration;
        private float _transitionElapsed;
        private bool _isTransitionActive;
        /// <summary>
        /// Guards against subscribing twice; a repeated Initialize call returns without doing
        /// anything.
        /// </summary>
        private bool _isInitialized;
        private bool _isDisposed;

        /// <summary>
        /// Создаёт output-адаптер временных состояний.
        /// </summary>
        /// <param name="gameFreeze">Runtime-состояние глобальной паузы.</param>
        /// <param name="gameplayTimeScale">Runtime-состояние bullet-time.</param>
        public UnityTimeScaleOutput(IGameFreeze gameFreeze, IGameplayTimeScale gameplayTimeScale)
        {
            _gameFreeze = gameFreeze ?? throw new ArgumentNullException(nameof(gameFreeze));
            _gameplayTimeScale = gameplayTimeScale ?? throw new ArgumentNullException(nameof(gameplayTimeScale));
        }

        /// <summary>
        /// Подписывается на состояния и применяет начальное состояние.
        /// </summary>
        public void Initialize()
        {
            EnsureNotDisposed();
            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;
            _gameFreeze.StateChanged += OnFreezeStateChanged;
            _gameplayTimeScale.ScaleChanged += OnGameplayTimeScaleChanged;
            // Starting from 1 means the first transition eases from normal speed to the current
            // scale, for example from 1 toward 0.3 if bullet-time is already active.
            _currentGameplayScale = DefaultGameplayScale;
            BeginTransition(_gameplayTimeScale.Scale, _gameplayTimeScale.TransitionDuration);
            ApplyCurrentState();
        }

        /// <summary>
        /// Сглаживает переход bullet-time по реальному времени.
        /// </summary>
        /// <param name="unscaledDeltaTime">Реальное время кадра.</param>
        public void Tick(float unscaledDeltaTime)
        {
            EnsureNotDisposed();
            if (!_isInitialized)
            {
                return;
            }

            EnsureNonNegativeFinite(unscaledDeltaTime, nameof(unscaledDeltaTime));
            // While frozen, elapsed time does not advance, so the transition resumes from the same
            // point once unfrozen.
            if (_gameFreeze.IsFrozen || !_isTransitionActive)
            {
                return;
            }

            // Example: start 1, target 0.2, duration 0.5 s. After 0.25 s, progress is 0.5 and
            // SmoothStep gives 0.6. At 0.5 s, elapsed is clamped to the duration and the scale
            // snaps to exactly 0.2.
            _transitionElapsed = Mathf.Min(_transitionDuration, _transitionElapsed + unscaledDeltaTime);
            // Guards the division; BeginTransition only activates transitions with a positive
            // duration.
            float progress = _transitionDuration > 0f ? _transitionElapsed / _transitionDuration : 1f;
            _currentGameplayScale = Mathf.SmoothStep(_transitionStartScale, _transitionTargetScale, progress);
            if (_transitionElapsed >= _transitionDuration)
            {
                _currentGameplayScale = _transitionTargetScale;
                _isTransitionActive = false;
            }

            ApplyCurrentState();
        }

        /// <summary>
        /// Отписывается и возвращает Unity Time.timeScale к обычной скорости.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            if (_isInitialized)
            {
                _gameFreeze.StateChanged -= OnFreezeStateChanged;
                _gameplayTimeScale.ScaleChanged -= OnGameplayTimeScaleChanged;
            }

            // timeScale is reset to 1 even when Initialize was never called.
            UnityEngine.Time.timeScale = DefaultGameplayScale;
        }

        private void OnFreezeStateChanged(bool _)
        {
            if (_isDisposed)
            {
                return;
            }

            ApplyCurrentState();
        }

        private void OnGameplayTimeScaleChanged(float scale)
        {
            if (_isDisposed)
            {
                return;
            }

            // A change in the middle of a transition restarts from the current eased value rather
            // than the old target, so the scale never jumps.
            BeginTransition(scale, _gameplayTimeScale.TransitionDuration);
            ApplyCurrentState();
        }

        private void BeginTransition(float targetScale, float duration)
        {
            _transitionStartScale = _currentGameplayScale;
            _transitionTargetScale = targetScale;
            _transitionElapsed = 0f;
            _transitionDuration = duration;
            // A zero or negative duration, or a target approximately equal to the current scale,
            // is applied immediately with no transition.
            if (duration <= 0f || Mathf.Approximately(_currentGameplayScale, targetScale))
            {
                _currentGameplayScale = targetScale;
                _isTransitionActive = false;
                return;
            }

            _isTransitionActive = true;
        }

        private void ApplyCurrentState()
        {
            // Freeze takes priority over bullet-time; the eased scale is applied only while not
            // frozen.
            UnityEngine.Time.timeScale = _gameFreeze.IsFrozen
                ? 0f
                : _currentGameplayScale;
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(UnityTimeScaleOutput));
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            // Rejects NaN, either infinity and negative deltas with ArgumentOutOfRangeException.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }
    }
}
