/*
 * Wraps a projectile runtime service and its explosion helpers in a scene component so they live
 * and die with the GameObject. Initialize must run once with the input sink, bindings and sound
 * service. It checks scene placement, then builds the optional impact VFX pool, the area-hit
 * emitter (which receives that pool) and the service, all rooted at RuntimeRoot. Each public
 * operation first checks initialization and then forwards to the service; FixedTick also hands
 * over the stored bindings and emitter. Dispose, also called from OnDestroy, releases the service
 * and VFX pool and returns the component to its uninitialized state.
 */
using System;
using UnityEngine;
using Raid.Core.Space;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Unity.Audio;
using UnityEngine.SceneManagement;

namespace Raid.Gameplay.Unity.Projectiles
{
    /// <summary>
    /// Точка доступа к пулу projectile-объектов.
    /// Unity MonoBehaviour и C#-сервис создаются и уничтожаются вместе.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ProjectilePoolRuntime2D : MonoBehaviour, IDisposable
    {
        /// <summary>
        /// Passed to the VFX pool constructor and used only when a prefab is assigned. Min(0)
        /// limits only inspector edits, so ValidateConfiguration rejects negative values
        /// separately.
        /// </summary>
        [SerializeField]
        [Min(0)]
        private int _explosionImpactVfxPrewarmCount = 4;

        /// <summary>
        /// Optional. When unset, RuntimeRoot falls back to this component's own transform.
        /// </summary>
        [SerializeField]
        private Transform _runtimeRoot;

        /// <summary>
        /// Optional. When null, no VFX pool is created and the emitter receives a null pool.
        /// </summary>
        [Header("Explosion Impact VFX")]
        [SerializeField]
        private ExplosionImpactVfxRuntime2D _explosionImpactVfxPrefab;

        /// <summary>
        /// These fields are set together in Initialize and cleared together in the catch block and
        /// in Dispose. EnsureInitialized requires all of them except the VFX pool.
        /// </summary>
        private ProjectileRuntimeService _service;
        private GameplayRuntimeBindings _runtimeBindings;
        private ExplosiveAreaHitEmitter2D _impactAreaHitEmitter;
        private ExplosionImpactVfxPool2D _explosionImpactVfxPool;
        private bool _isInitialized;

        public bool IsInitialized => _isInitialized;
        /// <summary>
        /// The count properties report 0 before Initialize or after Dispose instead of throwing.
        /// </summary>
        public int ActiveCount => _service == null ? 0 : _service.ActiveCount;
        public int AvailableCount => _service == null ? 0 : _service.AvailableCount;
        public int OwnedCount => _service == null ? 0 : _service.OwnedCount;
        /// <summary>
        /// Uses Unity's overloaded != check, so a destroyed root also falls back to this transform.
        /// </summary>
        public Transform RuntimeRoot => _runtimeRoot != null ? _runtimeRoot : transform;

        /// <summary>
        /// Can be called before Initialize. The checks run in order: valid scene, pool in that
        /// scene, root in that scene, non-negative count, then prefab self-validation.
        /// </summary>
        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException("Ожидаемая Unity-сцена должна быть валидной.", nameof(expectedScene));
            }

            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException("Projectile pool должен находиться в ожидаемой Unity-сцене.");
            }

            // When no root is assigned, RuntimeRoot is this transform, so this check passes
            // whenever the previous one did.
            if (RuntimeRoot.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException("Projectile runtime root должен находиться в той же Unity-сцене.");
            }

            // Валидация сериализованных данных без создания второй C#-сборки.
            if (_explosionImpactVfxPrewarmCount < 0)
            {
                throw new InvalidOperationException("Explosion Impact VFX Prewarm Count не может быть отрицательным.");
            }

            if (_explosionImpactVfxPrefab != null)
            {
                _explosionImpactVfxPrefab.ValidateConfiguration();
            }
        }

        /// <summary>
        /// Пул не интерпретирует binding'и сам.
        /// </summary>
        public void Initialize(
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ISceneSoundService soundService)
        {
            if (_isInitialized)
            {
                throw new InvalidOperationException("Projectile pool уже инициализирован.");
            }

            if (runtimeInputs == null)
            {
                throw new ArgumentNullException(nameof(runtimeInputs));
            }

            if (runtimeBindings == null)
            {
                throw new ArgumentNullException(nameof(runtimeBindings));
            }

            if (soundService == null)
            {
                throw new ArgumentNullException(nameof(soundService));
            }

            // Validating against this object's own scene makes the pool-in-scene check trivially
            // true. The root, count and prefab checks still apply, and an object outside a valid
            // scene still fails here.
            ValidateConfiguration(gameObject.scene);
            // Assigned before the try block so that the catch block can reset it if construction
            // fails.
            _runtimeBindings = runtimeBindings;

            try
            {
                if (_explosionImpactVfxPrefab != null)
                {
                    _explosionImpactVfxPool = new ExplosionImpactVfxPool2D(
                        RuntimeRoot,
                        _explosionImpactVfxPrefab,
                        _explosionImpactVfxPrewarmCount);
                }

                // The emitter is built whether or not a VFX pool exists; it may receive null here.
                _impactAreaHitEmitter = new ExplosiveAreaHitEmitter2D(
                    runtimeInputs,
                    runtimeBindings,
                    _explosionImpactVfxPool,
                    soundService);
                _service = new ProjectileRuntimeService(RuntimeRoot, runtimeInputs, runtimeBindings, soundService);
                // Set only after every object is built. If any constructor throws, the flag stays
                // false and Initialize can be called again.
                _isInitialized = true;
            }
            catch
            {
                // Only the VFX pool is disposed here, because the service is constructed last and
                // no partial instance of it survives a failed constructor.
                _explosionImpactVfxPool?.Dispose();
                _explosionImpactVfxPool = null;
                _impactAreaHitEmitter = null;
                _runtimeBindings = null;
                _service = null;
                throw;
            }
        }

        public void Prewarm(ProjectileRuntime2D prefab, int targetOwnedCount)
        {
            EnsureInitialized();
            _service.Prewarm(prefab, targetOwnedCount);
        }

        public ProjectileRuntime2D Rent(ProjectileRuntime2D prefab, in ProjectileLaunchData2D launchData)
        {
            EnsureInitialized();
            return _service.Rent(prefab, in launchData);
        }

        public void FixedTick(float fixedDeltaTime)
        {
            EnsureInitialized();
            // The simulation step receives the bindings and the impact emitter so that projectile
            // impacts can raise area hits and VFX.
            _service.FixedTick(fixedDeltaTime, _runtimeBindings, _impactAreaHitEmitter);
        }

        public void TickPresentation(float fixedRemainder)
        {
            EnsureInitialized();
            _service.TickPresentation(fixedRemainder);
        }

        /// <summary>
        /// Уничтожает projectile-ы, пересекающие заданную капсулу.
        /// </summary>
        public int DestroyProjectilesIntersectingCapsule(
            WorldPosition2D interceptionOrigin,
            WorldPosition2D capsuleCenter,
            float capsuleLength,
            float capsuleRadius,
            float capsuleAngleDegrees,
            CreatureFaction interceptorFaction)
        {
            // Returns the number of projectiles the service destroyed.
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
        /// Уничтожает projectile-ы, пересекающие заданный прямоугольник.
        /// </summary>
        public int DestroyProjectilesIntersectingBox(
            WorldPosition2D interceptionOrigin,
            WorldPosition2D boxCenter,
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


        public void Dispose()
        {
            // Makes Dispose safe to call repeatedly, for example explicitly and then again from
            // OnDestroy.
            if (!_isInitialized)
            {
                return;
            }

            // The service is released before the VFX pool.
            _service.Dispose();
            _explosionImpactVfxPool?.Dispose();
            _service = null;
            _explosionImpactVfxPool = null;
            _impactAreaHitEmitter = null;
            _runtimeBindings = null;
            _isInitialized = false;
        }

        /// <summary>
        /// Binds the C# objects' lifetime to the GameObject's destruction.
        /// </summary>
        private void OnDestroy()
        {
            Dispose();
        }

        private void EnsureInitialized()
        {
            // Checks the flag and also the required references, so a partially reset instance is
            // also rejected.
            if (!_isInitialized || _service == null || _runtimeBindings == null || _impactAreaHitEmitter == null)
            {
                throw new InvalidOperationException("Projectile pool ещё не инициализирован.");
            }
        }
    }
}
