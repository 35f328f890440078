/*
 * Pools projectile instances per prefab and drives the ones currently in flight. Each prefab maps
 * to a bucket that holds every instance created for it (Owned) and the idle ones ready for reuse
 * (Available). A rented instance leaves Available, is launched, and is recorded in the active list
 * together with its bucket, so it can later be pushed back onto the right stack. FixedTick, the
 * two interception methods and ClearActive all return instances through ReturnActiveAt, which
 * resets and deactivates them. Dispose destroys every owned instance, active or idle, after which
 * Prewarm, Rent, the tick, interception and ClearActive methods throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Unity.Audio;
using UnityEngine;

namespace Raid.Gameplay.Unity.Projectiles
{
    /// <summary>
    /// Runtime operator активных projectile instances.
    /// Владеет prefab-specific пулами и реестром активных rented instances.
    /// </summary>
    public sealed class ProjectileRuntimeService : IDisposable
    {
        private readonly Transform _runtimeRoot;
        private readonly IGameplayRuntimeInputSink _runtimeInputs;
        private readonly ISceneSoundService _soundService;
        /// <summary>
        /// Built from the bindings in the constructor; the bindings themselves are not stored, so
        /// FixedTick takes them again on each call.
        /// </summary>
        private readonly CombatTargetColliderResolver2D _colliderResolver;
        /// <summary>
        /// Shared by both interception methods to skip projectiles that world geometry hides from
        /// the interception origin.
        /// </summary>
        private readonly ProjectileInterceptionOcclusion2D _interceptionOcclusion;
        /// <summary>
        /// Keyed by prefab asset; an instance stays in its bucket's Owned set until Dispose,
        /// whether idle or active, unless it is found destroyed while being taken from Available.
        /// </summary>
        private readonly Dictionary<ProjectileRuntime2D, PoolBucket> _buckets = new();
        /// <summary>
        /// Unordered: removal swaps the last entry into the freed slot, so entries move, and any
        /// loop that removes must run from the end.
        /// </summary>
        private readonly List<ActiveProjectile> _active = new();

        private bool _isDisposed;

        public ProjectileRuntimeService(
            Transform runtimeRoot,
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ISceneSoundService soundService)
        {
            _runtimeRoot = runtimeRoot ?? throw new ArgumentNullException(nameof(runtimeRoot));
            _runtimeInputs = runtimeInputs
                             ?? throw new ArgumentNullException(nameof(runtimeInputs));

            if (runtimeBindings == null)
                throw new ArgumentNullException(nameof(runtimeBindings));

            _soundService = soundService
                            ?? throw new ArgumentNullException(nameof(soundService));

            _colliderResolver = new CombatTargetColliderResolver2D(runtimeBindings);
            _interceptionOcclusion = new ProjectileInterceptionOcclusion2D();
        }

        public int ActiveCount => _active.Count;

        /// <summary>
        /// Sums idle instances across all buckets on every read, so the cost grows with the number
        /// of prefabs seen.
        /// </summary>
        public int AvailableCount
        {
            get
            {
                var count = 0;

                foreach (var bucket in _buckets.Values)
                {
                    count += bucket.Available.Count;
                }

                return count;
            }
        }

        /// <summary>
        /// Includes active instances as well as idle ones, since rented instances never leave
        /// Owned.
        /// </summary>
        public int OwnedCount
        {
            get
            {
                var count = 0;

                foreach (var bucket in _buckets.Values)
                {
                    count += bucket.Owned.Count;
                }

                return count;
            }
        }

        public void Prewarm(ProjectileRuntime2D prefab, int targetOwnedCount)
        {
            EnsureNotDisposed();
            ValidatePrefab(prefab);

            // Zero is allowed and only creates an empty bucket for the prefab.
            if (targetOwnedCount < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(targetOwnedCount),
                    targetOwnedCount,
                    "Целевой размер projectile pool не может быть отрицательным.");
            }

            PoolBucket bucket = GetOrCreateBucket(prefab);

            // Only grows the pool. Owned counts active instances too, so with 3 owned of which 2
            // are active, a target of 5 creates 2 more and leaves 3 available; a target below the
            // owned count creates none.
            while (bucket.Owned.Count < targetOwnedCount)
            {
                ProjectileRuntime2D runtime = CreateInstance(bucket);
                bucket.Available.Push(runtime);
            }
        }

        public ProjectileRuntime2D Rent(
            ProjectileRuntime2D prefab,
            in ProjectileLaunchData2D launchData)
        {
            EnsureNotDisposed();
            ValidatePrefab(prefab);

            if (!launchData.IsInitialized)
            {
                throw new ArgumentException(
                    "Launch data должны быть инициализированы.",
                    nameof(launchData));
            }

            PoolBucket bucket = GetOrCreateBucket(prefab);
            // Reuses the most recently returned instance when one exists, otherwise instantiates a
            // new one.
            ProjectileRuntime2D runtime = TakeAvailableOrCreate(bucket);

            try
            {
                runtime.transform.SetParent(_runtimeRoot, false);
                runtime.Launch(in launchData, _soundService);
                // The instance is switched on only after Launch returns, so a Launch that throws
                // leaves it inactive.
                runtime.gameObject.SetActive(true);

                // Recorded as active last, so a failure in any earlier step never leaves a
                // half-launched entry in the list.
                _active.Add(new ActiveProjectile(runtime, bucket));
                return runtime;
            }
            catch
            {
                // On failure the instance goes back to Available in a reset, inactive state and
                // stays in Owned, and the original exception is rethrown.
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

        public void FixedTick(
            float fixedDeltaTime,
            GameplayRuntimeBindings runtimeBindings,
            ExplosiveAreaHitEmitter2D impactAreaHitEmitter)
        {
            EnsureNotDisposed();

            // Zero is accepted; negative, NaN or infinite steps throw before any projectile is
            // touched.
            if (float.IsNaN(fixedDeltaTime)
                || float.IsInfinity(fixedDeltaTime)
                || fixedDeltaTime < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(fixedDeltaTime),
                    fixedDeltaTime,
                    "Fixed delta time должен быть конечным и неотрицательным.");
            }

            if (runtimeBindings == null)
                throw new ArgumentNullException(nameof(runtimeBindings));

            if (impactAreaHitEmitter == null)
                throw new ArgumentNullException(nameof(impactAreaHitEmitter));

            // Runs from the end because ReturnActiveAt moves the last entry into the removed slot.
            // With [A, B, C], finishing A at index 0 moves C there, and C was already ticked at
            // index 2.
            for (var index = _active.Count - 1; index >= 0; index--)
            {
                ActiveProjectile activeProjectile = _active[index];
                ProjectileRuntime2D runtime = activeProjectile.Runtime;

                // Unity's overloaded null check also catches an instance destroyed elsewhere; that
                // breaks the pool's ownership, so it is reported instead of skipped.
                if (runtime == null)
                {
                    throw new InvalidOperationException(
                        "Активный projectile был уничтожен вне projectile pool.");
                }

                if (!runtime.IsActive)
                {
                    throw new InvalidOperationException(
                        "Active projectile list содержит неактивный runtime.");
                }

                // A true result means the projectile's flight is over, and it is returned to its
                // bucket in the same tick.
                bool finished = runtime.FixedTick(
                    fixedDeltaTime,
                    _runtimeInputs,
                    _colliderResolver,
                    runtimeBindings,
                    impactAreaHitEmitter);

                if (finished)
                {
                    ReturnActiveAt(index);
                }
            }
        }

        public void TickPresentation(float fixedRemainder)
        {
            EnsureNotDisposed();

            if (float.IsNaN(fixedRemainder)
                || float.IsInfinity(fixedRemainder)
                || fixedRemainder < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(fixedRemainder),
                    fixedRemainder,
                    "Fixed remainder должен быть конечным и неотрицательным.");
            }

            // This pass only updates presentation and removes nothing, so a forward loop is
            // enough.
            for (var index = 0; index < _active.Count; index++)
            {
                ActiveProjectile activeProjectile = _active[index];
                ProjectileRuntime2D runtime = activeProjectile.Runtime;

                if (runtime == null)
                {
                    throw new InvalidOperationException(
                        "Активный projectile был уничтожен вне projectile pool.");
                }

                if (!runtime.IsActive)
                {
                    throw new InvalidOperationException(
                        "Active projectile list содержит неактивный runtime.");
                }

                runtime.TickPresentation(fixedRemainder);
            }
        }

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
            EnsureFinite(boxCenter.X, nameof(boxCenter));
            EnsureFinite(boxCenter.Y, nameof(boxCenter));
            EnsurePositiveFinite(boxWidth, nameof(boxWidth));
            EnsurePositiveFinite(boxHeight, nameof(boxHeight));

            // Faction Neutral is rejected outright instead of matching nothing.
            if (interceptorFaction == CreatureFaction.Neutral)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(interceptorFaction),
                    interceptorFaction,
                    "Neutral faction не может уничтожать projectile через interception.");
            }

            var destroyedCount = 0;

            // Runs backwards for the same swap-removal reason as FixedTick.
            for (var index = _active.Count - 1; index >= 0; index--)
            {
                ActiveProjectile activeProjectile = _active[index];
                ProjectileRuntime2D runtime = activeProjectile.Runtime;

                if (runtime == null)
                {
                    throw new InvalidOperationException(
                        "Активный projectile был уничтожен вне projectile pool.");
                }

                if (!runtime.IsActive)
                {
                    throw new InvalidOperationException(
                        "Active projectile list содержит неактивный runtime.");
                }

                // A projectile is destroyed only if it accepts destruction from this faction,
                // overlaps the box and is not hidden from the interception origin by world
                // geometry; failing any one of the three leaves it in flight.
                if (!runtime.CanBeInterceptedBy(
                        interceptorFaction,
                        ProjectileInterceptionCapabilities.Destructible))
                {
                    continue;
                }

                if (!runtime.IntersectsAxisAlignedBox(boxCenter, boxWidth, boxHeight))
                {
                    continue;
                }

                if (_interceptionOcclusion.IsOccludedByWorld(
                        interceptionOrigin,
                        runtime.Position))
                {
                    continue;
                }

                // Intercepted projectiles go back to the pool rather than being destroyed as
                // objects, and the return value counts them.
                ReturnActiveAt(index);
                destroyedCount += 1;
            }

            return destroyedCount;
        }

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
            EnsureFinite(capsuleCenter.X, nameof(capsuleCenter));
            EnsureFinite(capsuleCenter.Y, nameof(capsuleCenter));
            EnsurePositiveFinite(capsuleLength, nameof(capsuleLength));
            EnsurePositiveFinite(capsuleRadius, nameof(capsuleRadius));
            // The angle only has to be finite; any number of degrees is passed through unchanged.
            EnsureFinite(capsuleAngleDegrees, nameof(capsuleAngleDegrees));

            if (interceptorFaction == CreatureFaction.Neutral)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(interceptorFaction),
                    interceptorFaction,
                    "Neutral faction не может уничтожать projectile через interception.");
            }

            var destroyedCount = 0;

            // Uses the same filter and return path as the box variant, with a rotated capsule in
            // place of the box.
            for (var index = _active.Count - 1; index >= 0; index--)
            {
                ActiveProjectile activeProjectile = _active[index];
                ProjectileRuntime2D runtime = activeProjectile.Runtime;

                if (runtime == null)
                {
                    throw new InvalidOperationException(
                        "Активный projectile был уничтожен вне projectile pool.");
                }

                if (!runtime.IsActive)
                {
                    throw new InvalidOperationException(
                        "Active projectile list содержит неактивный runtime.");
                }

                if (!runtime.CanBeInterceptedBy(
                        interceptorFaction,
                        ProjectileInterceptionCapabilities.Destructible))
                {
                    continue;
                }

                if (!runtime.IntersectsCapsule(
                        capsuleCenter,
                        capsuleLength,
                        capsuleRadius,
                        capsuleAngleDegrees))
                {
                    continue;
                }

                if (_interceptionOcclusion.IsOccludedByWorld(
                        interceptionOrigin,
                        runtime.Position))
                {
                    continue;
                }

                ReturnActiveAt(index);
                destroyedCount += 1;
            }

            return destroyedCount;
        }

        public void ClearActive()
        {
            EnsureNotDisposed();

            // Returns every active projectile to its bucket; idle instances and the buckets
            // themselves are left as they are.
            for (var index = _active.Count - 1; index >= 0; index--)
            {
                ReturnActiveAt(index);
            }
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;

            // Set first, so a second Dispose returns at once.
            _isDisposed = true;

            // Instances are copied out before the collections are cleared, so destruction runs
            // over a stable list after the service has dropped every reference.
            var ownedProjectiles = new List<ProjectileRuntime2D>(OwnedCount);

            foreach (PoolBucket bucket in _buckets.Values)
            {
                foreach (ProjectileRuntime2D runtime in bucket.Owned)
                {
                    ownedProjectiles.Add(runtime);
                }

                bucket.Available.Clear();
                bucket.Owned.Clear();
            }

            _active.Clear();
            _buckets.Clear();

            // Active instances are in Owned too, so projectiles in flight are destroyed along with
            // idle ones.
            for (var index = 0; index < ownedProjectiles.Count; index++)
            {
                DestroyRuntime(ownedProjectiles[index]);
            }
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value <= 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и положительным.");
            }
        }

        private static void EnsureFinite(float value, string parameterName)
        {
            if (!IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private PoolBucket GetOrCreateBucket(ProjectileRuntime2D prefab)
        {
            // Lookup is by prefab reference, so two different prefab assets always get separate
            // buckets.
            if (_buckets.TryGetValue(prefab, out PoolBucket bucket))
                return bucket;

            bucket = new PoolBucket(prefab);
            _buckets.Add(prefab, bucket);

            return bucket;
        }

        private ProjectileRuntime2D TakeAvailableOrCreate(PoolBucket bucket)
        {
            // Pops until it finds a live instance. One destroyed elsewhere compares equal to null
            // through Unity's overloaded operator and is dropped from Owned, so the counts stay
            // consistent.
            while (bucket.Available.Count > 0)
            {
                ProjectileRuntime2D runtime = bucket.Available.Pop();

                if (runtime != null)
                    return runtime;

                bucket.Owned.Remove(runtime);
            }

            return CreateInstance(bucket);
        }

        private ProjectileRuntime2D CreateInstance(PoolBucket bucket)
        {
            // Instantiated directly under the runtime root.
            ProjectileRuntime2D runtime = UnityEngine.Object.Instantiate(
                bucket.Prefab,
                _runtimeRoot);

            // Unity appends "(Clone)" to instantiated names; copying the prefab name removes that
            // suffix.
            runtime.name = bucket.Prefab.name;
            // Reset and deactivated before registration, so every new instance starts idle,
            // whether it is pushed to Available or rented right away.
            runtime.ResetForPool();
            runtime.gameObject.SetActive(false);

            if (!bucket.Owned.Add(runtime))
            {
                DestroyRuntime(runtime);

                throw new InvalidOperationException(
                    "Созданный projectile уже зарегистрирован в prefab bucket.");
            }

            return runtime;
        }

        private void ReturnActiveAt(int index)
        {
            ActiveProjectile activeProjectile = _active[index];
            ProjectileRuntime2D runtime = activeProjectile.Runtime;

            // Checked before the entry is removed, so a destroyed instance stays listed and the
            // exception reaches the caller.
            if (runtime == null)
            {
                throw new InvalidOperationException(
                    "Возвращаемый projectile был уничтожен вне projectile pool.");
            }

            RemoveActiveAt(index);

            // Resets the instance's state, deactivates it and puts it back at the root's origin
            // with no rotation before it becomes available again.
            runtime.ResetForPool();
            runtime.gameObject.SetActive(false);
            runtime.transform.SetParent(_runtimeRoot, false);
            runtime.transform.localPosition = Vector3.zero;
            runtime.transform.localRotation = Quaternion.identity;

            // Pushed onto the stack of the bucket it was rented from, which the active entry
            // remembers.
            activeProjectile.Bucket.Available.Push(runtime);
        }

        /// <summary>
        /// Swap-remove: the last entry fills the gap, so removal costs the same at any index but
        /// list order is lost. With [A, B, C] and index 0, the list becomes [C, B].
        /// </summary>
        private void RemoveActiveAt(int index)
        {
            int lastIndex = _active.Count - 1;

            if (index != lastIndex)
            {
                _active[index] = _active[lastIndex];
            }

            _active.RemoveAt(lastIndex);
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(ProjectileRuntimeService));
        }

        private static void ValidatePrefab(ProjectileRuntime2D prefab)
        {
            // Unity's null check also rejects a destroyed prefab reference.
            if (prefab == null)
                throw new ArgumentNullException(nameof(prefab));

            // Objects loaded from a prefab asset have no valid scene, while scene objects do, so
            // this tells the two apart.
            if (prefab.gameObject.scene.IsValid())
            {
                throw new ArgumentException(
                    "Projectile prefab должен ссылаться на prefab asset, а не на объект сцены.",
                    nameof(prefab));
            }

            prefab.ValidateSoundPresentationConfiguration();
        }

        private static void DestroyRuntime(ProjectileRuntime2D runtime)
        {
            if (runtime == null)
                return;

            // Object.Destroy cannot be used outside play mode, so the editor path destroys
            // immediately.
            if (UnityEngine.Application.isPlaying)
            {
                UnityEngine.Object.Destroy(runtime.gameObject);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(runtime.gameObject);
            }
        }

        private sealed class PoolBucket
        {
            public PoolBucket(ProjectileRuntime2D prefab)
            {
                Prefab = prefab ?? throw new ArgumentNullException(nameof(prefab));
                Available = new Stack<ProjectileRuntime2D>();
                Owned = new HashSet<ProjectileRuntime2D>();
            }

            public ProjectileRuntime2D Prefab { get; }

            public Stack<ProjectileRuntime2D> Available { get; }

            /// <summary>
            /// Holds every instance created for this prefab, idle or active, so OwnedCount and
            /// Dispose cover both.
            /// </summary>
            public HashSet<ProjectileRuntime2D> Owned { get; }
        }

        /// <summary>
        /// Pairs an active instance with its bucket, so ReturnActiveAt knows which Available stack
        /// to push to.
        /// </summary>
        private readonly struct ActiveProjectile
        {
            public ActiveProjectile(ProjectileRuntime2D runtime, PoolBucket bucket)
            {
                Runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
                Bucket = bucket ?? throw new ArgumentNullException(nameof(bucket));
            }

            public ProjectileRuntime2D Runtime { get; }

            public PoolBucket Bucket { get; }
        }
    }
}
