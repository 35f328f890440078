/*
 * Turns the mouse pointer into a world-space aim target on each call and passes it, with fixed
 * dead zones, to PlayerAimCalculator. If any step fails (no camera or mouse, a non-finite value,
 * or a bad depth), Read returns an observation holding only the previous state. The previous state
 * must be initialized.
 */
using System;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Player;
using Raid.Core.Space;
using Raid.Unity.Space;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Raid.Gameplay.Unity.Input
{
    /// <summary>
    /// Читает положение указателя мыши и переводит его в мировую точку сцены.
    /// </summary>
    /// <remarks>
    /// Экранные координаты указателя переводятся в мировые через выходную камеру,
    /// после чего расчёт прицеливания выполняется независимой логикой.
    ///
    /// Класс намеренно не наследуется от компонента сцены и не содержит поисков объектов:
    /// конкретная камера передаётся при композиции.
    /// </remarks>
    public sealed class UnityMouseAimSource : IPlayerAimSource
    {
        private const float AimDeadZone = 0.02f;
        private const float HorizontalFacingDeadZone = 0.08f;

        private readonly SceneCameraRig _cameraRig;

        public UnityMouseAimSource(SceneCameraRig cameraRig)
        {
            // Rejecting a null rig here lets Read use it without checking.
            _cameraRig = cameraRig ?? throw new ArgumentNullException(nameof(cameraRig));
        }

        public PlayerAimObservation Read(WorldPosition2D playerPosition, AimState2D previousState)
        {
            if (!previousState.IsInitialized)
            {
                throw new ArgumentException(
                    "Предыдущее состояние прицеливания должно быть инициализировано.",
                    nameof(previousState));
            }

            var camera = _cameraRig.OutputCamera;
            var mouse = Mouse.current;
            // Either device can be missing at runtime, so the aim keeps its last state instead of
            // failing.
            if (camera == null || mouse == null)
            {
                return new PlayerAimObservation(previousState);
            }

            var screenPosition = mouse.position.ReadValue();
            if (!IsFinite(screenPosition.x) || !IsFinite(screenPosition.y))
            {
                return new PlayerAimObservation(previousState);
            }

            // The depth is the camera's distance to the z = 0 plane when the camera looks along
            // +z. A camera at z = -10 gives a depth of 10.
            var screenDepth = -camera.transform.position.z;
            // A camera at or past the plane gives zero or a negative depth. An example is z = 2,
            // which gives -2. Such a point lies nearer than the clip plane, so it is not
            // projected.
            if (!IsFinite(screenDepth) || screenDepth < camera.nearClipPlane)
            {
                return new PlayerAimObservation(previousState);
            }

            var worldPoint = camera.ScreenToWorldPoint(
                new Vector3(screenPosition.x, screenPosition.y, screenDepth));
            if (!IsFinite(worldPoint.x) || !IsFinite(worldPoint.y))
            {
                return new PlayerAimObservation(previousState);
            }

            var resolvedTarget = new WorldPosition2D(worldPoint.x, worldPoint.y);
            var state = PlayerAimCalculator.Calculate(
                playerPosition,
                resolvedTarget,
                previousState,
                AimDeadZone,
                HorizontalFacingDeadZone);
            // Only a successful projection also reports the resolved target next to the new state.
            return new PlayerAimObservation(state, resolvedTarget);
        }

        private static bool IsFinite(float value)
        {
            // Rejects NaN and both infinities.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
