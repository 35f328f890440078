/*
 * Pools homing projectile instances per prefab and runs every launched projectile through its
 * fixed and presentation ticks. Each prefab gets a bucket holding every instance created for it
 * (Owned) and those ready to rent (Available). Rent launches an instance and moves it into
 * _active, and ReturnActiveAt sends it back when FixedTick sees it Completed or when ClearActive
 * runs. During FixedTick the service resolves the current target centre from the runtime bindings
 * and hands it to the projectile. The interception methods call Intercept on eligible projectiles
 * inside a box or capsule. Dispose destroys all owned instances, after which every public method
 * except Dispose and the count properties throws.
 */
using System;
using System.Collections.Generic;
using Raid.Core.Space;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Runtime;
using Raid.Unity.Audio;
using UnityEngine;

namespace Raid.Gameplay.Unity.Projectiles.Homing
{
    public sealed class HomingProjectileRuntimeService : IDisposable
    {
        /// <summary>
        /// Keyed by the prefab asset reference, so each distinct prefab gets its own bucket.
        /// </summary>
        private readonly Dictionary<HomingProjectileRuntime2D, PoolBucket>
            _buckets = new Dictionary<HomingProjectileRuntime2D, PoolBucket>();

        /// <summary>
        /// Projectiles currently launched. Order is not kept, because removal swaps the last entry
        /// into the freed slot.
        /// </summary>
        private readonly List<ActiveProjectile> _active = new List<ActiveProjectile>();

        /// <summary>
        /// Created once here and shared by both interception queries.
        /// </summary>
        private readonly ProjectileInterceptionOcclusion2D _interceptionOcclusion;

        private readonly ISceneSoundService _soundService;
        private readonly Transform _runtimeRoot;
        private readonly IGameplayRuntimeInputSink _runtimeInputs;
        private readonly GameplayRuntimeBindings _runtimeBindings;
        private readonly CombatTargetColliderResolver2D _colliderResolver;

        private bool _isDisposed;

        // ---------------------------------------------------------------------
        // Construction
        // ---------------------------------------------------------------------

        public HomingProjectileRuntimeService(
            Transform runtimeRoot,
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ISceneSoundService soundService)
        {
            // Every dependency is required. The collider resolver built below is handed to each
            // projectile's FixedTick, and the sound service to each Launch.
            _runtimeRoot = runtimeRoot
                           ?? throw new ArgumentNullException(nameof(runtimeRoot));

            _runtimeInputs = runtimeInputs
                             ?? throw new ArgumentNullException(nameof(runtimeInputs));

            _runtimeBindings = runtimeBindings
                               ?? throw new ArgumentNullException(nameof(runtimeBindings));

            _soundService = soundService
                            ?? throw new ArgumentNullException(
                                nameof(soundService));

            _colliderResolver = new CombatTargetColliderResolver2D(
                runtimeBindings);

            _interceptionOcclusion = new ProjectileInterceptionOcclusion2D();
        }

        // ---------------------------------------------------------------------
        // Inspection
        // ---------------------------------------------------------------------

        public int ActiveCount => _active.Count;

        /// <summary>
        /// Sums over all buckets on each read, so the cost grows with the number of prefabs.
        /// </summary>
        public int AvailableCount
        {
            get
            {
                var count = 0;

                foreach (var bucket in _buckets.Values)
                    count += bucket.Available.Count;

                return count;
            }
        }

        /// <summary>
        /// Includes both rented and idle instances, because renting does not remove an instance
        /// from Owned.
        /// </summary>
        public int OwnedCount
        {
            get
            {
                var count = 0;

                foreach (var bucket in _buckets.Values)
                    count += bucket.Owned.Count;

                return count;
            }
        }

        // ---------------------------------------------------------------------
        // Pool management
        // ---------------------------------------------------------------------

        public void Prewarm(
            HomingProjectileRuntime2D prefab,
            int targetOwnedCount)
        {
            // Validation runs before the bucket is created, so an invalid prefab never leaves an
            // empty bucket behind.
            EnsureNotDisposed();
            ValidatePrefab(prefab);

            if (targetOwnedCount < 0)
                throw new ArgumentOutOfRangeException(
                    nameof(targetOwnedCount),
                    targetOwnedCount,
                    "Размер homing pool не может быть отрицательным.");

            var bucket = GetOrCreateBucket(prefab);

            // Only grows the bucket until Owned reaches the target, counting instances already
            // rented, and never shrinks it. Example: with 3 owned and a target of 5, two new idle
            // instances are pushed; with a target of 2, nothing happens.
            while (bucket.Owned.Count < targetOwnedCount)
            {
                var runtime = CreateInstance(bucket);
                bucket.Available.Push(runtime);
            }
        }

