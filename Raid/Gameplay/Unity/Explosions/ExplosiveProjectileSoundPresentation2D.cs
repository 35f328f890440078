/*
 * Plays a fuse ticking sound at a projectile's position, speeding up as its fuse runs out, and
 * then a detonation sound. BeginFuse validates the setup, stores the sound service, root and fuse
 * duration, and plays one tick at once. TickFuse, fed each fixed step with the remaining fuse,
 * counts down to the next tick and picks a shorter interval as the fuse progresses. Ticking ends
 * when the fuse is nearly expired, or on StopFuse or PlayDetonation. ResetForReuse clears the
 * stored state; BeginFuse throws unless it ran since the last BeginFuse.
 */
using System;
using Raid.Application.Audio;
using Raid.Unity.Audio;
using UnityEngine;

namespace Raid.Gameplay.Unity.Explosions
{
    /// <summary>
    /// Synchronises explosive projectile audio with the fuse progress.
    /// Runtime state is cleared on reset so nothing leaks across pooled uses.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ExplosiveProjectileSoundPresentation2D : MonoBehaviour
    {
        /// <summary>
        /// Remaining fuse at or below this counts as expired, and no further ticks play.
        /// </summary>
        private const float FuseExpirationEpsilon = 0.0001f;

        [Header("Fuse Timer")]
        [SerializeField]
        private AudioCueId _fuseTimerCue;

        [SerializeField, Min(0.01f)]
        private float _initialTickInterval = 0.65f;

        [SerializeField, Min(0.01f)]
        private float _finalTickInterval = 0.12f;

        /// <summary>
        /// Exponent on fuse progress; values above 1 keep early intervals near the initial one and
        /// shorten them mostly near the end.
        /// </summary>
        [SerializeField, Min(0.01f)]
        private float _accelerationPower = 2.0f;

        [Header("Detonation")]
        [SerializeField]
        private AudioCueId _detonationCue = AudioCueId.ExplosiveBarrelDetonation;

        private ISceneSoundService _soundService;
        private Transform _projectileRoot;
        private float _fuseDuration;
        private float _remainingUntilNextTick;
        private bool _isInitialized;
        /// <summary>
        /// Ticking can stop while _isInitialized stays true, so PlayDetonation still works after
        /// StopFuse or expiry.
        /// </summary>
        private bool _isFuseActive;

        public void ValidateConfiguration(Transform projectileRoot)
        {
            if (projectileRoot == null)
                throw new ArgumentNullException(nameof(projectileRoot));

            if (transform != projectileRoot && !transform.IsChildOf(projectileRoot))
            {
                throw new InvalidOperationException(
                    "ExplosiveProjectileSoundPresentation2D должен находиться на projectile root или в его дочерней иерархии.");
            }

            if (!enabled)
                throw new InvalidOperationException("ExplosiveProjectileSoundPresentation2D должен быть включён.");

            // activeSelf checks only this object's own flag, not its parents.
            if (!gameObject.activeSelf)
            {
                throw new InvalidOperationException(
                    "ExplosiveProjectileSoundPresentation2D должен находиться на активном GameObject.");
            }

            if (_fuseTimerCue == AudioCueId.None)
                throw new InvalidOperationException("ExplosiveProjectileSoundPresentation2D не содержит Fuse Timer Cue.");

            if (_detonationCue == AudioCueId.None)
                throw new InvalidOperationException("ExplosiveProjectileSoundPresentation2D не содержит Detonation Cue.");

            // The two cues must differ, and neither may be None.
            if (_fuseTimerCue == _detonationCue)
                throw new InvalidOperationException("Fuse Timer и Detonation должны использовать разные Audio Cue.");

            EnsurePositiveFinite(_initialTickInterval, nameof(_initialTickInterval));
            EnsurePositiveFinite(_finalTickInterval, nameof(_finalTickInterval));
            EnsurePositiveFinite(_accelerationPower, nameof(_accelerationPower));

            // Final not above initial means intervals only shrink or stay the same as the fuse
            // advances.
            if (_finalTickInterval > _initialTickInterval)
            {
                throw new InvalidOperationException(
                    "Final Tick Interval должен быть не больше Initial Tick Interval.");
            }
        }

        public void BeginFuse(
            ISceneSoundService soundService,
            Transform projectileRoot,
            float fuseDuration)
        {
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    "ExplosiveProjectileSoundPresentation2D уже инициализирован.");
            }

