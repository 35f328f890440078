/*
 * Drives the weight of a global URP Volume from the player laser's phase, so its vignette fades in
 * during Preparing and Active and fades out in every other phase. ApplyLaserFrame and
 * ApplyInactive set a 0 or 1 target on a PlayerLaserSlowScreenFxTransition, Update advances it
 * each frame with Time.unscaledDeltaTime, and every change is written to Volume.weight. Enabling
 * or disabling the component resets the weight to 0. ValidateConfiguration checks the scene setup
 * the weight relies on and throws on the first mismatch.
 */
using System;
using Raid.Gameplay.Weapons.PlayerLaser;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Raid.Gameplay.Unity.Presentation
{
    /// <summary>
    /// Управляет постоянным URP Volume-override слоем Unscaled Inner Vignette Pulse для рабочего Laser Slow.
    /// Компонент контролируемо управляет эксклюзивную ссылку Volume.weight; ошибка authored
    /// структуры приводит к exception и не создаёт fallback-runtime или воздействия
    /// на Volume без ownership. Profile и компонент остаются authored-data Scene-bound ассетами.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Volume))]
    public sealed class PlayerLaserSlowScreenFxRuntime2D : MonoBehaviour
    {
        /// <summary>
        /// Owns the start, target and current weights; this component only reads CurrentWeight
        /// back.
        /// </summary>
        private readonly PlayerLaserSlowScreenFxTransition _transition = new();

        /// <summary>
        /// Must be on this same GameObject; validation rejects any other.
        /// </summary>
        [SerializeField]
        private Volume _volume;

        /// <summary>
        /// Текущий presentation-only Vignette weight.
        /// </summary>
        public float CurrentWeight => _transition.CurrentWeight;

        /// <summary>
        /// Валидирует явное authored Scene contract Laser Slow Volume.
        /// </summary>
        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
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
                    "PlayerLaserSlowScreenFxRuntime2D должен принадлежать ожидаемой Unity-сцене.");
            }

            if (!enabled || !gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    "PlayerLaserSlowScreenFxRuntime2D должен быть включён и находиться в активной иерархии.");
            }

            if (_volume == null)
            {
                throw new InvalidOperationException(
                    "PlayerLaserSlowScreenFxRuntime2D не содержит ссылку на Volume.");
            }

            if (_volume.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Laser Slow Volume должен принадлежать ожидаемой Unity-сцене.");
            }

            // Comparing transforms is how validation checks that the Volume shares this
            // GameObject.
            if (_volume.transform != transform)
            {
                throw new InvalidOperationException(
                    "Laser Slow Volume должен находиться на том же GameObject, что и runtime.");
            }

            if (!_volume.enabled || !_volume.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    "Laser Slow Volume должен быть включён и находиться в активной иерархии.");
            }

            if (!_volume.isGlobal)
            {
                throw new InvalidOperationException(
                    "Laser Slow Volume должен быть Global.");
            }

            // Only a positive priority is required; no other Volume is compared.
            if (_volume.priority <= 0f)
            {
                throw new InvalidOperationException(
                    "Laser Slow Volume должен иметь priority выше базового gameplay Volume.");
            }

            if (_volume.sharedProfile == null)
            {
                throw new InvalidOperationException(
                    "Laser Slow Volume не содержит Volume Profile.");
            }

            // The authored weight must be 0 because this component writes the weight and starts it
            // from 0.
            if (!Mathf.Approximately(_volume.weight, 0f))
            {
                throw new InvalidOperationException(
                    "Authored Weight Laser Slow Volume должен быть равен 0.");
            }

            if (!_volume.sharedProfile.TryGet(out Vignette vignette))
            {
                throw new InvalidOperationException(
                    "Laser Slow Volume Profile не содержит Vignette.");
            }

            if (!vignette.active)
            {
                throw new InvalidOperationException(
                    "Laser Slow Vignette должен быть активен.");
            }

            // Without the intensity override, the Volume's weight has no vignette intensity to
            // blend.
            if (!vignette.intensity.overrideState)
            {
                throw new InvalidOperationException(
                    "Intensity Laser Slow Vignette должен иметь активный Override.");
            }
        }

        /// <summary>
        /// Применяет typed Laser frame и меняет только целевой Fx-вес.
        /// </summary>
        public void ApplyLaserFrame(in PlayerLaserWeaponFrame laserFrame)
        {
            if (!laserFrame.IsInitialized)
            {
                throw new ArgumentException(
                    "Laser frame должен быть инициализирован.",
                    nameof(laserFrame));
            }

            // The weight rises only during Preparing and Active, the phases that slow gameplay;
            // every other phase fades it toward 0 over the frame's transition duration.
            bool isActive =
                laserFrame.Phase == PlayerLaserWeaponPhase.Preparing ||
                laserFrame.Phase == PlayerLaserWeaponPhase.Active;

            // SetTarget ignores a target equal to the current one, so sending the same phase every
            // frame does not restart the fade; a change starts from the present weight.
            _transition.SetTarget(
                isActive,
                laserFrame.GameplayTimeScaleTransitionDuration);

            ApplyWeight();
        }

        /// <summary>
        /// Выключает эффект и протягивает нейтральное состояние объекта.
        /// </summary>
        public void ApplyInactive()
        {
            // A zero duration snaps the weight to 0 at once.
            _transition.SetTarget(false, 0f);
            ApplyWeight();
        }

        /// <summary>
        /// Продвигает SmoothStep-переход с чистым UnscaledDeltaTime.
        /// Нулевой delta сохраняет состояние для replay/hitstop/focus-freeze.
        /// </summary>
        public void Tick(float unscaledDeltaTime)
        {
            _transition.Tick(unscaledDeltaTime);
            ApplyWeight();
        }

        private void OnEnable()
        {
            ResetState();
        }

        private void Update()
        {
            // Unscaled time keeps the fade running at real speed while gameplay time is slowed.
            Tick(Time.unscaledDeltaTime);
        }

        private void OnDisable()
        {
            ResetState();
        }

        private void ResetState()
        {
            // OnEnable and OnDisable both come here, so the Volume is left at weight 0 whenever
            // the component is enabled or disabled.
            _transition.Reset();
            ApplyWeight();
        }

        private void ApplyWeight()
        {
            // The reference may be unassigned when OnEnable or OnDisable runs, and the write is
            // then skipped.
            if (_volume == null)
            {
                return;
            }

            // The clamp keeps the written weight in the 0 to 1 range.
            _volume.weight = Mathf.Clamp01(_transition.CurrentWeight);
        }
    }
}