        public HomingProjectileRuntime2D Rent(
            HomingProjectileRuntime2D prefab,
            in HomingProjectileLaunchData2D launchData)
        {
            EnsureNotDisposed();
            ValidatePrefab(prefab);

            if (!launchData.IsInitialized)
                throw new ArgumentException(
                    "Launch data должны быть инициализированы.",
                    nameof(launchData));

            var bucket = GetOrCreateBucket(prefab);
            // Either reuses an idle instance or instantiates a new one, which CreateInstance has
            // already registered in Owned.
            var runtime = TakeAvailableOrCreate(bucket);

            try
            {
                // Passing false for worldPositionStays keeps the instance's local transform values
                // when it is placed under the runtime root.
                runtime.transform.SetParent(_runtimeRoot, false);

                runtime.Launch(
                    in launchData,
                    _soundService);

                // Activation comes after Launch, so the object is enabled with its launch state
                // already applied.
                runtime.gameObject.SetActive(true);

                // The entry is added only after launch and activation succeed, so a failure never
                // leaves a half-launched entry in _active.
                _active.Add(new ActiveProjectile(
                    runtime,
                    bucket));

                return runtime;
            }
            catch
            {
                // On failure the instance is reset, hidden and pushed back as available instead of
                // being destroyed, and it stays in Owned. The original exception is then rethrown.
                if (runtime != null)
                {
                    runtime.ResetForPool();
                    runtime.gameObject.SetActive(false);
                    runtime.transform.SetParent(_runtimeRoot, false);
                    bucket.Available.Push(runtime);
                }

                throw;
            }
        }


        /// <summary>
        /// Calls Intercept on each active projectile that meets three tests: the interceptor's
        /// faction may destroy it, it overlaps the axis-aligned box, and the world does not occlude
        /// it from interceptionOrigin. Returns how many were hit. Intercepted projectiles are not
        /// removed here, because _active changes only through ReturnActiveAt.
        /// </summary>
        public int DestroyProjectilesIntersectingBox(
            WorldPosition2D interceptionOrigin,
            WorldPosition2D boxCenter,
            float boxWidth,
            float boxHeight,
            CreatureFaction interceptorFaction)
        {
            EnsureNotDisposed();

            EnsureFinite(interceptionOrigin.X, nameof(interceptionOrigin));
            EnsureFinite(interceptionOrigin.Y, nameof(interceptionOrigin));

            EnsureFinite(
                boxCenter.X,
                nameof(boxCenter));

            EnsureFinite(
                boxCenter.Y,
                nameof(boxCenter));

            EnsurePositiveFinite(
                boxWidth,
                nameof(boxWidth));

            EnsurePositiveFinite(
                boxHeight,
                nameof(boxHeight));

            // Neutral is rejected with an exception rather than simply matching no projectiles.
            if (interceptorFaction == CreatureFaction.Neutral)
                throw new ArgumentOutOfRangeException(
                    nameof(interceptorFaction),
                    interceptorFaction,
                    "Neutral faction не может уничтожать projectile через interception.");

            var destroyedCount = 0;

            // The faction check runs first, then the shape overlap, and the world occlusion query
            // last, so occlusion is queried only for projectiles already in range.
            for (var index = _active.Count - 1; index >= 0; index--)
            {
                var active = _active[index];
                var runtime = active.Runtime;

                // Unity's null comparison is also true for a destroyed object, so a projectile
                // destroyed by other code is reported here instead of being processed.
                if (runtime == null)
                    throw new InvalidOperationException(
                        "Активный homing projectile был уничтожен вне pool.");

                if (!runtime.IsActive)
                    throw new InvalidOperationException(
                        "Active homing list содержит неактивный runtime.");

                if (!runtime.CanBeInterceptedBy(
                        interceptorFaction,
                        ProjectileInterceptionCapabilities.Destructible))
                    continue;

                if (!runtime.IntersectsAxisAlignedBox(
                        boxCenter,
                        boxWidth,
                        boxHeight))
                    continue;

                if (_interceptionOcclusion.IsOccludedByWorld(
                        interceptionOrigin,
                        runtime.Position))
                    continue;

                runtime.Intercept();
                destroyedCount++;
            }

            return destroyedCount;
        }


