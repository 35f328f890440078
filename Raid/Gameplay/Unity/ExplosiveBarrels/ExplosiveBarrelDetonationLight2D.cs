/*
 * A flash of light for an explosive barrel, driven by polling rather than events. Each Update
 * reads the linked barrel's HasDetonationStarted flag. On the first frame it sees true, a point
 * Light2D is switched on and its intensity follows a curve over _duration seconds: it eases up
 * from zero to a peak, eases back down to zero, and then the light is disabled. If the flag turns
 * false again, tracking resets so that a later detonation flashes again. Awake validates the setup
 * and starts with the light off, and OnDisable switches the light off.
 */
using System;
using Raid.Gameplay.Unity.SceneObjects;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Raid.Gameplay.Unity.ExplosiveBarrels
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Light2D))]
    public sealed class ExplosiveBarrelDetonationLight2D : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private ExplosiveBarrelRuntime2D _barrelRuntime;
        [SerializeField] private Light2D _flashLight;

        [Header("Light")]
        [SerializeField, Min(0f)] private float _lightPeakIntensity = 4f;
        /// <summary>
        /// The Range attributes only limit the Inspector, and their ranges overlap, so a peak of
        /// 0.45 with an end of 0.10 can be entered there. ValidateConfiguration rejects such a pair
        /// at runtime.
        /// </summary>
        [SerializeField, Range(0.01f, 0.45f)] private float _lightPeakProgress = 0.08f;
        [SerializeField, Range(0.10f, 0.90f)] private float _lightEndProgress = 0.42f;
        [SerializeField, Range(0f, 1f)] private float _lightInnerRadiusRatio = 0.18f;

        [Header("Timing")]
        [SerializeField, Min(0.01f)] private float _duration = 0.35f;

        /// <summary>
        /// Seconds since the flash began. Tick clamps it to _duration, so it never goes past it.
        /// </summary>
        private float _elapsedTime;
        /// <summary>
        /// Holds whether the current detonation has already been seen, so the flash starts once per
        /// detonation even though HasDetonationStarted stays true for many frames.
        /// </summary>
        private bool _hasObservedDetonation;
        private bool _isPlaying;

        /// <summary>
        /// Runs in Awake, and can also be called from outside. It requires the Light2D on this same
        /// GameObject, this component inside the barrel's hierarchy, a Point light, and a positive
        /// finite outer radius.
        /// </summary>
        public void ValidateConfiguration()
        {
            if (_barrelRuntime == null)
                throw new InvalidOperationException(
                    "ExplosiveBarrelDetonationLight2D не содержит barrel runtime.");

            if (_flashLight == null)
                throw new InvalidOperationException(
                    "ExplosiveBarrelDetonationLight2D не содержит Light2D.");

            if (_flashLight.transform != transform)
                throw new InvalidOperationException(
                    "Light2D explosive barrel должен находиться на том же GameObject, " +
                    "что и light presentation.");

            if (transform != _barrelRuntime.transform &&
                !transform.IsChildOf(_barrelRuntime.transform))
                throw new InvalidOperationException(
                    "Light presentation explosive barrel должен находиться внутри hierarchy связанной бочки.");

            if (_flashLight.lightType != Light2D.LightType.Point)
                throw new InvalidOperationException(
                    "Explosive barrel Light2D должен иметь тип Point.");

            EnsurePositiveFinite(_duration, nameof(_duration));
            EnsureNonNegativeFinite(_lightPeakIntensity, nameof(_lightPeakIntensity));

            // The timeline must satisfy 0 < peak < end ≤ 1. For example, a peak of 0.3 with an end
            // of 0.2 throws here.
            if (_lightPeakProgress <= 0f || _lightPeakProgress >= _lightEndProgress)
                throw new InvalidOperationException(
                    "Light Peak Progress должен быть больше 0 и меньше Light End Progress.");

            if (_lightEndProgress > 1f)
                throw new InvalidOperationException(
                    "Light End Progress не может быть больше 1.");

            if (_lightInnerRadiusRatio < 0f || _lightInnerRadiusRatio > 1f)
                throw new InvalidOperationException(
                    "Light Inner Radius Ratio должен находиться в диапазоне [0, 1].");

            EnsurePositiveFinite(
                _flashLight.pointLightOuterRadius,
                "Point Light Outer Radius");
        }

        private void Awake()
        {
            ValidateConfiguration();

            _hasObservedDetonation = false;
            // The light starts disabled with zero intensity until a detonation is observed.
            ResetLight();
        }

        private void Update()
        {
            // While no detonation is active, the observed flag is cleared and any running flash is
            // cut off, so a barrel that is bound again can flash again.
            if (!_barrelRuntime.HasDetonationStarted)
            {
                _hasObservedDetonation = false;
                if (_isPlaying)
                    ResetLight();

                return;
            }

            if (!_hasObservedDetonation)
            {
                _hasObservedDetonation = true;
                // BeginFlash applies progress 0 and returns, so time only starts counting on the
                // next frame; the detonation frame's delta is not added.
                BeginFlash();
                return;
            }

            if (!_isPlaying)
                return;

            Tick(Time.deltaTime);
        }

        private void OnDisable()
        {
            ResetLight();
        }

        private void BeginFlash()
        {
            float outerRadius = _flashLight.pointLightOuterRadius;
            // The inner radius is derived from the current outer radius on each flash. For
            // example, an outer radius of 5 with a ratio of 0.18 gives an inner radius of 0.9.
            _flashLight.pointLightInnerRadius = outerRadius * _lightInnerRadiusRatio;

            _elapsedTime = 0f;
            _isPlaying = true;

            _flashLight.intensity = 0f;
            _flashLight.enabled = true;

            ApplyLightProgress(0f);
        }

        private void Tick(float deltaTime)
        {
            EnsureNonNegativeFinite(deltaTime, nameof(deltaTime));

            // The elapsed time is clamped, so progress reaches exactly 1 on the last tick. The
            // light then stays enabled at zero intensity from _lightEndProgress until _duration,
            // and Complete switches it off at that point.
            _elapsedTime = Mathf.Min(_duration, _elapsedTime + deltaTime);

            float progress = _elapsedTime / _duration;
            ApplyLightProgress(progress);

            if (_elapsedTime < _duration)
                return;

            Complete();
        }

        private void Complete()
        {
            _elapsedTime = _duration;
            _isPlaying = false;
            _flashLight.intensity = 0f;
            _flashLight.enabled = false;
        }

        private void ResetLight()
        {
            _elapsedTime = 0f;
            _isPlaying = false;

            // ResetLight can run from OnDisable even when the component failed validation in
            // Awake, so a missing light is tolerated here.
            if (_flashLight == null)
                return;

            _flashLight.intensity = 0f;
            _flashLight.enabled = false;
        }

        /// <summary>
        /// With the defaults (peak intensity 4, peak progress 0.08, end progress 0.42), progress
        /// 0.04 normalizes to 0.5 and SmoothStep gives an intensity of 2. Progress 0.25 normalizes
        /// to (0.25-0.08)/0.34 = 0.5, so Lerp from 4 to 0 gives 2. Any progress from 0.42 on gives
        /// 0.
        /// </summary>
        private void ApplyLightProgress(float progress)
        {
            float intensity;

            if (progress <= _lightPeakProgress)
            {
                // Division by zero cannot happen here, because validation requires
                // _lightPeakProgress to be greater than 0.
                float normalized = progress / _lightPeakProgress;
                intensity = Mathf.SmoothStep(0f, _lightPeakIntensity, normalized);
            }
            else if (progress < _lightEndProgress)
            {
                float normalized =
                    (progress - _lightPeakProgress) /
                    (_lightEndProgress - _lightPeakProgress);

                intensity = Mathf.Lerp(
                    _lightPeakIntensity,
                    0f,
                    Mathf.SmoothStep(0f, 1f, normalized));
            }
            else
            {
                intensity = 0f;
            }

            _flashLight.intensity = intensity;
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f)
                throw new InvalidOperationException(
                    $"{parameterName} должен быть конечным и положительным.");
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
                throw new InvalidOperationException(
                    $"{parameterName} должен быть конечным и неотрицательным.");
        }
    }
}
