/*
 * Turns the player's resolved incoming damage into a Cinemachine impulse whose direction and
 * strength come from PlayerCameraShakeResolver. ValidateConfiguration checks the owner type,
 * placement on the presentation root and an active impulse source on that same transform. It also
 * builds settings once only so their constructor can reject bad inspector values. Initialize must
 * run first and fixes the owner's EntityId and a settings snapshot; ApplySimulationFrame then
 * checks each frame belongs to that player and fires an impulse when the resolver reports damage.
 * ResetForReuse clears that state so Initialize can run again.
 */
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Unity.Runtime;
using System;
using Unity.Cinemachine;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Presentation
{
    /// <summary>
    /// Преобразует уже разрешённые входящие урон и смерть Player в короткий
    /// Cinemachine Impulse. Это только visual-only camera presentation;
    /// impulse source размещается на Player presentation root.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerCameraShakePresentation2D : MonoBehaviour
    {
        [Header("Impulse")]
        [SerializeField]
        private CinemachineImpulseSource _impulseSource;

        /// <summary>
        /// Force is lerped from minimum to maximum by total damage relative to
        /// _damageForMaximumForce; the settings constructor throws if the maximum is below the
        /// minimum.
        /// </summary>
        [Header("Damage Scaling")]
        [SerializeField]
        [Min(0.01f)]
        private float _minimumForce = 0.18f;

        [SerializeField]
        [Min(0.01f)]
        private float _maximumForce = 0.55f;

        [SerializeField]
        [Min(0.01f)]
        private float _damageForMaximumForce = 40.0f;

        /// <summary>
        /// Applied after the lerp and combined with the death multiplier, so a critical killing hit
        /// can exceed _maximumForce: 0.55 × 1.12 × 1.25 = 0.77.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        private float _criticalForceMultiplier = 1.12f;

        [SerializeField]
        [Min(0.01f)]
        private float _deathForceMultiplier = 1.25f;

        /// <summary>
        /// Scales only the vertical component before the direction is normalized, which tilts
        /// shakes toward the horizontal.
        /// </summary>
        [Header("Direction")]
        [SerializeField]
        [Range(0.05f, 1.0f)]
        private float _verticalDirectionMultiplier = 0.65f;

        private EntityId _ownerEntityId;
        /// <summary>
        /// Snapshot taken in Initialize; later inspector edits have no effect until ResetForReuse
        /// and a new Initialize.
        /// </summary>
        private PlayerCameraShakeSettings2D _settings;
        private bool _isInitialized;

        /// <summary>
        /// True после фиксации Player identity, immutable settings и source.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Проверяет сцену и impulse source без частичной инициализации.
        /// </summary>
        public void ValidateConfiguration(
            PhysicsEntityRuntime ownerRuntime,
            Transform presentationRoot)
        {
            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            if ((ownerRuntime is PlayerRuntime) == false)
            {
                throw new InvalidOperationException(
                    "PlayerCameraShakePresentation2D может использоваться только Player.");
            }

            if (presentationRoot == null)
            {
                throw new ArgumentNullException(nameof(presentationRoot));
            }

            if (transform != presentationRoot)
            {
                throw new InvalidOperationException(
                    "PlayerCameraShakePresentation2D должен находиться на корне Entity Presentation.");
            }

            if (_impulseSource == null)
            {
                throw new InvalidOperationException(
                    "Cinemachine Impulse Source игрока не назначен.");
            }

            if (_impulseSource.transform != transform)
            {
                throw new InvalidOperationException(
                    "CinemachineImpulseSource должен находиться на том же Entity Presentation root.");
            }

            if (_impulseSource.enabled == false
                || _impulseSource.gameObject.activeInHierarchy == false)
            {
                throw new InvalidOperationException(
                    "Cinemachine Impulse Source игрока должен быть активен.");
            }

            // The result is discarded; the object is built only so its constructor throws on
            // invalid values.
            CreateSettings();
        }

        /// <summary>
        /// Инициализирует adapter для уже inactive/clean bundle.
        /// </summary>
        public void Initialize(
            PhysicsEntityRuntime ownerRuntime,
            Transform presentationRoot)
        {
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    "PlayerCameraShakePresentation2D уже инициализирован.");
            }

            // Full validation runs on every Initialize, so a bundle reused after ResetForReuse is
            // checked again.
            ValidateConfiguration(ownerRuntime, presentationRoot);

            // Checked after validation and before the EntityId is read from the runtime.
            if (ownerRuntime.IsInitialized == false)
            {
                throw new InvalidOperationException(
                    "PlayerRuntime должен быть инициализирован до camera shake presentation.");
            }

            _ownerEntityId = ownerRuntime.EntityId;
            _settings = CreateSettings();
            _isInitialized = true;
        }

        /// <summary>
        /// Запускает impulse только для непустого входящего урона Player.
        /// </summary>
        public void ApplySimulationFrame(
            CreatureSimulationFrame frame)
        {
            EnsureInitialized();

            if (frame.IsInitialized == false)
            {
                throw new ArgumentException(
                    "Simulation frame должен быть инициализирован.",
                    nameof(frame));
            }

            if (frame.EntityId != _ownerEntityId)
            {
                throw new InvalidOperationException(
                    "Camera shake presentation получил frame другой сущности.");
            }

            if (frame.Faction != CreatureFaction.Player)
            {
                throw new InvalidOperationException(
                    "Camera shake presentation получил frame не Player faction.");
            }

            // Returns false when no impact in the frame carried damage above the resolver's
            // epsilon, and then no impulse is generated.
            if (PlayerCameraShakeResolver.TryResolve(
                    frame.ImpactFrame,
                    _ownerEntityId,
                    _settings,
                    out PlayerCameraShakeRequest2D request) == false)
            {
                return;
            }

            // The request's direction is unit length, so the velocity's magnitude equals
            // request.Force.
            var velocity = new Vector3(
                request.DirectionX,
                request.DirectionY,
                0.0f) * request.Force;

            _impulseSource.GenerateImpulseWithVelocity(velocity);
        }

        /// <summary>
        /// Очищает identity перед повторным использованием.
        /// </summary>
        public void ResetForReuse()
        {
            // Requires the initialized state, so a second call without Initialize in between
            // throws.
            EnsureInitialized();
            _ownerEntityId = default;
            _settings = default;
            _isInitialized = false;
        }

        private PlayerCameraShakeSettings2D CreateSettings()
        {
            return new PlayerCameraShakeSettings2D(
                _minimumForce,
                _maximumForce,
                _damageForMaximumForce,
                _criticalForceMultiplier,
                _deathForceMultiplier,
                _verticalDirectionMultiplier);
        }

        private void EnsureInitialized()
        {
            if (_isInitialized == false)
            {
                throw new InvalidOperationException(
                    "PlayerCameraShakePresentation2D не был инициализирован.");
            }
        }
    }
}
