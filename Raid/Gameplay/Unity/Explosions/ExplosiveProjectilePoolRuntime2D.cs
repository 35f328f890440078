/*
 * Wraps an explosive projectile runtime service in a scene component. Initialize checks every
 * dependency and that this object, its runtime root and the projectile pool share one scene, then
 * builds the service. Prewarm, Rent and FixedTick only forward to that service, and each throws
 * until Initialize has succeeded. Dispose releases the service and clears the flag so Initialize
 * may run again, and OnDestroy calls it. The count properties read 0 while no service exists.
 */
using System;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Unity.Audio;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Gameplay.Unity.Explosions
{
    [DisallowMultipleComponent]
    public sealed class ExplosiveProjectilePoolRuntime2D : MonoBehaviour, IDisposable
    {
        [SerializeField] private Transform _runtimeRoot;

        private ExplosiveProjectileRuntimeService _service;
        private bool _isInitialized;

        public bool IsInitialized => _isInitialized;

        public int ActiveCount => _service?.ActiveCount ?? 0;

        public int AvailableCount => _service?.AvailableCount ?? 0;

        public int OwnedCount => _service?.OwnedCount ?? 0;

        /// <summary>
        /// Falls back to this component's own transform when no root is assigned, so the returned
        /// root is never null while the component exists.
        /// </summary>
        public Transform RuntimeRoot => _runtimeRoot != null ? _runtimeRoot : transform;

        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
                throw new ArgumentException("Ожидаемая Unity-сцена должна быть валидной.", nameof(expectedScene));

            if (gameObject.scene != expectedScene)
                throw new InvalidOperationException("Explosive pool должен находиться в ожидаемой Unity-сцене.");

            // This checks the resolved root, so an unassigned root passes whenever this object
            // itself is in the expected scene.
            if (RuntimeRoot.gameObject.scene != expectedScene)
                throw new InvalidOperationException("Explosive runtime root должен находиться в той же Unity-сцене.");
        }

        public void Initialize(
            ProjectilePoolRuntime2D projectiles,
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ISceneSoundService soundService)
        {
            if (_isInitialized)
                throw new InvalidOperationException("Explosive pool уже инициализирован.");

            if (projectiles == null)
                throw new ArgumentNullException(nameof(projectiles));

            if (!projectiles.IsInitialized)
                throw new InvalidOperationException("Projectile pool должен быть инициализирован раньше explosive pool.");

            if (runtimeInputs == null)
                throw new ArgumentNullException(nameof(runtimeInputs));

            if (runtimeBindings == null)
                throw new ArgumentNullException(nameof(runtimeBindings));

            if (soundService == null)
                throw new ArgumentNullException(nameof(soundService));

            // The expected scene here is this object's own scene, so in effect this checks that
            // the scene is valid and that RuntimeRoot shares it.
            ValidateConfiguration(gameObject.scene);

            // The service is handed the projectile pool, so both pools must live in the same
            // scene.
            if (projectiles.gameObject.scene != gameObject.scene)
                throw new InvalidOperationException("Explosive pool и projectile pool должны принадлежать одной сцене.");

            _service = new ExplosiveProjectileRuntimeService(
                RuntimeRoot,
                projectiles,
                runtimeInputs,
                runtimeBindings,
                soundService);

            // The flag is set only after the service constructor returns, so an exception there
            // leaves the component uninitialized and Initialize can be retried.
            _isInitialized = true;
        }

        public void Prewarm(ExplosiveProjectileRuntime2D prefab, int targetOwnedCount)
        {
            EnsureInitialized();
            _service.Prewarm(prefab, targetOwnedCount);
        }

        public ExplosiveProjectileRuntime2D Rent(
            ExplosiveProjectileRuntime2D prefab,
            in ExplosiveProjectileLaunchData2D launchData)
        {
            EnsureInitialized();
            return _service.Rent(prefab, launchData);
        }

        public void FixedTick(float fixedDeltaTime)
        {
            EnsureInitialized();
            _service.FixedTick(fixedDeltaTime);
        }

        public void Dispose()
        {
            // An early return makes repeated calls harmless, for example an explicit Dispose
            // followed by OnDestroy.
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

        private void EnsureInitialized()
        {
            // Both the flag and the service are checked, so a call made after Dispose throws
            // instead of dereferencing a null service.
            if (!_isInitialized || _service == null)
                throw new InvalidOperationException("Explosive pool ещё не инициализирован.");
        }
    }
}