        /// <summary>
        /// Same flow as the box version, with a capsule given by centre, length, radius and
        /// rotation in degrees. The angle only has to be finite, while length and radius must be
        /// positive.
        /// </summary>
        public int DestroyProjectilesIntersectingCapsule(
            WorldPosition2D interceptionOrigin,
            WorldPosition2D capsuleCenter,
            float capsuleLength,
            float capsuleRadius,
            float capsuleAngleDegrees,
            CreatureFaction interceptorFaction)
        {
            EnsureNotDisposed();

            EnsureFinite(interceptionOrigin.X, nameof(interceptionOrigin));
            EnsureFinite(interceptionOrigin.Y, nameof(interceptionOrigin));

            EnsureFinite(
                capsuleCenter.X,
                nameof(capsuleCenter));

            EnsureFinite(
                capsuleCenter.Y,
                nameof(capsuleCenter));

            EnsurePositiveFinite(
                capsuleLength,
                nameof(capsuleLength));

            EnsurePositiveFinite(
                capsuleRadius,
                nameof(capsuleRadius));

            EnsureFinite(
                capsuleAngleDegrees,
                nameof(capsuleAngleDegrees));

            if (interceptorFaction == CreatureFaction.Neutral)
                throw new ArgumentOutOfRangeException(
                    nameof(interceptorFaction),
                    interceptorFaction,
                    "Neutral faction не может уничтожать projectile через interception.");

            var destroyedCount = 0;

            for (var index = _active.Count - 1; index >= 0; index--)
            {
                var active = _active[index];
                var runtime = active.Runtime;

                if (runtime == null)
                    throw new InvalidOperationException(
                        "Активный homing projectile был уничтожен вне pool.");

                if (!runtime.IsActive)
                    throw new InvalidOperationException(
                        "Active homing list содержит неактивный runtime.");

                if (!runtime.CanBeInterceptedBy(
                        interceptorFaction,
                        ProjectileInterceptionCapabilities.Destructible))
                    continue;

                if (!runtime.IntersectsCapsule(
                        capsuleCenter,
                        capsuleLength,
                        capsuleRadius,
                        capsuleAngleDegrees))
                    continue;

                if (_interceptionOcclusion.IsOccludedByWorld(
                        interceptionOrigin,
                        runtime.Position))
                    continue;

                runtime.Intercept();
                destroyedCount++;
            }

            return destroyedCount;
        }

        // ---------------------------------------------------------------------
        // Simulation
        // ---------------------------------------------------------------------

        public void FixedTick(float fixedDeltaTime)
        {
            // Advances every active projectile by one fixed step and returns each one whose State
            // reads Completed after its tick. The step may be zero but not negative or non-finite.
            EnsureNotDisposed();

            EnsureNonNegativeFinite(
                fixedDeltaTime,
                nameof(fixedDeltaTime));

            // Backward iteration pairs with the swap removal in RemoveActiveAt. Example: when
            // index 1 of 3 is returned, the entry from index 2, already ticked, moves into slot 1
            // and the loop continues at index 0, so no projectile is skipped or ticked twice.
            for (var index = _active.Count - 1; index >= 0; index--)
            {
                var active = _active[index];
                var runtime = active.Runtime;

                if (runtime == null)
                    throw new InvalidOperationException(
                        "Активный homing projectile был уничтожен вне pool.");

                if (!runtime.IsActive)
                    throw new InvalidOperationException(
                        "Active homing list содержит неактивный runtime.");

                // A target point is resolved only for Flying projectiles. In any other state the
                // projectile gets hasTarget false and the default position.
                var hasTarget = false;
                var targetPoint = default(WorldPosition2D);

                if (runtime.State == HomingProjectileRuntimeState.Flying)
                    hasTarget = TryResolveTargetPoint(
                        runtime.LaunchData.Attack,
                        out targetPoint);

                runtime.FixedTick(
                    fixedDeltaTime,
                    hasTarget,
                    targetPoint,
                    _runtimeInputs,
                    _colliderResolver);

                if (runtime.State == HomingProjectileRuntimeState.Completed)
                    ReturnActiveAt(index);
            }
        }

        /// <summary>
        /// Forwards the leftover fraction of the fixed step to each projectile's presentation. The
        /// list is walked forward because nothing is removed during this pass.
        /// </summary>
        public void TickPresentation(float fixedRemainder)
        {
            EnsureNotDisposed();

            EnsureNonNegativeFinite(
                fixedRemainder,
                nameof(fixedRemainder));

            for (var index = 0; index < _active.Count; index++)
            {
                var runtime = _active[index].Runtime;

                if (runtime == null)
                    throw new InvalidOperationException(
                        "Активный homing projectile был уничтожен вне pool.");

                if (!runtime.IsActive)
                    throw new InvalidOperationException(
                        "Active homing list содержит неактивный runtime.");

                runtime.TickPresentation(fixedRemainder);
            }
        }

