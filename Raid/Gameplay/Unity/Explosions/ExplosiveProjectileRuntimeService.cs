/*
 * Keeps a per-prefab pool of explosive runtimes and drives the launched ones each fixed step. Rent
 * takes an idle instance or creates one, places it at the spawn point, launches it and records it
 * as active. On each FixedTick, an instance whose fuse ran out goes into post-detonation, emits an
 * area hit and an optional shard burst at the returned position, and starts its presentation.
 * Completed instances go back to their bucket. Shards come from the shared projectile pool, which
 * must be initialized first; after Dispose, every public call except Dispose throws.
 */
using System;
using System.Collections.Generic;
using Raid.Core.Space;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Unity.Audio;
using UnityEngine;

namespace Raid.Gameplay.Unity.Explosions
{
    /// <summary>
    /// Scene-scoped реестр physical explosive projectile.
    ///
    /// Сервис управляет fuse lifecycle, post-detonation presentation и
    /// detonation burst emission. Он не управляет общим projectile lifetime.
    /// </summary>
    public sealed class ExplosiveProjectileRuntimeService : IDisposable
    {
        private readonly ISceneSoundService _soundService;
        /// <summary>
        /// One bucket per prefab asset, keyed by the prefab reference itself.
        /// </summary>
        private readonly Dictionary<ExplosiveProjectileRuntime2D, PoolBucket> _buckets =
            new Dictionary<ExplosiveProjectileRuntime2D, PoolBucket>();

        /// <summary>
        /// Launched instances paired with the bucket they return to. Order is not kept, because
        /// removal moves the last entry into the gap.
        /// </summary>
        private readonly List<ActiveExplosive> _active =
            new List<ActiveExplosive>();

        private readonly Transform _runtimeRoot;
        private readonly ProjectilePoolRuntime2D _projectiles;
        /// <summary>
        /// Built in the constructor from the input sink and bindings; Detonate uses it for the area
        /// hit.
        /// </summary>
        private readonly ExplosiveAreaHitEmitter2D _areaHitEmitter;

        private bool _isDisposed;

        public ExplosiveProjectileRuntimeService(
            Transform runtimeRoot,
            ProjectilePoolRuntime2D projectiles,
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ISceneSoundService soundService)
        {
            _runtimeRoot = runtimeRoot
                           ?? throw new ArgumentNullException(nameof(runtimeRoot));

            _projectiles = projectiles
                           ?? throw new ArgumentNullException(nameof(projectiles));

            if (!_projectiles.IsInitialized)
                throw new InvalidOperationException(
                    "Projectile pool должен быть инициализирован до explosive pool.");

            _soundService = soundService ?? throw new ArgumentNullException(nameof(soundService));

            _areaHitEmitter = new ExplosiveAreaHitEmitter2D(runtimeInputs, runtimeBindings);
        }

        public int ActiveCount => _active.Count;

        /// <summary>
        /// Sums idle instances across every bucket each time it is read.
        /// </summary>
        public int AvailableCount
        {
            get
            {
                int total = 0;

                foreach (PoolBucket bucket in _buckets.Values)
                    total += bucket.Available.Count;

                return total;
            }
        }

        /// <summary>
        /// Counts every instance a bucket created, whether it is active or idle.
        /// </summary>
        public int OwnedCount
        {
            get
            {
                int total = 0;

                foreach (PoolBucket bucket in _buckets.Values)
                    total += bucket.Owned.Count;

                return total;
            }
        }

        /// <summary>
        /// Creates instances until the bucket owns the target count and never destroys extras, so a
        /// smaller target does nothing. Active instances count too: with 3 owned and a target of 4,
        /// one new instance is made.
        /// </summary>
        public void Prewarm(
            ExplosiveProjectileRuntime2D prefab,
            int targetOwnedCount)
        {
            EnsureNotDisposed();
            ValidatePrefab(prefab);

            if (targetOwnedCount < 0)
                throw new ArgumentOutOfRangeException(
                    nameof(targetOwnedCount),
                    targetOwnedCount,
                    "Целевой размер explosive pool не может быть отрицательным.");

            PoolBucket bucket = GetOrCreateBucket(prefab);

            while (bucket.Owned.Count < targetOwnedCount)
            {
                ExplosiveProjectileRuntime2D instance = CreateInstance(bucket);
                bucket.Available.Push(instance);
            }
        }