            ValidateConfiguration(projectileRoot);
            // A zero duration is rejected because TickFuse divides by it.
            EnsurePositiveFinite(fuseDuration, nameof(fuseDuration));

            _soundService = soundService ?? throw new ArgumentNullException(nameof(soundService));
            _projectileRoot = projectileRoot;
            _fuseDuration = fuseDuration;
            // Progress 0 gives the initial interval, 0.65 with the defaults.
            _remainingUntilNextTick = EvaluateTickInterval(0.0f);
            _isInitialized = true;
            _isFuseActive = true;

            // Spawn tick makes the sound location audible immediately after rent.
            PlayTimerTick();
        }

        public void TickFuse(float fixedDeltaTime, float remainingFuseDuration)
        {
            EnsureInitialized();
            EnsureNonNegativeFinite(fixedDeltaTime, nameof(fixedDeltaTime));
            EnsureNonNegativeFinite(remainingFuseDuration, nameof(remainingFuseDuration));

            // A zero step leaves the countdown untouched.
            if (!_isFuseActive || fixedDeltaTime <= 0.0f)
                return;

            if (remainingFuseDuration <= FuseExpirationEpsilon)
            {
                _isFuseActive = false;
                return;
            }

            // The next interval is assigned, not added, so any overshoot past zero is dropped.
            _remainingUntilNextTick -= fixedDeltaTime;
            if (_remainingUntilNextTick > 0.0f)
                return;

            // Clamp01 covers a remaining fuse longer than the stored duration. A duration of 3
            // with 1.5 remaining gives progress 0.5.
            float progress01 = Mathf.Clamp01(
                1.0f - remainingFuseDuration / _fuseDuration);

            PlayTimerTick();
            _remainingUntilNextTick = EvaluateTickInterval(progress01);
        }

        /// <summary>
        /// Does not require initialization and plays nothing.
        /// </summary>
        public void StopFuse()
        {
            _isFuseActive = false;
        }

        public void PlayDetonation()
        {
            EnsureInitialized();
            _isFuseActive = false;
            // Uses the root's position at the moment of detonation.
            _soundService.PlayAt(_detonationCue, _projectileRoot.position);
        }

        public void ResetForReuse()
        {
            _soundService = null;
            _projectileRoot = null;
            _fuseDuration = 0.0f;
            _remainingUntilNextTick = 0.0f;
            _isFuseActive = false;
            _isInitialized = false;
        }

        private void PlayTimerTick()
        {
            _soundService.PlayAt(_fuseTimerCue, _projectileRoot.position);
        }

        /// <summary>
        /// Eases from initial to final interval. With defaults 0.65 and 0.12 and power 2, progress
        /// 0.5 gives 0.5² = 0.25 and 0.65 + (0.12 − 0.65)·0.25 = 0.5175; progress 1 gives 0.12.
        /// </summary>
        private float EvaluateTickInterval(float progress01)
        {
            float acceleratedProgress = Mathf.Pow(
                Mathf.Clamp01(progress01),
                _accelerationPower);

            return Mathf.Lerp(
                _initialTickInterval,
                _finalTickInterval,
                acceleratedProgress);
        }

        private void EnsureInitialized()
        {
            // The duration check also fails after ResetForReuse, which sets it to zero.
            if (!_isInitialized || _soundService == null || _projectileRoot == null || _fuseDuration <= 0.0f)
            {
                throw new InvalidOperationException(
                    "ExplosiveProjectileSoundPresentation2D ещё не инициализирован.");
            }
        }

        /// <summary>
        /// NaN and infinity fail explicitly, since NaN would pass a plain less-or-equal-zero test.
        /// </summary>
        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0.0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и положительным.");
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0.0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
            }
        }
    }
}