        /// <summary>
        /// Zero is rejected here, unlike EnsureNonNegativeFinite, which the tick methods use.
        /// </summary>
        private static void EnsurePositiveFinite(
            float value,
            string parameterName)
        {
            if (float.IsNaN(value)
                || float.IsInfinity(value)
                || value <= 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и положительным.");
            }
        }

        private static void EnsureFinite(
            float value,
            string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным.");
            }
        }

        /// <summary>
        /// Returns every active projectile to its bucket without destroying any, so the pools stay
        /// usable afterwards.
        /// </summary>
        public void ClearActive()
        {
            EnsureNotDisposed();

            for (var index = _active.Count - 1; index >= 0; index--)
                ReturnActiveAt(index);
        }

        // ---------------------------------------------------------------------
        // Termination
        // ---------------------------------------------------------------------

        public void Dispose()
        {
            // A second call does nothing.
            if (_isDisposed)
                return;

            _isDisposed = true;

            // References are copied out and every collection is cleared before any object is
            // destroyed, so the service keeps no entries that point at destroyed objects.
            var ownedRuntimes = new List<HomingProjectileRuntime2D>(
                OwnedCount);

            foreach (var bucket in _buckets.Values)
            {
                foreach (var runtime in bucket.Owned)
                    ownedRuntimes.Add(runtime);

                bucket.Available.Clear();
                bucket.Owned.Clear();
            }

            _active.Clear();
            _buckets.Clear();

            for (var index = 0; index < ownedRuntimes.Count; index++)
                DestroyRuntime(ownedRuntimes[index]);
        }

        /// <summary>
        /// Resolves the centre of the intended target's bounds at this moment. Player attacks look
        /// up an enemy by id, and enemy attacks accept only the bound player with a matching id.
        /// Any other faction, or a missing target, yields false.
        /// </summary>
        private bool TryResolveTargetPoint(
            CreatureAttackPayload attack,
            out WorldPosition2D targetPoint)
        {
            if (!attack.HasIntendedTarget)
            {
                targetPoint = default;
                return false;
            }

            switch (attack.SourceFaction)
            {
                case CreatureFaction.Player:
                    if (!_runtimeBindings.TryGetEnemy(
                            attack.IntendedTargetId,
                            out EnemyRuntime enemy))
                    {
                        targetPoint = default;
                        return false;
                    }

                    targetPoint = enemy.CaptureBoundsObservation().Center;
                    return true;

                case CreatureFaction.Enemy:
                    if (!_runtimeBindings.HasPlayer)
                    {
                        targetPoint = default;
                        return false;
                    }

                    var player = _runtimeBindings.Player;

                    // An enemy attack aimed at an id other than the current player's gets no
                    // target point.
                    if (player.EntityId != attack.IntendedTargetId)
                    {
                        targetPoint = default;
                        return false;
                    }

                    targetPoint = player.CaptureBoundsObservation().Center;
                    return true;

                default:
                    targetPoint = default;
                    return false;
            }
        }

        // ---------------------------------------------------------------------
        // Internals
        // ---------------------------------------------------------------------

        private PoolBucket GetOrCreateBucket(
            HomingProjectileRuntime2D prefab)
        {
            if (_buckets.TryGetValue(prefab, out var bucket))
                return bucket;

            bucket = new PoolBucket(prefab);
            _buckets.Add(prefab, bucket);
            return bucket;
        }

        /// <summary>
        /// Pops until it finds a live instance. Popped entries that compare equal to null, such as
        /// destroyed objects, are also removed from Owned. When the stack runs out, a new instance
        /// is created.
        /// </summary>
        private HomingProjectileRuntime2D TakeAvailableOrCreate(
            PoolBucket bucket)
        {
            while (bucket.Available.Count > 0)
            {
                var runtime = bucket.Available.Pop();

                if (runtime != null)
                    return runtime;

                bucket.Owned.Remove(runtime);
            }

            return CreateInstance(bucket);
        }

