/*
 * Moves this proxy transform to follow a bound player plus an offset toward the mouse cursor
 * within the output camera's viewport, and exposes the proxy as TrackingTarget. Bind validates the
 * scene, camera and serialized settings, checks that the proxy is outside the player's hierarchy,
 * then snaps the proxy onto the player. Each Update then builds a target offset: cursor to
 * viewport, mapped to the range -1 to 1 per axis, then dead zone, then response curve, then scaled
 * by the max offsets and strength. The current offset eases toward that target on unscaled time,
 * and the proxy is placed at the player plus that offset. Before Bind, Update does nothing.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Raid.Gameplay.Unity.Presentation
{
    [DisallowMultipleComponent]
    public sealed class PlayerCameraAimBiasRuntime2D : MonoBehaviour
    {
        [Header("Experiment")]
        [SerializeField] private bool _aimBiasEnabled = true;
        /// <summary>
        /// Scales both axes of the offset. At 0, Update forces the offset to zero, just as when the
        /// bias is disabled.
        /// </summary>
        [SerializeField, Range(0.0f, 1.0f)] private float _biasStrength = 1.0f;

        [Header("Offset")]
        [SerializeField, Min(0.0f)] private float _horizontalMaxOffset = 2.5f;
        [SerializeField, Min(0.0f)] private float _verticalMaxOffset = 1.2f;

        [Header("Input")]
        [SerializeField, Range(0.0f, 0.95f)] private float _viewportDeadZone = 0.18f;
        /// <summary>
        /// Maps input magnitude after the dead zone to an output fraction; with the default keys,
        /// 0.5 gives 0.30 and 1 gives 1. It is evaluated on the absolute value, so both directions
        /// respond the same way.
        /// </summary>
        [SerializeField] private AnimationCurve _responseCurve =
            new AnimationCurve(
                new Keyframe(0.0f, 0.0f),
                new Keyframe(0.25f, 0.08f),
                new Keyframe(0.50f, 0.30f),
                new Keyframe(0.75f, 0.70f),
                new Keyframe(1.0f, 1.0f));

        [Header("Smoothing")]
        [SerializeField, Min(0.0f)] private float _responseSmoothTime = 0.28f;

        private Transform _playerTarget;
        private Camera _outputCamera;

        private Vector2 _currentOffset;
        /// <summary>
        /// Velocity state owned by SmoothDamp. It is zeroed whenever the offset is forced or
        /// snapped, so a later smoothing pass does not resume with stale speed.
        /// </summary>
        private Vector2 _offsetVelocity;
        private bool _isBound;

        public Transform TrackingTarget => transform;
        public bool IsBound => _isBound;
        public Vector2 CurrentOffset => _currentOffset;

        /// <summary>
        /// Checks the scene, enabled state and camera first, then the serialized tuning values. The
        /// Range and Min attributes limit only the inspector, so the bounds are checked again here.
        /// </summary>
        public void ValidateConfiguration(
            UnityEngine.SceneManagement.Scene expectedScene,
            Camera outputCamera)
        {
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException(
                    "Ожидаемая Unity-сцена должна быть валидной.",
                    nameof(expectedScene));
            }

            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "PlayerCameraAimBiasRuntime2D должен принадлежать ожидаемой Unity-сцене.");
            }

            if (!enabled || !gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    "PlayerCameraAimBiasRuntime2D должен быть включён и находиться в активной иерархии.");
            }

            if (outputCamera == null)
            {
                throw new InvalidOperationException(
                    "PlayerCameraAimBiasRuntime2D не получил output Camera.");
            }

            if (outputCamera.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Output Camera Aim Bias должна принадлежать ожидаемой Unity-сцене.");
            }

            EnsureNonNegativeFinite(
                _horizontalMaxOffset,
                nameof(_horizontalMaxOffset));

            EnsureNonNegativeFinite(
                _verticalMaxOffset,
                nameof(_verticalMaxOffset));

            EnsureNonNegativeFinite(
                _responseSmoothTime,
                nameof(_responseSmoothTime));

            if (!IsFinite(_biasStrength) || _biasStrength < 0.0f || _biasStrength > 1.0f)
            {
                throw new InvalidOperationException(
                    "Bias Strength должен находиться в диапазоне [0, 1].");
            }

            // Must stay below 1, or the dead zone remap would divide by zero or by a negative
            // number.
            if (!IsFinite(_viewportDeadZone) || _viewportDeadZone < 0.0f || _viewportDeadZone >= 1.0f)
            {
                throw new InvalidOperationException(
                    "Viewport Dead Zone должен находиться в диапазоне [0, 1).");
            }

            if (_responseCurve == null || _responseCurve.length == 0)
            {
                throw new InvalidOperationException(
                    "Response Curve Aim Bias должна содержать хотя бы один ключ.");
            }

            ValidateResponseCurve();
        }

        /// <summary>
        /// Can be bound only once. The configuration is validated against the proxy's own scene,
        /// and the player must be in that same scene. The proxy may be neither the player's
        /// transform nor any object below it. The offset and velocity reset and the proxy snaps
        /// onto the player, so the first Update starts there rather than at a stale position.
        /// </summary>
        public void Bind(
            Transform playerTarget,
            Camera outputCamera)
        {
            if (_isBound)
            {
                throw new InvalidOperationException(
                    "PlayerCameraAimBiasRuntime2D уже связан с Player.");
            }

            if (playerTarget == null)
            {
                throw new ArgumentNullException(nameof(playerTarget));
            }

            ValidateConfiguration(gameObject.scene, outputCamera);

            if (playerTarget.gameObject.scene != gameObject.scene)
            {
                throw new InvalidOperationException(
                    "Player target Aim Bias должен принадлежать той же Unity-сцене.");
            }

            if (playerTarget == transform ||
                transform.IsChildOf(playerTarget))
            {
                throw new InvalidOperationException(
                    "Camera Aim Bias proxy не должен находиться внутри Player hierarchy.");
            }

            _playerTarget = playerTarget;
            _outputCamera = outputCamera;

            _currentOffset = Vector2.zero;
            _offsetVelocity = Vector2.zero;

            transform.position = _playerTarget.position;
            _isBound = true;
        }

        private void Update()
        {
            if (!_isBound)
            {
                return;
            }

            // A target or camera destroyed after Bind compares equal to null in Unity, and Update
            // throws instead of silently continuing.
            if (_playerTarget == null || _outputCamera == null)
            {
                throw new InvalidOperationException(
                    "Camera Aim Bias потерял связанную scene-local зависимость.");
            }

            Vector2 targetOffset = ResolveTargetOffset();

            // Disabling the bias drops the offset to zero at once; it does not ease back.
            if (!_aimBiasEnabled || _biasStrength <= 0.0f)
            {
                _currentOffset = Vector2.zero;
                _offsetVelocity = Vector2.zero;
            }
            else if (_responseSmoothTime <= 0.0001f)
            {
                _currentOffset = targetOffset;
                _offsetVelocity = Vector2.zero;
            }
            else
            {
                // Unscaled delta time keeps the offset moving even when Time.timeScale is zero or
                // reduced.
                _currentOffset =
                    Vector2.SmoothDamp(
                        current: _currentOffset,
                        target: targetOffset,
                        currentVelocity: ref _offsetVelocity,
                        smoothTime: _responseSmoothTime,
                        maxSpeed: Mathf.Infinity,
                        deltaTime: Time.unscaledDeltaTime);
            }

            Vector3 playerPosition =
                _playerTarget.position;

            // Only x and y are offset; z is copied from the player.
            transform.position =
                new Vector3(
                    playerPosition.x + _currentOffset.x,
                    playerPosition.y + _currentOffset.y,
                    playerPosition.z);
        }

        /// <summary>
        /// Returns zero when the bias is off, there is no mouse, or a screen or viewport coordinate
        /// is not finite, as well as when the cursor is outside the camera.
        /// </summary>
        private Vector2 ResolveTargetOffset()
        {
            if (!_aimBiasEnabled || _biasStrength <= 0.0f)
            {
                return Vector2.zero;
            }

            Mouse mouse = Mouse.current;

            if (mouse == null)
            {
                return Vector2.zero;
            }

            Vector2 mouseScreenPosition =
                mouse.position.ReadValue();

            if (
                !IsFinite(mouseScreenPosition.x) ||
                !IsFinite(mouseScreenPosition.y))
            {
                return Vector2.zero;
            }

            Vector3 viewportPosition =
                _outputCamera.ScreenToViewportPoint(
                    new Vector3(
                        mouseScreenPosition.x,
                        mouseScreenPosition.y,
                        0.0f));

            if (
                !IsFinite(viewportPosition.x) ||
                !IsFinite(viewportPosition.y))
            {
                return Vector2.zero;
            }

            // Если курсор вышел за пределы output-камеры, не выдумываем
            // обратную связь. Просто возвращаем виртуальный прицел к центру.
            if (
                viewportPosition.x < 0.0f ||
                viewportPosition.x > 1.0f ||
                viewportPosition.y < 0.0f ||
                viewportPosition.y > 1.0f)
            {
                return Vector2.zero;
            }

            // Maps the viewport range 0 to 1 onto -1 to 1 with the center at 0; for example, x =
            // 0.8 gives 0.6.
            float signedX =
                (viewportPosition.x - 0.5f) * 2.0f;

            float signedY =
                (viewportPosition.y - 0.5f) * 2.0f;

            // Continuing the example, 0.6 with a dead zone of 0.18 becomes (0.6 − 0.18) / 0.82 ≈
            // 0.512. The curve then maps that value, and the result is multiplied by 2.5 and the
            // strength.
            signedX =
                ApplyDeadZone(
                    signedX,
                    _viewportDeadZone);

            signedY =
                ApplyDeadZone(
                    signedY,
                    _viewportDeadZone);

            signedX =
                ApplyResponseCurve(signedX);

            signedY =
                ApplyResponseCurve(signedY);

            return new Vector2(
                signedX *
                _horizontalMaxOffset *
                _biasStrength,

                signedY *
                _verticalMaxOffset *
                _biasStrength);
        }

        /// <summary>
        /// The curve is evaluated on the magnitude clamped to the range 0 to 1, the result is
        /// clamped to that range too, and then the input's sign is restored. The output therefore
        /// never exceeds 1 in magnitude, whatever keys the curve has.
        /// </summary>
        private float ApplyResponseCurve(float value)
        {
            float absoluteValue =
                Mathf.Clamp01(Mathf.Abs(value));

            float evaluated =
                _responseCurve.Evaluate(absoluteValue);

            evaluated =
                Mathf.Clamp01(evaluated);

            return Mathf.Sign(value) * evaluated;
        }

        /// <summary>
        /// A magnitude at or below the dead zone becomes 0. Above it, the magnitude is linearly
        /// rescaled so the dead-zone edge maps to 0 and 1 maps to 1; for example, 0.59 with a dead
        /// zone of 0.18 gives 0.5. The sign is kept.
        /// </summary>
        private static float ApplyDeadZone(
            float value,
            float deadZone)
        {
            float rawMagnitude =
                Mathf.Abs(value);

            if (rawMagnitude <= deadZone)
            {
                return 0.0f;
            }

            float remappedMagnitude =
                (rawMagnitude - deadZone) /
                (1.0f - deadZone);

            remappedMagnitude =
                Mathf.Clamp01(remappedMagnitude);

            return Mathf.Sign(value) * remappedMagnitude;
        }

        /// <summary>
        /// Only checks that each key's time and value are finite; key order and shape are not
        /// checked.
        /// </summary>
        private void ValidateResponseCurve()
        {
            foreach (Keyframe keyframe in _responseCurve.keys)
            {
                if (
                    !IsFinite(keyframe.time) ||
                    !IsFinite(keyframe.value))
                {
                    throw new InvalidOperationException(
                        "Response Curve Aim Bias содержит неконечный ключ.");
                }
            }
        }

        private static void EnsureNonNegativeFinite(
            float value,
            string parameterName)
        {
            if (!IsFinite(value) || value < 0.0f)
            {
                throw new InvalidOperationException(
                    $"{parameterName} должен быть конечным и неотрицательным.");
            }
        }

        private static bool IsFinite(float value)
        {
            return
                !float.IsNaN(value) &&
                !float.IsInfinity(value);
        }
    }
}