        public ExplosiveProjectileRuntime2D Rent(
            ExplosiveProjectileRuntime2D prefab,
            in ExplosiveProjectileLaunchData2D launchData)
        {
            EnsureNotDisposed();
            ValidatePrefab(prefab);

            if (!launchData.IsInitialized)
                throw new ArgumentException(
                    "Launch data должны быть инициализированы.",
                    nameof(launchData));

            // Shard projectiles are prewarmed before the explosive launches, so the shared pool
            // holds them when detonation emits the burst.
            if (launchData.HasShardBurst)
            {
                _projectiles.Prewarm(
                    launchData.ShardProjectilePrefab,
                    launchData.ShardProjectilePrewarmCount);
            }

            PoolBucket bucket = GetOrCreateBucket(prefab);
            // Instances come out inactive and parented under the runtime root.
            ExplosiveProjectileRuntime2D instance = TakeAvailableOrCreate(bucket);

            try
            {
                // Detaches to the scene root, then overwrites only x and y with the spawn point,
                // keeping z.
                instance.transform.SetParent(null, false);

                Vector3 position = instance.transform.position;
                position.x = launchData.SpawnPosition.X;
                position.y = launchData.SpawnPosition.Y;
                instance.transform.position = position;

                // The object is activated before Launch, which sets up the body and starts the
                // presentations.
                instance.gameObject.SetActive(true);
                instance.Launch(launchData, _soundService);

                // Only a successful Launch adds the instance to the active list.
                _active.Add(new ActiveExplosive(
                    instance,
                    bucket));

                return instance;
            }
            catch
            {
                // On failure the instance is deactivated, reparented, reset and pushed back as
                // available, so it stays owned and reusable; then the exception is rethrown.
                if (instance != null)
                {
                    instance.gameObject.SetActive(false);
                    instance.transform.SetParent(
                        _runtimeRoot,
                        false);

                    instance.ResetForPool();
                    bucket.Available.Push(instance);
                }

                throw;
            }
        }

        /// <summary>
        /// Walks backward because ReturnActiveAt moves the last entry into the removed slot, and
        /// that entry has already been ticked in this pass.
        /// </summary>
        public void FixedTick(float fixedDeltaTime)
        {
            EnsureNotDisposed();

            if (
                float.IsNaN(fixedDeltaTime) ||
                float.IsInfinity(fixedDeltaTime) ||
                fixedDeltaTime < 0f)
                throw new ArgumentOutOfRangeException(
                    nameof(fixedDeltaTime),
                    fixedDeltaTime,
                    "Fixed delta time должен быть конечным и неотрицательным.");

            for (int i = _active.Count - 1; i >= 0; i--)
            {
                ActiveExplosive activeExplosive = _active[i];
                ExplosiveProjectileRuntime2D instance =
                    activeExplosive.Runtime;

                if (instance == null)
                    throw new InvalidOperationException(
                        "Активный explosive runtime был уничтожен вне explosive pool.");

                if (!instance.IsActive)
                    throw new InvalidOperationException(
                        "Active explosive list содержит неактивный runtime.");

                instance.FixedTick(fixedDeltaTime);

                // Order matters: EnterPostDetonation stops physics and returns the blast point,
                // Detonate emits hits there, and then the presentation starts. If the presentation
                // completes at once, the check below returns the instance in the same step.
                if (instance.State == ExplosiveProjectileRuntimeState.Physical &&
                    instance.IsFuseExpired)
                {
                    WorldPosition2D detonationPosition = instance.EnterPostDetonation();
                    Detonate(instance, detonationPosition);
                    instance.StartPostDetonationPresentation();
                }

                if (instance.State == ExplosiveProjectileRuntimeState.Completed)
                    ReturnActiveAt(i);
            }
        }

        /// <summary>
        /// Returns every active instance to its pool without detonating it.
        /// </summary>
        public void ClearActive()
        {
            EnsureNotDisposed();

            for (int i = _active.Count - 1; i >= 0; i--)
                ReturnActiveAt(i);
        }

        /// <summary>
        /// The flag is set first, so repeated calls return. Instances are gathered before the
        /// collections are cleared and destroyed only after that.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;

            List<ExplosiveProjectileRuntime2D> ownedInstances =
                new List<ExplosiveProjectileRuntime2D>(OwnedCount);

            foreach (PoolBucket bucket in _buckets.Values)
            {
                foreach (ExplosiveProjectileRuntime2D instance in bucket.Owned)
                    ownedInstances.Add(instance);

                bucket.Available.Clear();
                bucket.Owned.Clear();
            }

            _active.Clear();
            _buckets.Clear();

            for (int i = 0; i < ownedInstances.Count; i++)
                DestroyRuntime(ownedInstances[i]);
        }

        private PoolBucket GetOrCreateBucket(
            ExplosiveProjectileRuntime2D prefab)
        {
            if (_buckets.TryGetValue(prefab, out PoolBucket existing))
                return existing;

            PoolBucket bucket = new PoolBucket(prefab);
            _buckets.Add(prefab, bucket);

            return bucket;
        }

        /// <summary>
        /// Skips null entries, which covers instances destroyed outside the pool, and creates a new
        /// instance when none remain.
        /// </summary>
        private ExplosiveProjectileRuntime2D TakeAvailableOrCreate(
            PoolBucket bucket)
        {
            while (bucket.Available.Count > 0)
            {
                ExplosiveProjectileRuntime2D instance =
                    bucket.Available.Pop();

                if (instance != null)
                    return instance;
            }

            return CreateInstance(bucket);
        }

