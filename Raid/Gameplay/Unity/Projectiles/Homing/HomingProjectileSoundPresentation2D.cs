/*
 * Drives a looping flight sound for a homing projectile through a scene sound service. Initialize
 * validates the setup and stores the service and projectile root. BeginFlight then starts the
 * loop, UpdateFlightPosition moves it to the root's position on each call, and StopFlight releases
 * it. If the service cannot start the loop, or a handle stops being active, the next update tries
 * again while the flight flag is set. ResetForReuse stops the sound and clears the stored
 * references, so Initialize must run again before the next flight.
 */
using System;
using Raid.Application.Audio;
using Raid.Unity.Audio;
using UnityEngine;

namespace Raid.Gameplay.Unity.Projectiles.Homing
{
    [DisallowMultipleComponent]
    public sealed class HomingProjectileSoundPresentation2D : MonoBehaviour
    {
        [Header("Flight")]
        [SerializeField]
        private AudioCueId _flightLoopCue;

        private ISceneSoundService _soundService;
        private Transform _projectileRoot;
        private ISceneSoundLoopHandle _flightLoop;
        private bool _isInitialized;
        /// <summary>
        /// Records that flight sound was requested, separately from whether a loop handle currently
        /// exists.
        /// </summary>
        private bool _isFlying;

        public void ValidateConfiguration(Transform projectileRoot)
        {
            if (projectileRoot == null)
                throw new ArgumentNullException(nameof(projectileRoot));

            if (transform != projectileRoot
                && !transform.IsChildOf(projectileRoot))
                throw new InvalidOperationException(
                    "HomingProjectileSoundPresentation2D должен находиться " +
                    "на projectile root или в его дочерней иерархии.");

            if (!enabled)
                throw new InvalidOperationException(
                    "HomingProjectileSoundPresentation2D должен быть включён.");

            // Only activeSelf is checked, so this passes even while a parent object is inactive.
            if (!gameObject.activeSelf)
                throw new InvalidOperationException(
                    "HomingProjectileSoundPresentation2D должен находиться " +
                    "на активном GameObject.");

            if (_flightLoopCue == AudioCueId.None)
                throw new InvalidOperationException(
                    "HomingProjectileSoundPresentation2D не содержит " +
                    "Flight Loop Cue.");
        }

        public void Initialize(
            ISceneSoundService soundService,
            Transform projectileRoot)
        {
            if (_isInitialized)
                throw new InvalidOperationException(
                    "HomingProjectileSoundPresentation2D уже инициализирован.");

            // Runs before any field is assigned, so a failed validation leaves the component
            // uninitialized.
            ValidateConfiguration(projectileRoot);

            _soundService = soundService
                            ?? throw new ArgumentNullException(
                                nameof(soundService));

            _projectileRoot = projectileRoot;
            _isInitialized = true;
        }

        public void BeginFlight()
        {
            EnsureInitialized();

            if (_isFlying)
                throw new InvalidOperationException(
                    "Flight sound уже запущен.");

            _isFlying = true;
            EnsureFlightLoop();
        }

        public void UpdateFlightPosition()
        {
            EnsureInitialized();

            if (!_isFlying)
                return;

            EnsureFlightLoop();

            // The handle can still be missing here when the service declined to start the loop.
            if (_flightLoop == null || !_flightLoop.IsActive)
                return;

            _flightLoop.SetWorldPosition(_projectileRoot.position);
        }

        /// <summary>
        /// Needs no initialization and can run repeatedly, which lets OnDisable and OnDestroy call
        /// it at any point in the component's life.
        /// </summary>
        public void StopFlight()
        {
            _isFlying = false;
            ReleaseFlightLoop();
        }

        public void ResetForReuse()
        {
            StopFlight();
            _soundService = null;
            _projectileRoot = null;
            _isInitialized = false;
        }

        private void EnsureFlightLoop()
        {
            // A handle that is no longer active is disposed and dropped, so a new loop can be
            // requested below.
            if (_flightLoop != null && !_flightLoop.IsActive)
            {
                _flightLoop.Dispose();
                _flightLoop = null;
            }

            if (_flightLoop != null)
                return;

            if (!_soundService.TryPlayLoopAt(
                    _flightLoopCue,
                    _projectileRoot.position,
                    out var handle))
                return;

            _flightLoop = handle;
        }

        private void ReleaseFlightLoop()
        {
            var handle = _flightLoop;
            // The field is cleared before Dispose so the component never holds a disposed handle,
            // even if Dispose throws.
            _flightLoop = null;

            if (handle == null)
                return;

            handle.Dispose();
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized
                || _soundService == null
                || _projectileRoot == null)
                throw new InvalidOperationException(
                    "HomingProjectileSoundPresentation2D ещё не инициализирован.");
        }

        private void OnDisable()
        {
            StopFlight();
        }

        private void OnDestroy()
        {
            StopFlight();
        }
    }
}
