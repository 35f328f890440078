/*
 * Keeps the enemy population of one scene within a fixed cap, and remembers which registered
 * spawner produced each live enemy. Initialize checks the player and scene state, creates a shared
 * runtime pool, initializes every spawner with it and places the first enemies. After that,
 * callers queue spawn batches and despawns. ProcessPending carries them out: despawns first, then
 * spawns limited by per-tick slots and free capacity. _ownerByEnemy is the single record of
 * ownership: capacity checks, despawn routing and teardown all read it. Teardown collects failures
 * instead of stopping at the first one.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Spawning;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Presentation;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Unity.Spawning;
using Raid.Composition.Scene;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Composition.Gameplay.Spawning
{
    /// <summary>
    /// Scene-local owner of enemy spawner ownership and bounded population.
    /// </summary>
    /// <remarks>
    /// Owns enemy runtimes spawned from its registered spawners and pending spawn/despawn queues.
    /// Must be disposed by the same orchestration lifecycle that registered the spawners.
    /// Does not copy meta/run progression or own player, wave, or projectile lifetime.
    /// </remarks>
    public sealed partial class EnemySpawnOrchestrator : IDisposable
    {
        private readonly GameplaySpawnRefs _spawnRefs;
        private readonly SceneWorld _sceneWorld;
        private readonly HomingProjectilePoolRuntime2D _homingProjectiles;
        private readonly ExplosiveProjectilePoolRuntime2D _explosives;
        private readonly ProjectilePoolRuntime2D _projectiles;
        private readonly GameplayRuntimeBindings _runtimeBindings;
        private readonly IGameplayRuntimeInputSink _runtimeInputs;
        /// <summary>
        /// Each entry is one batch with a positive count. A batch can be put back at the tail with
        /// its unspawned remainder.
        /// </summary>
        private readonly Queue<SpawnRequest> _pendingSpawns = new Queue<SpawnRequest>();
        private readonly Queue<EntityId> _pendingDespawns = new Queue<EntityId>();
        /// <summary>
        /// Mirrors _pendingDespawns so that a duplicate request is detected by one set lookup
        /// instead of a queue scan.
        /// </summary>
        private readonly HashSet<EntityId> _pendingDespawnIds = new HashSet<EntityId>();
        /// <summary>
        /// Filled once in InitializeSpawners. RequestSpawn accepts only spawners in this set.
        /// </summary>
        private readonly HashSet<EnemySpawner> _registeredSpawners = new HashSet<EnemySpawner>();
        /// <summary>
        /// Maps each live enemy to the spawner that must despawn it. Its Count is the active
        /// population that all capacity checks compare against MaximumActiveEnemies.
        /// </summary>
        private readonly Dictionary<EntityId, EnemySpawner> _ownerByEnemy =
            new Dictionary<EntityId, EnemySpawner>();

        /// <summary>
        /// Created in Initialize from RuntimeRoot and shared by every spawner registered in the
        /// same call.
        /// </summary>
        private EnemyRuntimePool _runtimePool;
        /// <summary>
        /// Supplies the position that every TrySpawn call receives.
        /// </summary>
        private PlayerRuntime _playerRuntime;
        private bool _isInitialized;
        private bool _isDisposed;

        /// <summary>
        /// Gets whether player context and spawn refs have been registered.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Gets the number of currently registered enemy entities.
        /// </summary>
        public int ActiveEnemyCount => _ownerByEnemy.Count;

        /// <summary>
        /// Gets the number of queued spawner-owned spawn batches.
        /// </summary>
        public int PendingSpawnRequestCount => _pendingSpawns.Count;

        /// <summary>
        /// Gets the number of queued unique despawn operations.
        /// </summary>
        public int PendingDespawnCount => _pendingDespawns.Count;

        /// <summary>
        /// Creates an orchestrator for explicit scene refs and runtime collaborators.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown when a required collaborator is null.</exception>
        public EnemySpawnOrchestrator(
            GameplaySpawnRefs spawnRefs,
            ProjectilePoolRuntime2D projectiles,
            ExplosiveProjectilePoolRuntime2D explosives,
            HomingProjectilePoolRuntime2D homingProjectiles,
            SceneWorld sceneWorld,
            GameplayRuntimeBindings runtimeBindings,
            IGameplayRuntimeInputSink runtimeInputs)
        {
            _spawnRefs = spawnRefs ?? throw new ArgumentNullException(nameof(spawnRefs));
            _projectiles = projectiles ?? throw new ArgumentNullException(nameof(projectiles));
            _explosives = explosives ?? throw new ArgumentNullException(nameof(explosives));
            _sceneWorld = sceneWorld ?? throw new ArgumentNullException(nameof(sceneWorld));
            _runtimeBindings = runtimeBindings
                ?? throw new ArgumentNullException(nameof(runtimeBindings));
            _homingProjectiles = homingProjectiles
                ?? throw new ArgumentNullException(nameof(homingProjectiles));
            _runtimeInputs = runtimeInputs ?? throw new ArgumentNullException(nameof(runtimeInputs));
        }

        /// <summary>
        /// Registers spawners, creates their runtime pools, and spawns initial enemies.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// Thrown when initialization is repeated or scene-local enemy state already exists.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// Thrown when a required dependency is null.
        /// </exception>
        public void Initialize(
            PlayerRuntime playerRuntime,
            EntityPresentationDependencies presentationDependencies)
        {
            // The guards run before any state changes, so a rejected call leaves the orchestrator
            // untouched.
            EnsureNotDisposed();
            if (_isInitialized)
                throw new InvalidOperationException("EnemySpawnOrchestrator уже инициализирован.");
            if (playerRuntime == null)
                throw new ArgumentNullException(nameof(playerRuntime));
            if (presentationDependencies == null)
                throw new ArgumentNullException(nameof(presentationDependencies));
            if (!playerRuntime.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Player Runtime должен быть инициализирован до запуска enemy spawn.");
            }
            // Compares the Unity scenes of the player object and RuntimeRoot, so a player from
            // another loaded scene is rejected.
            if (playerRuntime.gameObject.scene != _spawnRefs.RuntimeRoot.gameObject.scene)
            {
                throw new InvalidOperationException(
                    "Player Runtime и enemy spawn refs должны принадлежать одной Unity-сцене.");
            }
            // Ownership is tracked only for enemies spawned here, so any enemy that already exists
            // in either store would have no owner.
            if (_sceneWorld.EnemyCount > 0 || _runtimeBindings.EnemyCount > 0)
            {
                throw new InvalidOperationException(
                    "Scene-local состояние уже содержит врагов до инициализации enemy spawn.");
            }

            _playerRuntime = playerRuntime;
            // The pool must exist before InitializeSpawners, because every spawner receives it.
            _runtimePool = new EnemyRuntimePool(_spawnRefs.RuntimeRoot);
            try
            {
                InitializeSpawners(presentationDependencies);
                SpawnInitialEnemies();
                // Set only after every spawner is initialized and every initial enemy is placed,
                // so a partial start is never reported as ready.
                _isInitialized = true;
            }
            catch (Exception exception)
            {
                try
                {
                    // Failure in a spawner or a spawn hands any partial state to Dispose. The
                    // original exception is rethrown unchanged unless teardown also fails.
                    Dispose();
                }
                catch (Exception cleanupException)
                {
                    // Carries both the start failure and the teardown failure, so neither is lost.
                    throw new AggregateException(
                        "Ошибка инициализации enemy spawn сопровождалась ошибкой teardown.",
                        exception,
                        cleanupException);
                }

                throw;
            }
        }

        /// <summary>
        /// Queues a batch owned by a registered spawner.
        /// </summary>
        /// <remarks>
        /// The batch is limited by the remaining capacity available while it is processed.
        /// </remarks>
        /// <exception cref="InvalidOperationException">Thrown when enemy spawn is not initialized or the spawner is undeclared.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="spawner"/> is null.</exception>
        public void RequestSpawn(EnemySpawner spawner)
        {
            EnsureReady();
            if (spawner == null)
                throw new ArgumentNullException(nameof(spawner));
            if (!_registeredSpawners.Contains(spawner))
            {
                throw new InvalidOperationException(
                    $"EnemySpawner '{spawner.name}' не зарегистрирован текущей сценой.");
            }

            // The batch size is read from the spawner at request time. A spawner whose SpawnCount
            // is zero or less makes the SpawnRequest constructor throw
            // ArgumentOutOfRangeException, so nothing is queued.
            _pendingSpawns.Enqueue(new SpawnRequest(spawner, spawner.SpawnCount));
        }

        /// <summary>
        /// Queues one despawn for an enemy accepted by this orchestrator.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// Thrown when enemy spawn is not initialized, the enemy is not owned by
        /// this orchestrator, or the same enemy is already queued.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="enemyId"/> is not initialized.
        /// </exception>
        public void RequestDespawn(EntityId enemyId)
        {
            // Delegates every check to TryRequestDespawn and turns only its duplicate result into
            // an exception.
            if (TryRequestDespawn(enemyId))
                return;

            throw new InvalidOperationException(
                $"Despawn EnemyEntity {enemyId} " +
                "уже находится в очереди.");
        }

        /// <summary>
        /// Queues one idempotent despawn for an enemy accepted by this orchestrator.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// Thrown when enemy spawn is not initialized or the enemy is not owned by
        /// this orchestrator.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="enemyId"/> is not initialized.
        /// </exception>
        public bool TryRequestDespawn(EntityId enemyId)
        {
            EnsureReady();
            EnsureInitializedEntityId(enemyId);
            // An enemy that was never spawned here, or was already despawned, throws instead of
            // returning false. Only a duplicate request returns false.
            if (!_ownerByEnemy.ContainsKey(enemyId))
            {
                throw new InvalidOperationException(
                    $"EnemyEntity {enemyId} не принадлежит " +
                    "текущему EnemySpawnOrchestrator.");
            }
            // HashSet.Add returns false when the id is already present, which makes a repeated
            // request a no-op.
            if (!_pendingDespawnIds.Add(enemyId))
                return false;

            _pendingDespawns.Enqueue(enemyId);
            return true;
        }

        /// <summary>
        /// Processes unique despawn requests first, then queued spawns.
        /// </summary>
        /// <remarks>
        /// One spawn batch owns at most the remaining capacity from the active count
        /// after despawns.
        /// </remarks>
        /// <exception cref="InvalidOperationException">Thrown when enemy spawn is not initialized.</exception>
        public void ProcessPending()
        {
            EnsureReady();
            // Despawns run first so the capacity they free can be used by spawns in the same call.
            ProcessPendingDespawns();
            ProcessPendingSpawns();
        }

        /// <summary>
        /// Tries to get the spawner owning an active enemy.
        /// </summary>
        public bool TryGetOwner(EntityId enemyId, out EnemySpawner spawner)
        {
            // No EnsureReady here, so this also answers before Initialize and after teardown, from
            // whatever the map then holds.
            return _ownerByEnemy.TryGetValue(enemyId, out spawner);
        }

        private void InitializeSpawners(EntityPresentationDependencies presentationDependencies)
        {
            IReadOnlyList<EnemySpawner> spawners = _spawnRefs.EnemySpawners;
            for (int index = 0; index < spawners.Count; index++)
            {
                EnemySpawner spawner = spawners[index];
                // A spawner listed twice in the refs throws on its second occurrence, before it is
                // initialized a second time.
                if (!_registeredSpawners.Add(spawner))
                    throw new InvalidOperationException(
                        $"EnemySpawner '{spawner.name}' регистрируется повторно.");

                // Every spawner receives the same world, bindings, projectile pools, runtime pool
                // and placement settings.
                spawner.Initialize(
                    _sceneWorld,
                    _runtimeBindings,
                    _runtimeInputs,
                    _projectiles,
                    _explosives,
                    _homingProjectiles,
                    _runtimePool,
                    _spawnRefs.SpawnBlockingLayers,
                    _spawnRefs.PlacementAttempts,
                    presentationDependencies);
            }
        }

        private void SpawnInitialEnemies()
        {
            IReadOnlyList<EnemySpawner> spawners = _spawnRefs.EnemySpawners;
            // Starts from the positions of every enemy already bound. SpawnFrom then adds each new
            // one, so later spawners in this loop see earlier placements.
            List<Vector3> reservedPositions = CreateReservedPositions();
            for (int index = 0; index < spawners.Count; index++)
            {
                // Recomputed per spawner from the ownership map. Example: with a maximum of 5 and
                // two spawners of SpawnCount 3, the first gets min(3, 5) = 3, the second min(3, 2)
                // = 2, and a third would get none.
                int remainingCapacity = _spawnRefs.MaximumActiveEnemies - _ownerByEnemy.Count;
                if (remainingCapacity <= 0)
                    return;

                EnemySpawner spawner = spawners[index];
                int spawnCount = Math.Min(spawner.SpawnCount, remainingCapacity);
                SpawnFrom(spawner, spawnCount, reservedPositions);
            }
        }

        private void ProcessPendingDespawns()
        {
            // Bounded by the count at entry, so the loop processes exactly the requests that were
            // queued before this call.
            int count = _pendingDespawns.Count;
            for (int index = 0; index < count; index++)
            {
                EntityId enemyId = _pendingDespawns.Dequeue();
                // The id leaves the pending set before the despawn runs. If Despawn throws, the
                // enemy stays owned but is no longer queued, so it can be requested again.
                _pendingDespawnIds.Remove(enemyId);
                if (!_ownerByEnemy.TryGetValue(enemyId, out EnemySpawner spawner))
                {
                    throw new InvalidOperationException(
                        $"EnemyEntity {enemyId} потерял " +
                        "ownership до выполнения despawn.");
                }

                // Ownership stays intact if despawn fails.
                spawner.Despawn(enemyId);
                // Removed only after Despawn returns, so the capacity count drops only for enemies
                // that actually left.
                _ownerByEnemy.Remove(enemyId);
            }
        }

        private void ProcessPendingSpawns()
        {
            // Per-call budget shared by all batches. Each batch subtracts what it actually
            // spawned.
            int slotsLeft = _spawnRefs.MaximumSpawnsPerTick;
            // Snapshot of the queue length. Remainders put back during the loop sit behind every
            // original request, so they wait for a later call.
            int requestCount = _pendingSpawns.Count;
            List<Vector3> reservedPositions = CreateReservedPositions();
            for (int index = 0; index < requestCount && slotsLeft > 0; index++)
            {
                SpawnRequest request = _pendingSpawns.Dequeue();
                int remainingCapacity =
                    _spawnRefs.MaximumActiveEnemies - _ownerByEnemy.Count;
                // The request was already dequeued, so with the cap reached this batch is dropped,
                // not deferred.
                if (remainingCapacity <= 0)
                    continue;

                int allowedCount = Math.Min(
                    request.RemainingCount,
                    Math.Min(slotsLeft, remainingCapacity));
                // True only when the per-tick budget alone cut the batch short. Example: slots 3,
                // capacity 8, request 5 gives allowed 3, this flag true, and a remainder of 2 is
                // queued again. With slots 3, capacity 1 and request 4, allowed is 1, the flag is
                // false and the other 3 are dropped.
                bool wasLimitedOnlyBySlots = request.RemainingCount > allowedCount
                    && allowedCount == slotsLeft
                    && remainingCapacity >= slotsLeft;
                int spawnedCount = SpawnFrom(
                    request.Spawner,
                    allowedCount,
                    reservedPositions);
                slotsLeft -= spawnedCount;

                // A short spawn count means TrySpawn failed or the cap was hit, so no remainder is
                // put back.
                if (wasLimitedOnlyBySlots && spawnedCount == allowedCount)
                {
                    int pendingCount = request.RemainingCount - spawnedCount;
                    if (pendingCount > 0)
                    {
                        _pendingSpawns.Enqueue(
                            new SpawnRequest(request.Spawner, pendingCount));
                    }
                }
            }
        }

        private int SpawnFrom(
            EnemySpawner spawner,
            int requestedCount,
            List<Vector3> reservedPositions)
        {
            // A zero or negative count spawns nothing and returns 0 without calling the spawner.
            if (requestedCount <= 0)
                return 0;

            int spawnedCount = 0;
            for (int index = 0; index < requestedCount; index++)
            {
                // The cap is checked before each enemy, and the first failed TrySpawn ends the
                // batch. The returned count can therefore be below requestedCount.
                if (_ownerByEnemy.Count >= _spawnRefs.MaximumActiveEnemies
                    || !spawner.TrySpawn(
                        _playerRuntime.transform.position,
                        reservedPositions,
                        out EnemyRuntime runtime))
                {
                    break;
                }

                RegisterOwnership(spawner, runtime);
                // Adds the new enemy's position so the next TrySpawn in this pass receives it.
                reservedPositions.Add(runtime.transform.position);
                spawnedCount++;
            }

            return spawnedCount;
        }

        private void RegisterOwnership(EnemySpawner spawner, EnemyRuntime runtime)
        {
            if (runtime == null)
                throw new ArgumentNullException(nameof(runtime));

            EntityId enemyId = runtime.EntityId;
            try
            {
                // Dictionary.Add throws on a duplicate id. The enemy just spawned is then
                // despawned again, so it does not stay in the scene without an owner.
                _ownerByEnemy.Add(enemyId, spawner);
            }
            catch (Exception exception)
            {
                try
                {
                    spawner.Despawn(enemyId);
                }
                catch (Exception rollbackException)
                {
                    throw new AggregateException(
                        "Ошибка регистрации enemy ownership сопровождалась ошибкой rollback.",
                        exception,
                        rollbackException);
                }

                // After a successful rollback the original exception is rethrown unchanged.
                throw;
            }
        }

        private List<Vector3> CreateReservedPositions()
        {
            // Reads every bound enemy, not only the ones owned here. A destroyed Unity object
            // compares equal to null and stops the snapshot with an exception.
            List<Vector3> positions = new List<Vector3>(_runtimeBindings.EnemyCount);
            for (int index = 0; index < _runtimeBindings.EnemyCount; index++)
            {
                EnemyRuntime runtime = _runtimeBindings.Enemies[index];
                if (runtime == null)
                    throw new InvalidOperationException("Runtime bindings содержит уничтоженный Enemy Runtime.");

                positions.Add(runtime.transform.position);
            }

            return positions;
        }

        private void DisposeActiveEnemies(ICollection<Exception> cleanupFailures)
        {
            // Copies the keys because the dictionary is changed inside the loop.
            List<EntityId> enemyIds = new List<EntityId>(_ownerByEnemy.Keys);
            for (int index = 0; index < enemyIds.Count; index++)
            {
                EntityId enemyId = enemyIds[index];
                if (!_ownerByEnemy.TryGetValue(enemyId, out EnemySpawner spawner))
                {
                    cleanupFailures.Add(new InvalidOperationException(
                        $"EnemyEntity {enemyId} потерял " +
                        "ownership во время teardown."));
                    // Without an owner there is no spawner to call, so the enemy is removed
                    // directly from bindings and world.
                    ForceDetachEnemy(enemyId, cleanupFailures);
                    continue;
                }

                try
                {
                    spawner.Despawn(enemyId);
                }
                catch (Exception exception)
                {
                    cleanupFailures.Add(exception);
                    // A failed Despawn is recorded and followed by a forced detach, so one bad
                    // enemy does not stop teardown of the rest.
                    ForceDetachEnemy(enemyId, cleanupFailures);
                }
                finally
                {
                    // Runs whether or not Despawn threw, so the entry never survives teardown.
                    _ownerByEnemy.Remove(enemyId);
                }
            }

            // Empties the map even if an id was skipped or an entry was left by a callback.
            _ownerByEnemy.Clear();
        }

        private void ForceDetachEnemy(
            EntityId enemyId,
            ICollection<Exception> cleanupFailures)
        {
            // Each store is checked first, so only the stores that still hold the enemy are
            // touched.
            if (_runtimeBindings.TryGetEnemy(enemyId, out _))
            {
                TryCleanupStep(() => _runtimeBindings.UnbindEnemy(enemyId), cleanupFailures);
            }

            if (_sceneWorld.TryGetEnemyState(enemyId, out _))
            {
                TryCleanupStep(
                    () =>
                    {
                        // Turns RemoveEnemy's failure result into an exception, so TryCleanupStep
                        // records it like any thrown error.
                        if (_sceneWorld.RemoveEnemy(enemyId).IsFailure)
                        {
                            throw new InvalidOperationException(
                                "Force teardown не нашёл " +
                                $"EnemyEntity {enemyId}.");
                        }
                    },
                    cleanupFailures);
            }
        }

        private static void TryCleanupStep(
            Action action,
            ICollection<Exception> cleanupFailures)
        {
            try
            {
                // Exceptions are collected rather than rethrown, so the caller can try every step
                // and report all failures together.
                action();
            }
            catch (Exception exception)
            {
                cleanupFailures.Add(exception);
            }
        }

        private void EnsureReady()
        {
            EnsureNotDisposed();
            // Disposal is checked first, so a disposed orchestrator raises
            // ObjectDisposedException, not the not-initialized error.
            if (!_isInitialized)
                throw new InvalidOperationException("EnemySpawnOrchestrator ещё не инициализирован.");
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(EnemySpawnOrchestrator));
        }

        private static void EnsureInitializedEntityId(EntityId enemyId)
        {
            if (!enemyId.IsInitialized)
                throw new ArgumentException("Идентификатор врага должен быть инициализирован.", nameof(enemyId));
        }

        /// <summary>
        /// Immutable batch record. Its constructor rejects a null spawner and a count of zero or
        /// less, so every queued request has at least one enemy left.
        /// </summary>
        private readonly struct SpawnRequest
        {
            public SpawnRequest(EnemySpawner spawner, int remainingCount)
            {
                Spawner = spawner ?? throw new ArgumentNullException(nameof(spawner));
                if (remainingCount <= 0)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(remainingCount),
                        "Оставшееся количество spawn должно быть больше нуля.");
                }

                RemainingCount = remainingCount;
            }

            public EnemySpawner Spawner { get; }
            public int RemainingCount { get; }
        }
    }
}