        /// <summary>
        /// Instantiates the prefab under the root, keeps the prefab's name, records defaults,
        /// resets and deactivates the instance, then registers it. If it is already registered, it
        /// is destroyed and an exception is thrown.
        /// </summary>
        private ExplosiveProjectileRuntime2D CreateInstance(
            PoolBucket bucket)
        {
            ExplosiveProjectileRuntime2D instance =
                UnityEngine.Object.Instantiate(
                    bucket.Prefab,
                    _runtimeRoot);

            instance.name = bucket.Prefab.name;
            instance.CapturePoolDefaults();
            instance.ResetForPool();
            instance.gameObject.SetActive(false);

            if (!bucket.Owned.Add(instance))
            {
                DestroyRuntime(instance);

                throw new InvalidOperationException(
                    "Созданный explosive runtime уже зарегистрирован в prefab bucket.");
            }

            return instance;
        }

        /// <summary>
        /// The area hit is always emitted; the shard burst only when the launch data asks for one.
        /// No impact sound cue is passed to the area hit.
        /// </summary>
        private void Detonate(ExplosiveProjectileRuntime2D runtime, WorldPosition2D origin)
        {
            if (runtime == null)
                throw new ArgumentNullException(nameof(runtime));

            ExplosiveProjectileLaunchData2D launchData = runtime.LaunchData;

            _areaHitEmitter.Emit(
                launchData.AreaAttack,
                origin,
                launchData.AreaDefinition,
                impactSoundCue: default);

            if (!launchData.HasShardBurst)
                return;

            ExplosiveBurstEmitter2D.Emit(
                launchData.ShardAttack,
                origin,
                launchData.ShardBurstDefinition,
                launchData.ShardProjectilePrefab,
                _projectiles);
        }

        /// <summary>
        /// Throws before removal if the runtime was destroyed, leaving the entry in place.
        /// Otherwise it is removed, deactivated, reparented, reset and pushed as available.
        /// </summary>
        private void ReturnActiveAt(int index)
        {
            ActiveExplosive activeExplosive = _active[index];
            ExplosiveProjectileRuntime2D instance = activeExplosive.Runtime;

            if (instance == null)
                throw new InvalidOperationException(
                    "Возвращаемый explosive runtime был уничтожен вне explosive pool.");

            RemoveActiveAt(index);

            instance.gameObject.SetActive(false);
            instance.transform.SetParent(_runtimeRoot, false);
            instance.ResetForPool();

            activeExplosive.Bucket.Available.Push(instance);
        }

        /// <summary>
        /// Removal in constant time by swapping: removing index 0 from [A, B, C] gives [C, B].
        /// </summary>
        private void RemoveActiveAt(int index)
        {
            int lastIndex = _active.Count - 1;

            if (index != lastIndex)
                _active[index] = _active[lastIndex];

            _active.RemoveAt(lastIndex);
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(
                    nameof(ExplosiveProjectileRuntimeService));
        }

        /// <summary>
        /// A prefab asset has no valid scene, so scene objects are rejected; the prefab's own
        /// configuration is then validated.
        /// </summary>
        private static void ValidatePrefab(
            ExplosiveProjectileRuntime2D prefab)
        {
            if (prefab == null)
                throw new ArgumentNullException(nameof(prefab));

            if (prefab.gameObject.scene.IsValid())
                throw new ArgumentException(
                    "Explosive projectile prefab должен ссылаться на prefab asset, а не на объект сцены.",
                    nameof(prefab));

            prefab.ValidateConfiguration();
        }

        /// <summary>
        /// Destroy is used in play mode; outside play mode, DestroyImmediate is used because
        /// deferred Destroy only works while playing.
        /// </summary>
        private static void DestroyRuntime(
            ExplosiveProjectileRuntime2D runtime)
        {
            if (runtime == null)
                return;

            if (UnityEngine.Application.isPlaying)
            {
                UnityEngine.Object.Destroy(runtime.gameObject);
                return;
            }

            UnityEngine.Object.DestroyImmediate(runtime.gameObject);
        }

        /// <summary>
        /// Owned holds every instance created for the prefab; Available holds the idle ones ready
        /// for Rent.
        /// </summary>
        private sealed class PoolBucket
        {
            public PoolBucket(
                ExplosiveProjectileRuntime2D prefab)
            {
                Prefab = prefab
                         ?? throw new ArgumentNullException(nameof(prefab));

                Available =
                    new Stack<ExplosiveProjectileRuntime2D>();

                Owned =
                    new HashSet<ExplosiveProjectileRuntime2D>();
            }

            public ExplosiveProjectileRuntime2D Prefab { get; }
            public Stack<ExplosiveProjectileRuntime2D> Available { get; }
            public HashSet<ExplosiveProjectileRuntime2D> Owned { get; }
        }

        /// <summary>
        /// Links an active runtime to the bucket it must be returned to.
        /// </summary>
        private readonly struct ActiveExplosive
        {
            public ActiveExplosive(
                ExplosiveProjectileRuntime2D runtime,
                PoolBucket bucket)
            {
                Runtime = runtime
                          ?? throw new ArgumentNullException(nameof(runtime));

                Bucket = bucket
                         ?? throw new ArgumentNullException(nameof(bucket));
            }

            public ExplosiveProjectileRuntime2D Runtime { get; }
            public PoolBucket Bucket { get; }
        }
    }
}