        private HomingProjectileRuntime2D CreateInstance(
            PoolBucket bucket)
        {
            var runtime = UnityEngine.Object.Instantiate(
                bucket.Prefab,
                _runtimeRoot);

            // Sets the copy's name to the prefab's name, dropping the suffix Instantiate adds.
            runtime.name = bucket.Prefab.name;

            // The copy is validated, reset and deactivated before it is registered, so every
            // instance in Owned starts hidden and in its pooled state.
            runtime.ValidateConfiguration();
            runtime.ResetForPool();
            runtime.gameObject.SetActive(false);

            // If the set already holds this reference, the new copy is destroyed before throwing
            // so it does not stay in the scene unregistered.
            if (!bucket.Owned.Add(runtime))
            {
                DestroyRuntime(runtime);
                throw new InvalidOperationException(
                    "Созданный homing projectile уже зарегистрирован в bucket.");
            }

            return runtime;
        }

        /// <summary>
        /// Removes the entry, then restores the instance to its pooled state: reset, deactivated,
        /// placed under the runtime root with zero local position and identity rotation, and pushed
        /// onto its own bucket's stack.
        /// </summary>
        private void ReturnActiveAt(int index)
        {
            var active = _active[index];
            var runtime = active.Runtime;

            // A destroyed instance throws before the list is touched, so _active is left
            // unchanged.
            if (runtime == null)
                throw new InvalidOperationException(
                    "Возвращаемый homing projectile был уничтожен вне pool.");

            RemoveActiveAt(index);

            runtime.ResetForPool();
            runtime.gameObject.SetActive(false);
            runtime.transform.SetParent(_runtimeRoot, false);
            runtime.transform.localPosition = Vector3.zero;
            runtime.transform.localRotation = Quaternion.identity;

            active.Bucket.Available.Push(runtime);
        }

        private void RemoveActiveAt(int index)
        {
            // Swap-and-pop: the last entry overwrites the removed one. This keeps removal constant
            // time but changes the order of the list.
            var lastIndex = _active.Count - 1;

            if (index != lastIndex)
                _active[index] = _active[lastIndex];

            _active.RemoveAt(lastIndex);
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(
                    nameof(HomingProjectileRuntimeService));
        }

        private static void ValidatePrefab(
            HomingProjectileRuntime2D prefab)
        {
            if (prefab == null)
                throw new ArgumentNullException(nameof(prefab));

            // A scene object has a valid scene while a prefab asset does not, so passing a scene
            // instance as the prefab is rejected.
            if (prefab.gameObject.scene.IsValid())
                throw new ArgumentException(
                    "Homing projectile prefab должен ссылаться на prefab asset.",
                    nameof(prefab));

            // The prefab itself is validated on every Prewarm and Rent call, and each copy is
            // validated again in CreateInstance.
            prefab.ValidateConfiguration();
        }

        private static void DestroyRuntime(
            HomingProjectileRuntime2D runtime)
        {
            if (runtime == null)
                return;

            // Destroy is deferred to the end of the frame and works in play mode. Outside play
            // mode, DestroyImmediate is used instead.
            if (UnityEngine.Application.isPlaying)
            {
                UnityEngine.Object.Destroy(runtime.gameObject);
                return;
            }

            UnityEngine.Object.DestroyImmediate(runtime.gameObject);
        }

        private static void EnsureNonNegativeFinite(
            float value,
            string parameterName)
        {
            if (float.IsNaN(value)
                || float.IsInfinity(value)
                || value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Fixed delta time должен быть конечным и неотрицательным.");
            }
        }

        /// <summary>
        /// Pool state for one prefab. Owned holds every tracked instance, rented or not, and
        /// Available is the idle subset, handed out last-in, first-out.
        /// </summary>
        private sealed class PoolBucket
        {
            public PoolBucket(
                HomingProjectileRuntime2D prefab)
            {
                Prefab = prefab
                         ?? throw new ArgumentNullException(
                             nameof(prefab));

                Available =
                    new Stack<HomingProjectileRuntime2D>();

                Owned =
                    new HashSet<HomingProjectileRuntime2D>();
            }

            public HomingProjectileRuntime2D Prefab { get; }
            public Stack<HomingProjectileRuntime2D> Available { get; }
            public HashSet<HomingProjectileRuntime2D> Owned { get; }
        }

        /// <summary>
        /// Pairs an active instance with the bucket it must return to, so ReturnActiveAt needs no
        /// dictionary lookup.
        /// </summary>
        private readonly struct ActiveProjectile
        {
            public ActiveProjectile(
                HomingProjectileRuntime2D runtime,
                PoolBucket bucket)
            {
                Runtime = runtime
                          ?? throw new ArgumentNullException(
                              nameof(runtime));

                Bucket = bucket
                         ?? throw new ArgumentNullException(
                             nameof(bucket));
            }

            public HomingProjectileRuntime2D Runtime { get; }
            public PoolBucket Bucket { get; }
        }
    }
}
