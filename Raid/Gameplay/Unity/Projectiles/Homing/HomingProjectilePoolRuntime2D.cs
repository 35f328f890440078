/*
 * Scene component that owns one homing projectile runtime service and forwards pool operations to
 * it. Initialize must be called once, with non-null dependencies, before Prewarm, Rent, the tick
 * methods or the interception methods, each of which throws otherwise. The count properties
 * instead report zero while no service exists. Dispose, which OnDestroy also runs, disposes the
 * service and clears the initialized flag, after which Initialize may be called again.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Unity.Audio;
using UnityEngine;

namespace Raid.Gameplay.Unity.Projectiles.Homing
{
    /// <summary>
    /// Scene-level owner runtime всех наводящихся projectile, принадлежащих одному экземпляру сцены.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HomingProjectilePoolRuntime2D : MonoBehaviour
        , IDisposable
    {
        /// <summary>
        /// Optional parent for pooled instances; when left unassigned, the component's own
        /// transform is used.
        /// </summary>
        [SerializeField] private Transform _runtimeRoot;

        private HomingProjectileRuntimeService _service;
        private bool _isInitialized;

        public bool IsInitialized => _isInitialized;

        public int ActiveCount => _service != null ? _service.ActiveCount : 0;

        public int AvailableCount => _service != null ? _service.AvailableCount : 0;

        public int OwnedCount => _service != null ? _service.OwnedCount : 0;

        public Transform RuntimeRoot => _runtimeRoot != null ? _runtimeRoot : transform;

        /// <summary>
        /// Callers can run this before Initialize to confirm that both this component and the
        /// resolved runtime root belong to the expected scene.
        /// </summary>
        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException(
                    "Ожидаемая сцена должна быть валидной.",
                    nameof(expectedScene));
            }

            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Homing projectile pool должен находиться в ожидаемой сцене.");
            }

            // RuntimeRoot may be a transform assigned from elsewhere, so its scene is checked
            // separately from this object's.
            if (RuntimeRoot.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Homing runtime root должен находиться в той же сцене.");
            }
        }

        public void Initialize(
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ISceneSoundService soundService)
        {
            // Refusing a second call keeps an existing service from being overwritten without
            // being disposed.
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    "Homing projectile pool уже инициализирован.");
            }

            if (runtimeInputs == null)
                throw new ArgumentNullException(nameof(runtimeInputs));

            if (runtimeBindings == null)
                throw new ArgumentNullException(nameof(runtimeBindings));
            if (soundService == null)
                throw new ArgumentNullException(nameof(soundService));

            // Validates against this object's own scene, so in effect this checks that the scene
            // is valid and that the runtime root shares it.
            ValidateConfiguration(gameObject.scene);

            // The service receives the resolved root, so an unassigned root means instances are
            // parented under this object.
            _service = new HomingProjectileRuntimeService(
                RuntimeRoot,
                runtimeInputs,
                runtimeBindings,
                soundService);

            _isInitialized = true;
        }

        public void Prewarm(
            HomingProjectileRuntime2D prefab,
            int targetOwnedCount)
        {
            EnsureInitialized();

            _service.Prewarm(prefab, targetOwnedCount);
        }

        public HomingProjectileRuntime2D Rent(
            HomingProjectileRuntime2D prefab,
            in HomingProjectileLaunchData2D launchData)
        {
            EnsureInitialized();

            return _service.Rent(prefab, in launchData);
        }

        public void FixedTick(
            float fixedDeltaTime)
        {
            EnsureInitialized();

            _service.FixedTick(fixedDeltaTime);
        }

        public void TickPresentation(float fixedRemainder)
        {
            EnsureInitialized();

            _service.TickPresentation(fixedRemainder);
        }

        public int DestroyProjectilesIntersectingCapsule(
            WorldPosition2D interceptionOrigin,
            WorldPosition2D capsuleCenter,
            float capsuleLength,
            float capsuleRadius,
            float capsuleAngleDegrees,
            CreatureFaction interceptorFaction)
        {
            EnsureInitialized();

            return _service.DestroyProjectilesIntersectingCapsule(
                interceptionOrigin,
                capsuleCenter,
                capsuleLength,
                capsuleRadius,
                capsuleAngleDegrees,
                interceptorFaction);
        }

        /// <summary>
        /// Returns early when nothing is initialized, so repeated calls and the later OnDestroy
        /// call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_isInitialized)
                return;

            _service.Dispose();
            _service = null;
            _isInitialized = false;
        }

        private void OnDestroy()
        {
            Dispose();
        }

        public int DestroyProjectilesIntersectingBox(
            Raid.Core.Space.WorldPosition2D interceptionOrigin,
            Raid.Core.Space.WorldPosition2D boxCenter,
            float boxWidth,
            float boxHeight,
            CreatureFaction interceptorFaction)
        {
            EnsureInitialized();

            return _service.DestroyProjectilesIntersectingBox(
                interceptionOrigin,
                boxCenter,
                boxWidth,
                boxHeight,
                interceptorFaction);
        }

        private void EnsureInitialized()
        {
            // _service is checked as well, so a null service never reaches a forwarding call.
            if (!_isInitialized || _service == null)
            {
                throw new InvalidOperationException(
                    "Homing projectile pool ещё не инициализирован.");
            }
        }
    }
}
