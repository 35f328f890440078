/*
 * Offsets 2D parallax layers by how far the scene camera rig's output camera has moved since the
 * first camera update this service handled. The constructor copies the layer list and rejects null
 * entries. Initialize captures each layer's origin and subscribes to Cinemachine's camera-updated
 * event, and Dispose unsubscribes. Each event is filtered down to the brain driving the rig's
 * output camera, and only while the rig owns that output, before the offset is passed to every
 * active layer.
 */
using System;
using System.Collections.Generic;
using Raid.Unity.Space;
using Unity.Cinemachine;
using UnityEngine;

namespace Raid.Gameplay.Unity.Presentation
{
    /// <summary>
    /// Применяет parallax после кадра Cinemachine, чтобы дельта камеры
    /// рассчитывалась по финальному положению, а не по начальному.
    /// </summary>
    public sealed class SceneParallaxService : IDisposable
    {
        private readonly SceneCameraRig _cameraRig;
        /// <summary>
        /// Private copy of the layers, so later changes to the caller's list do not reach this
        /// service.
        /// </summary>
        private readonly ParallaxLayer2D[] _layers;
        /// <summary>
        /// Camera x/y from the first accepted update; every later offset is measured from this
        /// point.
        /// </summary>
        private Vector2 _cameraOrigin;
        private bool _hasCameraOrigin;
        private bool _isInitialized;
        /// <summary>
        /// Set only when the listener was actually added, so Dispose removes it once and skips
        /// removal when there are no layers.
        /// </summary>
        private bool _isSubscribed;
        private bool _isDisposed;

        public SceneParallaxService(
            SceneCameraRig cameraRig,
            IReadOnlyList<ParallaxLayer2D> layers)
        {
            _cameraRig = cameraRig ?? throw new ArgumentNullException(nameof(cameraRig));

            if (layers == null)
            {
                throw new ArgumentNullException(nameof(layers));
            }

            _layers = new ParallaxLayer2D[layers.Count];

            for (int i = 0; i < layers.Count; i++)
            {
                ParallaxLayer2D layer = layers[i];

                if (layer == null)
                {
                    throw new ArgumentException(
                        "Список parallax layers не должен содержать null.",
                        nameof(layers));
                }

                _layers[i] = layer;
            }
        }

        public void Initialize()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(SceneParallaxService));
            }

            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    "Scene parallax service уже инициализирован.");
            }

            _isInitialized = true;

            // With no layers the service is marked initialized but never subscribes, so no events
            // are handled.
            if (_layers.Length == 0)
            {
                return;
            }

            for (int i = 0; i < _layers.Length; i++)
            {
                _layers[i].CaptureOrigin();
            }

            // Событие срабатывает для каждого Cinemachine Brain после обновления
            // его выходной камеры; фильтрация по brain/output ниже.
            CinemachineCore.CameraUpdatedEvent.AddListener(OnCameraUpdated);
            _isSubscribed = true;
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            if (_isSubscribed)
            {
                CinemachineCore.CameraUpdatedEvent.RemoveListener(OnCameraUpdated);
                _isSubscribed = false;
            }

            // Clears the stored origin along with the subscription.
            _hasCameraOrigin = false;
        }

        private void OnCameraUpdated(CinemachineBrain brain)
        {
            if (_isDisposed ||
                !_isInitialized ||
                brain == null ||
                !_cameraRig.OwnsOutput)
            {
                return;
            }

            Camera outputCamera = _cameraRig.OutputCamera;

            // Updates from brains that drive other cameras are ignored.
            if (outputCamera == null || brain.OutputCamera != outputCamera)
            {
                return;
            }

            Vector3 position = outputCamera.transform.position;
            Vector2 currentOrigin = new Vector2(position.x, position.y);

            // Первый обработанный кадр задаёт нулевое смещение parallax.
            if (!_hasCameraOrigin)
            {
                _cameraOrigin = currentOrigin;
                _hasCameraOrigin = true;
                return;
            }

            // The offset is cumulative, not per frame: a camera first seen at (3, 1) and now at
            // (5, 1) passes (2, 0) to every layer.
            Vector2 cameraDelta = currentOrigin - _cameraOrigin;

            for (int i = 0; i < _layers.Length; i++)
            {
                ParallaxLayer2D layer = _layers[i];

                // Unity's null check also skips layers whose objects were destroyed, and inactive
                // or disabled layers are skipped too.
                if (layer == null || !layer.isActiveAndEnabled)
                {
                    continue;
                }

                layer.ApplyCameraDelta(cameraDelta);
            }
        }
    }
}
