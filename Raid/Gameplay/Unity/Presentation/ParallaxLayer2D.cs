/*
 * Moves a purely visual layer away from a recorded origin in proportion to camera movement.
 * CaptureOrigin must be called before ApplyCameraDelta; otherwise ApplyCameraDelta throws. Each
 * delta is applied from the stored origin, not added to the current position, and the origin's z
 * is kept. For example, a factor of (0.85, 0.85) and a delta of (10, -4) put the layer at origin
 * plus (8.5, -3.4).
 */
using System;
using UnityEngine;

namespace Raid.Gameplay.Unity.Presentation
{
    /// <summary>
    /// Чисто визуальный слой 2.5D-параллакса.
    /// Не является ограничением прохода или коллайдером.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ParallaxLayer2D : MonoBehaviour
    {
        /// <summary>
        /// The factor is per axis. Only NaN and infinity are rejected, so zero, negative and values
        /// above one pass validation.
        /// </summary>
        [SerializeField]
        private Vector2 _cameraFollowFactor = new(0.85f, 0.85f);

        private Vector3 _originWorldPosition;
        /// <summary>
        /// Separates "never captured" from an origin that is really at the world zero point.
        /// </summary>
        private bool _hasOrigin;

        public Vector2 CameraFollowFactor => _cameraFollowFactor;

        /// <summary>
        /// Проверяет визуальную конфигурацию слоя.
        /// </summary>
        public void ValidateConfiguration()
        {
            if (!IsFinite(_cameraFollowFactor))
            {
                throw new InvalidOperationException(
                    $"Parallax layer '{name}' содержит некорректный Camera Follow Factor.");
            }
        }

        internal void CaptureOrigin()
        {
            // Calling this again replaces the origin, so later deltas are measured from the new
            // position.
            _originWorldPosition = transform.position;
            _hasOrigin = true;
        }

        internal void ApplyCameraDelta(Vector2 cameraDelta)
        {
            if (!_hasOrigin)
            {
                throw new InvalidOperationException(
                    $"Parallax layer '{name}' не содержит исходную позицию.");
            }

            // The offset is added to the stored origin, so calling this twice with the same delta
            // gives the same position rather than doubling the offset.
            transform.position =
                _originWorldPosition +
                new Vector3(
                    cameraDelta.x * _cameraFollowFactor.x,
                    cameraDelta.y * _cameraFollowFactor.y,
                    0f);
        }
        
        private static bool IsFinite(Vector2 value)
        {
            return IsFinite(value.x) && IsFinite(value.y);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
