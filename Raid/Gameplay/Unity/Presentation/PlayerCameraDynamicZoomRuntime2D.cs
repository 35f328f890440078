/*
 * Widens the orthographic size of the Cinemachine camera on this object as a threat influence
 * value rises, and eases it back as the influence falls. Awake looks up an optional
 * CinemachineConfiner2D and records the camera's current lens size as the base. Each Update maps
 * the influence through a start/full window and a response curve to a target between the base and
 * the base plus the maximum zoom-out. It smooths toward that target in unscaled time and writes
 * the lens only when the value has really changed. ValidateConfiguration is a separate check that
 * throws on bad setup and forces base capture if Awake could not do it; disabling the component
 * snaps the lens straight back to the base.
 */
using System;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Gameplay.Unity.Presentation
{
    /// <summary>
    /// Ограниченно меняет фактический Orthographic Size Cinemachine Camera
    /// по влиянию угрозы, которое даёт PlayerCameraThreatBiasRuntime2D.
    /// Это Presentation-only эксперимент.
    ///
    /// Компонент размещается на том же GameObject, что и
    /// CinemachineCamera, и читает PlayerCameraThreatBiasRuntime2D.
    /// Базовый lens захватывается из serialized scene state в Awake.
    /// </summary>
    [DefaultExecutionOrder(200)]
    [DisallowMultipleComponent]
    public sealed class PlayerCameraDynamicZoomRuntime2D : MonoBehaviour
    {
        /// <summary>
        /// Tolerance shared by three checks: a smoothing time at or below it counts as instant, a
        /// size within it counts as having reached its target, and a lens change within it is
        /// skipped as redundant.
        /// </summary>
        private const float SizeEpsilon = 0.0001f;

        /// <summary>
        /// When false, Update still runs but targets the base size, so switching the experiment off
        /// at runtime eases the camera back instead of freezing it zoomed out.
        /// </summary>
        [Header("Experiment")]
        [SerializeField]
        private bool _dynamicZoomEnabled = true;

        [Header("References")]
        [SerializeField]
        private CinemachineCamera _gameplayCamera;

        [SerializeField]
        private PlayerCameraThreatBiasRuntime2D _threatBias;

        /// <summary>
        /// World units added on top of the captured base size at full threat; every computed size
        /// is clamped into [base, base + this].
        /// </summary>
        [Header("Zoom")]
        [SerializeField]
        [Min(0.0f)]
        private float _maximumZoomOut = 1.0f;

        /// <summary>
        /// Influence at or below this keeps the base size; together with _zoomFullInfluence it
        /// bounds the window that is rescaled to 0..1 before the curve is sampled.
        /// </summary>
        [Header("Threat Influence")]
        [SerializeField]
        [Range(0.0f, 1.0f)]
        private float _zoomStartInfluence = 0.15f;

        /// <summary>
        /// Influence at or above this gives the full zoom-out without sampling the curve;
        /// validation requires it to be strictly greater than the start value.
        /// </summary>
        [SerializeField]
        [Range(0.0f, 1.0f)]
        private float _zoomFullInfluence = 0.85f;

        /// <summary>
        /// Maps normalized influence (0..1) to a zoom fraction; its output is clamped to 0..1, so
        /// keys outside that range only flatten the response at the ends.
        /// </summary>
        [SerializeField]
        private AnimationCurve _responseCurve = new AnimationCurve(
            new Keyframe(0.0f, 0.0f),
            new Keyframe(0.35f, 0.12f),
            new Keyframe(0.70f, 0.55f),
            new Keyframe(1.0f, 1.0f));

        /// <summary>
        /// SmoothDamp time used while the target is larger than the current size, i.e. while
        /// zooming out.
        /// </summary>
        [Header("Smoothing")]
        [SerializeField]
        [Min(0.0f)]
        private float _zoomOutSmoothTime = 0.35f;

        /// <summary>
        /// SmoothDamp time used while shrinking back toward the base, including when the target
        /// equals the current size.
        /// </summary>
        [SerializeField]
        [Min(0.0f)]
        private float _zoomReturnSmoothTime = 0.55f;

        /// <summary>
        /// Optional; when present it is notified after every lens write, because the area it
        /// confines to depends on the lens size.
        /// </summary>
        private CinemachineConfiner2D _gameplayConfiner;
        /// <summary>
        /// Lens size read when the base was captured; every target is measured from it, and
        /// ResetToBaseImmediately returns to it.
        /// </summary>
        private float _baseOrthographicSize;
        private float _currentOrthographicSize;
        /// <summary>
        /// Size most recently written to the lens; compared with the current and base sizes so the
        /// same value is not written again every frame.
        /// </summary>
        private float _lastAppliedOrthographicSize;
        /// <summary>
        /// Velocity state that SmoothDamp carries between frames; it is zeroed whenever the size
        /// snaps, so the next move starts from rest.
        /// </summary>
        private float _zoomVelocity;
        /// <summary>
        /// Stays false until a finite, positive lens size has been read; Update and OnDisable do
        /// nothing before that.
        /// </summary>
        private bool _hasCapturedBaseLens;

        public float BaseOrthographicSize => _baseOrthographicSize;

        public float CurrentOrthographicSize => _currentOrthographicSize;

        /// <summary>
        /// Checks run in a fixed order and the first failure throws: scene and activity, camera
        /// presence and placement on this object, the confiner being enabled if one exists, the
        /// threat bias and its scene, then numeric ranges and the curve. A successful call ends
        /// with the base lens captured, so Update will drive the lens from then on.
        /// </summary>
        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (expectedScene.IsValid() == false)
            {
                throw new ArgumentException(
                    "Ожидаемая Unity-сцена должна быть валидной.",
                    nameof(expectedScene));
            }

            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "PlayerCameraDynamicZoomRuntime2D должен принадлежать ожидаемой Unity-сцене.");
            }

            if (enabled == false || gameObject.activeInHierarchy == false)
            {
                throw new InvalidOperationException(
                    "PlayerCameraDynamicZoomRuntime2D должен быть включён и находиться в активной иерархии.");
            }

            if (_gameplayCamera == null)
            {
                throw new InvalidOperationException(
                    "Dynamic Zoom не содержит Cinemachine gameplay camera.");
            }

            if (_gameplayCamera.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Gameplay camera Dynamic Zoom должна принадлежать ожидаемой Unity-сцене.");
            }

            if (_gameplayCamera.gameObject != gameObject)
            {
                throw new InvalidOperationException(
                    "PlayerCameraDynamicZoomRuntime2D должен находиться на том же GameObject, что и Cinemachine gameplay camera.");
            }

            // Resolved again so the check looks at the confiner of the camera assigned now, not
            // only the one seen in Awake.
            ResolveGameplayConfiner();

            // A missing confiner is allowed; only one that exists but is disabled is rejected.
            if (_gameplayConfiner != null && _gameplayConfiner.enabled == false)
            {
                throw new InvalidOperationException(
                    "Найденный CinemachineConfiner2D gameplay-камеры должен быть включён.");
            }

            if (_threatBias == null)
            {
                throw new InvalidOperationException(
                    "Dynamic Zoom не содержит Threat Bias.");
            }

            if (_threatBias.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Threat Bias Dynamic Zoom должен принадлежать ожидаемой Unity-сцене.");
            }

            EnsureNonNegativeFinite(
                _maximumZoomOut,
                nameof(_maximumZoomOut));

            if (IsFinite(_zoomStartInfluence) == false
                || _zoomStartInfluence < 0.0f
                || _zoomStartInfluence > 1.0f)
            {
                throw new InvalidOperationException(
                    "Zoom Start Influence должен находиться в диапазоне [0, 1].");
            }

            if (IsFinite(_zoomFullInfluence) == false
                || _zoomFullInfluence < 0.0f
                || _zoomFullInfluence > 1.0f)
            {
                throw new InvalidOperationException(
                    "Zoom Full Influence должен находиться в диапазоне [0, 1].");
            }

            if (_zoomFullInfluence <= _zoomStartInfluence)
            {
                throw new InvalidOperationException(
                    "Zoom Full Influence должен быть больше Zoom Start Influence.");
            }

            EnsureNonNegativeFinite(
                _zoomOutSmoothTime,
                nameof(_zoomOutSmoothTime));

            EnsureNonNegativeFinite(
                _zoomReturnSmoothTime,
                nameof(_zoomReturnSmoothTime));

            if (_responseCurve == null || _responseCurve.length == 0)
            {
                throw new InvalidOperationException(
                    "Dynamic Zoom Response Curve должна содержать хотя бы один ключ.");
            }

            // Rejects any key whose time or value is NaN or infinite.
            ValidateResponseCurve();
            // Retries the capture if Awake could not read a finite, positive size, and throws if
            // it still fails.
            EnsureBaseLensCaptured();
        }

        private void Awake()
        {
            ResolveGameplayConfiner();
            // If the size is not yet finite and positive, capture stays pending and Update does
            // nothing until ValidateConfiguration captures it.
            TryCaptureBaseLens();
        }

        private void Update()
        {
            if (_hasCapturedBaseLens == false)
            {
                return;
            }

            // Both branches go through the same smoothing, so a disabled experiment returns to the
            // base at the return smooth time.
            float targetSize = _dynamicZoomEnabled
                ? ResolveTargetOrthographicSize()
                : _baseOrthographicSize;

            UpdateCurrentSize(targetSize);
            ApplyCurrentLensIfNeeded();
        }

        private void OnDisable()
        {
            if (_hasCapturedBaseLens == false)
            {
                return;
            }

            // Skips smoothing so a disabled component never leaves the camera zoomed out; on
            // re-enable, Update resumes from the base with zero velocity.
            ResetToBaseImmediately();
        }

        /// <summary>
        /// Example with base 5, maximum zoom-out 1, start 0.15 and full 0.85: influence 0.1 gives 5
        /// and 0.9 gives 6. An influence of 0.5 normalizes to (0.5 − 0.15) / 0.7 = 0.5, and if the
        /// curve returns 0.3 there, the target is 5 + 1 × 0.3 = 5.3.
        /// </summary>
        private float ResolveTargetOrthographicSize()
        {
            // Clamped so that values outside 0..1 act like 0 or 1.
            float rawInfluence = Mathf.Clamp01(_threatBias.CurrentThreatInfluence);

            if (rawInfluence <= _zoomStartInfluence)
            {
                return _baseOrthographicSize;
            }

            if (rawInfluence >= _zoomFullInfluence)
            {
                return _baseOrthographicSize + _maximumZoomOut;
            }

            float normalizedInfluence = Mathf.InverseLerp(
                _zoomStartInfluence,
                _zoomFullInfluence,
                rawInfluence);

            float curveValue = Mathf.Clamp01(
                _responseCurve.Evaluate(normalizedInfluence));

            return _baseOrthographicSize + _maximumZoomOut * curveValue;
        }

        private void UpdateCurrentSize(float targetSize)
        {
            // Clamped again here because this method is also fed the base target directly when the
            // experiment is off.
            targetSize = Mathf.Clamp(
                targetSize,
                _baseOrthographicSize,
                _baseOrthographicSize + _maximumZoomOut);

            // The direction of travel picks the smooth time; growing uses the zoom-out time and
            // anything else uses the return time.
            bool isZoomingOut = targetSize > _currentOrthographicSize;

            float smoothTime = isZoomingOut
                ? _zoomOutSmoothTime
                : _zoomReturnSmoothTime;

            if (smoothTime <= SizeEpsilon)
            {
                _currentOrthographicSize = targetSize;
                _zoomVelocity = 0.0f;
                return;
            }

            // Unscaled delta time keeps the zoom moving when Time.timeScale is zero or reduced.
            _currentOrthographicSize = Mathf.SmoothDamp(
                _currentOrthographicSize,
                targetSize,
                ref _zoomVelocity,
                smoothTime,
                float.PositiveInfinity,
                Time.unscaledDeltaTime);

            // SmoothDamp can slightly overshoot its target, so the result is clamped back into the
            // allowed range.
            _currentOrthographicSize = Mathf.Clamp(
                _currentOrthographicSize,
                _baseOrthographicSize,
                _baseOrthographicSize + _maximumZoomOut);

            // Still away from the target: the velocity is kept for the next frame.
            if (Mathf.Abs(_currentOrthographicSize - targetSize)
                > SizeEpsilon)
            {
                return;
            }

            // Snaps exactly onto the target once within the epsilon, so ApplyCurrentLensIfNeeded
            // stops writing on later frames.
            _currentOrthographicSize = targetSize;
            _zoomVelocity = 0.0f;
        }

        private void ApplyCurrentLensIfNeeded()
        {
            if (Mathf.Abs(
                    _currentOrthographicSize
                    - _lastAppliedOrthographicSize)
                <= SizeEpsilon)
            {
                return;
            }

            ApplyLens(_currentOrthographicSize);
        }

        private void ResetToBaseImmediately()
        {
            _currentOrthographicSize = _baseOrthographicSize;
            _zoomVelocity = 0.0f;

            // The lens already sits at the base, so no write and no confiner notification are
            // needed.
            if (Mathf.Abs(
                    _lastAppliedOrthographicSize
                    - _baseOrthographicSize)
                <= SizeEpsilon)
            {
                return;
            }

            ApplyLens(_baseOrthographicSize);
        }

        private void ApplyLens(float orthographicSize)
        {
            // Throws InvalidOperationException instead of writing a non-finite or non-positive
            // size to the lens.
            EnsurePositiveFinite(
                orthographicSize,
                nameof(orthographicSize));

            _gameplayCamera.Lens.OrthographicSize = orthographicSize;
            _lastAppliedOrthographicSize = orthographicSize;

            if (_gameplayConfiner != null)
            {
                // Called after the write so the confiner drops lens data cached for the previous
                // size.
                _gameplayConfiner.InvalidateLensCache();
            }
        }

        /// <summary>
        /// Clears the reference when no camera is assigned, so ApplyLens cannot notify a confiner
        /// from an earlier camera.
        /// </summary>
        private void ResolveGameplayConfiner()
        {
            if (_gameplayCamera == null)
            {
                _gameplayConfiner = null;
                return;
            }

            _gameplayConfiner = _gameplayCamera
                .GetComponent<CinemachineConfiner2D>();
        }

        private void EnsureBaseLensCaptured()
        {
            if (_hasCapturedBaseLens)
            {
                return;
            }

            if (TryCaptureBaseLens() == false)
            {
                throw new InvalidOperationException(
                    "Dynamic Zoom не смог получить базовый Orthographic Size gameplay-камеры.");
            }
        }

        /// <summary>
        /// Sets base, current and last-applied to the same read value and zeroes velocity, so the
        /// first Update sees no difference and writes nothing.
        /// </summary>
        private bool TryCaptureBaseLens()
        {
            if (_gameplayCamera == null)
            {
                return false;
            }

            float orthographicSize = _gameplayCamera.Lens.OrthographicSize;

            if (IsFinite(orthographicSize) == false
                || orthographicSize <= 0.0f)
            {
                return false;
            }

            _baseOrthographicSize = orthographicSize;
            _currentOrthographicSize = orthographicSize;
            _lastAppliedOrthographicSize = orthographicSize;
            _zoomVelocity = 0.0f;
            _hasCapturedBaseLens = true;

            return true;
        }

        private void ValidateResponseCurve()
        {
            foreach (Keyframe keyframe in _responseCurve.keys)
            {
                if (IsFinite(keyframe.time) == false
                    || IsFinite(keyframe.value) == false)
                {
                    throw new InvalidOperationException(
                        "Dynamic Zoom Response Curve содержит неконечный ключ.");
                }
            }
        }

        private static void EnsurePositiveFinite(
            float value,
            string parameterName)
        {
            if (IsFinite(value) == false || value <= 0.0f)
            {
                throw new InvalidOperationException(
                    $"{parameterName} должен быть конечным и положительным.");
            }
        }

        private static void EnsureNonNegativeFinite(
            float value,
            string parameterName)
        {
            if (IsFinite(value) == false || value < 0.0f)
            {
                throw new InvalidOperationException(
                    $"{parameterName} должен быть конечным и неотрицательным.");
            }
        }

        private static bool IsFinite(float value)
        {
            return float.IsNaN(value) == false
                && float.IsInfinity(value) == false;
        }
    }
}
