/*
 * Keeps a per-type pool of blood crystal presentation objects and drives them from simulation
 * events. The constructor validates each binding and prewarms one bucket per type id. ApplySpawn
 * rents an instance and records it in the active registry with its rent generation.
 * ApplyPickupResolution, ApplyDespawn and TickPresentations then move it through pickup, HUD
 * flight or world fade until it is pushed back to its bucket. Pickup requests raised by instances
 * go back out as observations through the input sink, filtered by rent generation so callbacks
 * from an earlier rental are dropped.
 */
using System;
using System.Collections.Generic;
using Raid.Core.Space;
using Raid.Gameplay.BloodCrystals;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Unity.Input;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.BloodCrystals
{
    public sealed class BloodCrystalRuntimeService : IDisposable
    {
        private readonly Transform _runtimeRoot;
        private readonly IGameplayRuntimeInputSink _runtimeInputs;
        /// <summary>
        /// Scratch list reused by TickPresentations to snapshot ids, because returning instances
        /// during the tick mutates the active registry.
        /// </summary>
        private readonly List<BloodCrystalId> _presentationIds =
            new List<BloodCrystalId>();
        /// <summary>
        /// One bucket per configured type id, filled only in the constructor.
        /// </summary>
        private readonly Dictionary<BloodCrystalTypeId, PoolBucket> _buckets =
            new Dictionary<BloodCrystalTypeId, PoolBucket>();
        /// <summary>
        /// Crystals currently rented out, keyed by simulation id; each entry remembers its bucket
        /// and the rent generation taken at spawn.
        /// </summary>
        private readonly Dictionary<BloodCrystalId, ActiveCrystal> _active =
            new Dictionary<BloodCrystalId, ActiveCrystal>();
        private readonly List<BloodCrystalId> _hudFlightIds =
            new List<BloodCrystalId>();

        /// <summary>
        /// Set at the start of Dispose. Public entry points then throw, and pickup callbacks are
        /// ignored.
        /// </summary>
        private bool _isDisposed;

        public BloodCrystalRuntimeService(
            Transform runtimeRoot,
            IReadOnlyList<BloodCrystalRuntimeBinding> bindings,
            IGameplayRuntimeInputSink runtimeInputs)
        {
            _runtimeRoot = runtimeRoot ?? throw new ArgumentNullException(nameof(runtimeRoot));
            _runtimeInputs = runtimeInputs ?? throw new ArgumentNullException(nameof(runtimeInputs));

            if (bindings == null)
            {
                throw new ArgumentNullException(nameof(bindings));
            }

            // The collections are field-initialized before this runs, so Dispose can destroy the
            // instances already prewarmed for earlier bindings when a later binding fails
            // validation.
            try
            {
                ConfigureBindings(bindings);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public int ActiveCount => _active.Count;

        /// <summary>
        /// Summed across all buckets on each read, and it counts idle instances only.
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
        /// Includes both idle and rented instances, because renting takes an instance from
        /// Available but never from Owned.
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

        /// <summary>
        /// Rents an instance for the request's drop type, reusing an idle one when possible.
        /// Duplicate ids and types with no binding throw before anything is rented.
        /// </summary>
        public void ApplySpawn(in BloodCrystalSpawnRequest request)
        {
            EnsureNotDisposed();

            if (!request.IsInitialized)
            {
                throw new ArgumentException(
                    "Spawn request должен быть инициализирован.",
                    nameof(request));
            }

            if (_active.ContainsKey(request.Id))
            {
                throw new InvalidOperationException(
                    $"Runtime уже содержит активный кристалл {request.Id}.");
            }

            var typeId = request.DropSnapshot.TypeId;
            if (!_buckets.TryGetValue(typeId, out var bucket))
            {
                throw new InvalidOperationException(
                    $"Для типа кровяного кристалла '{typeId}' отсутствует " +
                    "runtime binding.");
            }

            var runtime = TakeAvailableOrCreate(bucket);
            try
            {
                runtime.transform.SetParent(_runtimeRoot, worldPositionStays: false);
                runtime.gameObject.SetActive(true);
                runtime.Activate(in request);
                // Read after Activate so the registry holds the generation the instance carries
                // for this rental. ActiveCrystal rejects zero, which HandlePickupRequested also
                // treats as invalid.
                var rentGeneration = runtime.RentGeneration;
                _active.Add(
                    request.Id,
                    new ActiveCrystal(runtime, bucket, rentGeneration));
            }
            catch
            {
                // Any failure between reparenting and registration puts the instance back into its
                // bucket, so it is not left enabled outside the registry.
                ReturnUncommitted(runtime, bucket);
                throw;
            }
        }

        /// <summary>
        /// Routes a simulation verdict on a pickup to the handler for the crystal's pickup policy.
        /// </summary>
        public void ApplyPickupResolution(
            in BloodCrystalPickupResolution resolution)
        {
            EnsureNotDisposed();

            if (!resolution.IsInitialized)
            {
                throw new ArgumentException(
                    "Pickup resolution должен быть инициализирован.",
                    nameof(resolution));
            }

            // A rejection for a crystal that is no longer active is ignored. An accepted pickup
            // for such a crystal is a state mismatch and throws.
            if (!_active.TryGetValue(resolution.CrystalId, out var active))
            {
                if (!resolution.WasAccepted)
                {
                    return;
                }

                throw new InvalidOperationException(
                    "Simulation подтвердила pickup для отсутствующего active runtime " +
                    $"{resolution.CrystalId}.");
            }

            ValidateActiveCrystal(resolution.CrystalId, active);

            switch (active.Runtime.DropSnapshot.PickupPolicy)
            {
                case BloodCrystalPickupPolicy.Contact:
                    ApplyContactPickupResolution(in resolution, in active);
                    break;

                case BloodCrystalPickupPolicy.AutomaticPlayer:
                    ApplyAutomaticPickupResolution(in resolution, in active);
                    break;

                default:
                    throw new InvalidOperationException(
                        "Active blood crystal содержит неподдерживаемую pickup policy.");
            }
        }

        /// <summary>
        /// Contact pickups always pass through PendingPickup, so the verdict must match that phase
        /// and the picker recorded on the instance.
        /// </summary>
        private void ApplyContactPickupResolution(
            in BloodCrystalPickupResolution resolution,
            in ActiveCrystal active)
        {
            var runtime = active.Runtime;
            if (runtime.Phase != BloodCrystalRuntimePhase.PendingPickup)
            {
                throw new InvalidOperationException(
                    "Contact pickup resolution получен для runtime вне PendingPickup.");
            }

            if (runtime.PendingPickerEntityId != resolution.PickerEntityId)
            {
                throw new InvalidOperationException(
                    "Pickup resolution относится к другому picker EntityId.");
            }

            if (resolution.WasAccepted)
            {
                runtime.BeginHudPresentation(active.RentGeneration);
                return;
            }

            // An expired rejection sends the instance straight back to the pool. Any other
            // rejection lets the runtime leave the pending state through ResolveRejectedPickup.
            if (resolution.Kind == BloodCrystalPickupResolutionKind.RejectedExpired)
            {
                ReturnActive(resolution.CrystalId, active);
                return;
            }

            runtime.ResolveRejectedPickup(active.RentGeneration);
        }

        /// <summary>
        /// Automatic pickups are accepted directly from World with no pending step, while a
        /// rejection may arrive in either World or PendingPickup.
        /// </summary>
        private void ApplyAutomaticPickupResolution(
            in BloodCrystalPickupResolution resolution,
            in ActiveCrystal active)
        {
            var runtime = active.Runtime;

            if (resolution.WasAccepted)
            {
                if (runtime.Phase != BloodCrystalRuntimePhase.World)
                {
                    throw new InvalidOperationException(
                        "Automatic accepted pickup получен для runtime вне World.");
                }

                runtime.BeginAutomaticHudPresentation(active.RentGeneration);
                return;
            }

            if (resolution.Kind == BloodCrystalPickupResolutionKind.RejectedExpired)
            {
                ReturnActive(resolution.CrystalId, active);
                return;
            }

            // Only a pending instance has a picker to compare. A World instance has nothing to
            // undo, so a rejection there does nothing.
            if (runtime.Phase == BloodCrystalRuntimePhase.PendingPickup)
            {
                if (runtime.PendingPickerEntityId !=
                    resolution.PickerEntityId)
                {
                    throw new InvalidOperationException(
                        "Automatic rejected pickup относится к другому picker EntityId.");
                }

                runtime.ResolveRejectedPickup(active.RentGeneration);
                return;
            }

            if (runtime.Phase == BloodCrystalRuntimePhase.World)
            {
                return;
            }

            throw new InvalidOperationException(
                "Automatic rejected pickup получен для несовместимой runtime-фазы.");
        }

        /// <summary>
        /// Starts the world fade for a crystal the simulation removed. The instance returns to the
        /// pool later, when TickPresentations finishes the fade.
        /// </summary>
        public void ApplyDespawn(in BloodCrystalDespawnRequest request)
        {
            EnsureNotDisposed();

            if (!request.IsInitialized)
            {
                throw new ArgumentException(
                    "Despawn request должен быть инициализирован.",
                    nameof(request));
            }

            if (!_active.TryGetValue(request.Id, out var active))
            {
                throw new InvalidOperationException(
                    "Simulation запросила despawn неизвестного blood crystal runtime " +
                    $"{request.Id}.");
            }

            ValidateActiveCrystal(request.Id, active);

            // The checks are ordered so that HUD flight and a repeated despawn get their own
            // messages before the generic phase check.
            if (active.Runtime.IsHudPresentationActive)
            {
                throw new InvalidOperationException(
                    "Accepted blood crystal не должен получать world despawn во время HUD presentation.");
            }

            if (active.Runtime.IsWorldFadeActive)
            {
                throw new InvalidOperationException(
                    "Blood crystal получил повторный world despawn во время fade-out.");
            }

            if (active.Runtime.Phase != BloodCrystalRuntimePhase.World)
            {
                throw new InvalidOperationException(
                    "World despawn можно применить только к world blood crystal.");
            }

            active.Runtime.BeginWorldFadeOut(active.RentGeneration);
        }

        /// <summary>
        /// Advances every instance in HUD flight or world fade and returns finished ones to the
        /// pool. The result counts only instances that finished from the HudAbsorb phase; for
        /// example, three finishing with two absorbing returns 2.
        /// </summary>
        public int TickPresentations(
            float deltaTime,
            Camera camera,
            bool hasHudTarget,
            ScreenPoint hudTargetCenter)
        {
            EnsureNotDisposed();
            EnsureDeltaTime(deltaTime);
            if (camera == null)
            {
                throw new ArgumentNullException(nameof(camera));
            }
            // Validates the whole registry first, so a runtime destroyed or disabled outside the
            // pool fails here rather than partway through the tick.
            ValidateActiveRuntimes();

            // Ids are copied out because ReturnActive removes entries from _active, and that
            // removal would break direct enumeration of the dictionary.
            _presentationIds.Clear();
            foreach (var pair in _active)
            {
                if (pair.Value.Runtime.IsPresentationActive)
                {
                    _presentationIds.Add(pair.Key);
                }
            }

            // Sorting by id gives the same processing order each frame, whatever order the
            // dictionary enumerates in.
            _presentationIds.Sort();
            var absorbedCount = 0;
            for (var index = 0; index < _presentationIds.Count; index++)
            {
                var id = _presentationIds[index];
                // Re-lookup guard: a snapshot id that is no longer in the registry is skipped.
                if (!_active.TryGetValue(id, out var active))
                {
                    continue;
                }

                var runtime = active.Runtime;
                // The phase is read before ticking because the tick that finishes an absorb can
                // change it.
                var wasHudAbsorb = runtime.Phase == BloodCrystalRuntimePhase.HudAbsorb;
                var isFadeOut = runtime.IsWorldFadeActive;
                // A fading instance ticks only its fade. Every other presenting instance ticks the
                // HUD flight, which receives the camera and the optional target point.
                var returned = isFadeOut
                    ? runtime.TickWorldFadeOut(deltaTime)
                    : runtime.TickHudPresentation(
                        deltaTime,
                        camera,
                        hasHudTarget,
                        hudTargetCenter);

                if (returned)
                {
                    if (wasHudAbsorb)
                    {
                        absorbedCount++;
                    }

                    ReturnActive(id, active);
                }
            }

            return absorbedCount;
        }

        /// <summary>
        /// Returns false for an uninitialized id or one not in the registry. A registered instance
        /// already destroyed by Unity also yields false through its overloaded null comparison.
        /// </summary>
        public bool TryGetActive(
            BloodCrystalId id,
            out BloodCrystalRuntime2D runtime)
        {
            EnsureNotDisposed();

            if (!id.IsInitialized)
            {
                runtime = null;
                return false;
            }

            if (_active.TryGetValue(id, out var active))
            {
                runtime = active.Runtime;
                return runtime != null;
            }

            runtime = null;
            return false;
        }

        public void ValidateActiveRuntimes()
        {
            EnsureNotDisposed();
            foreach (var pair in _active)
            {
                ValidateActiveCrystal(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Repeated calls do nothing. Instances are collected before the buckets are cleared, then
        /// unsubscribed and destroyed, and setting the flag first makes HandlePickupRequested
        /// ignore any event raised during teardown.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _presentationIds.Clear();
            _isDisposed = true;
            // OwnedCount is used here only as list capacity, read while the buckets are still
            // populated.
            var runtimes = new List<BloodCrystalRuntime2D>(OwnedCount);
            foreach (var bucket in _buckets.Values)
            {
                foreach (var runtime in bucket.Owned)
                {
                    runtimes.Add(runtime);
                }

                bucket.Available.Clear();
                bucket.AvailableSet.Clear();
                bucket.Owned.Clear();
            }

            _active.Clear();
            _hudFlightIds.Clear();
            _buckets.Clear();

            for (var index = 0; index < runtimes.Count; index++)
            {
                var runtime = runtimes[index];
                // Entries already destroyed by Unity compare equal to null and are skipped.
                if (runtime == null)
                {
                    continue;
                }

                runtime.PickupRequested -= HandlePickupRequested;
                DestroyRuntime(runtime);
            }
        }

        /// <summary>
        /// Turns an instance's pickup request into a simulation observation. Stale events are
        /// dropped silently: those arriving after dispose, from an instance not in the registry,
        /// from another instance now holding that id, or from an older rental generation. A current
        /// instance in the wrong phase throws.
        /// </summary>
        private void HandlePickupRequested(
            BloodCrystalRuntime2D runtime,
            ulong rentGeneration,
            EntityId pickerEntityId)
        {
            if (_isDisposed ||
                runtime == null ||
                rentGeneration == 0UL ||
                !pickerEntityId.IsInitialized ||
                !runtime.Id.IsInitialized)
            {
                return;
            }

            if (!_active.TryGetValue(runtime.Id, out var active))
            {
                return;
            }

            if (!ReferenceEquals(active.Runtime, runtime) ||
                active.RentGeneration != rentGeneration)
            {
                return;
            }

            if (runtime.Phase != BloodCrystalRuntimePhase.PendingPickup)
            {
                throw new InvalidOperationException(
                    "Pickup callback получен от runtime в неверной фазе.");
            }

            var observation = new BloodCrystalPickupObservation(runtime.Id,
                                                               pickerEntityId);
            _runtimeInputs.SubmitBloodCrystalPickupObservation(observation);
        }

        /// <summary>
        /// Rejects an empty list, null entries and duplicate type ids. Buckets built before a
        /// failure stay in _buckets, so Dispose can clean them up.
        /// </summary>
        private void ConfigureBindings(
            IReadOnlyList<BloodCrystalRuntimeBinding> bindings)
        {
            if (bindings.Count == 0)
            {
                throw new InvalidOperationException(
                    "Blood crystal pool не содержит runtime bindings.");
            }

            for (var index = 0; index < bindings.Count; index++)
            {
                var binding = bindings[index];
                if (binding == null)
                {
                    throw new InvalidOperationException(
                        "Blood crystal pool содержит пустой runtime binding.");
                }

                binding.ValidateConfiguration();
                var typeId = binding.TypeId;

                if (_buckets.ContainsKey(typeId))
                {
                    throw new InvalidOperationException(
                        $"Blood crystal pool содержит повторный Type Id '{typeId}'.");
                }

                var bucket = new PoolBucket(typeId, binding.Prefab);
                _buckets.Add(typeId, bucket);
                Prewarm(bucket, binding.PrewarmCount);
            }
        }

        /// <summary>
        /// Creates instances until the bucket owns the target count. For example, a target of 8 on
        /// an empty bucket creates 8, and a target of 0 creates none.
        /// </summary>
        private void Prewarm(PoolBucket bucket, int targetOwnedCount)
        {
            while (bucket.Owned.Count < targetOwnedCount)
            {
                var runtime = CreateInstance(bucket);
                AddAvailable(bucket, runtime);
            }
        }

        /// <summary>
        /// Takes the most recently returned idle instance. Entries destroyed by Unity while idle
        /// compare equal to null; they are removed from both sets before the next one is tried.
        /// When nothing usable is left a new instance is created, so the pool can grow past its
        /// prewarm count.
        /// </summary>
        private BloodCrystalRuntime2D TakeAvailableOrCreate(PoolBucket bucket)
        {
            while (bucket.Available.Count > 0)
            {
                var runtime = bucket.Available.Pop();
                bucket.AvailableSet.Remove(runtime);

                if (runtime != null)
                {
                    return runtime;
                }

                bucket.Owned.Remove(runtime);
            }

            return CreateInstance(bucket);
        }

        /// <summary>
        /// Instantiates under the runtime root, and the name is reset to the prefab's to drop the
        /// clone suffix Unity appends.
        /// </summary>
        private BloodCrystalRuntime2D CreateInstance(PoolBucket bucket)
        {
            var runtime = UnityEngine.Object.Instantiate(
                bucket.Prefab,
                _runtimeRoot);

            try
            {
                runtime.name = bucket.Prefab.name;
                runtime.ValidateConfiguration();
                // Defaults are captured while the instance still holds the prefab's state, before
                // it is disabled and reset for the first time.
                runtime.CapturePoolDefaults();
                runtime.PickupRequested += HandlePickupRequested;
                runtime.gameObject.SetActive(false);
                runtime.ResetForPool();

                // Ownership is registered last, so an earlier failure leaves the bucket untouched.
                // The catch unsubscribes and destroys the half-built instance, and the caller
                // decides whether it goes to Available.
                if (!bucket.Owned.Add(runtime))
                {
                    throw new InvalidOperationException(
                        "Созданный blood crystal runtime уже зарегистрирован в bucket.");
                }

                return runtime;
            }
            catch
            {
                if (runtime != null)
                {
                    runtime.PickupRequested -= HandlePickupRequested;
                    DestroyRuntime(runtime);
                }

                throw;
            }
        }

        /// <summary>
        /// The registry entry is removed only after validation passes, then the instance is pooled;
        /// a failed validation leaves the entry in place.
        /// </summary>
        private void ReturnActive(
            BloodCrystalId id,
            ActiveCrystal active)
        {
            ValidateActiveCrystal(id, active);

            if (!_active.Remove(id))
            {
                throw new InvalidOperationException(
                    "Не удалось удалить blood crystal из active registry.");
            }

            ReturnToBucket(active.Runtime, active.Bucket);
        }

        private void ReturnUncommitted(
            BloodCrystalRuntime2D runtime,
            PoolBucket bucket)
        {
            if (runtime == null)
            {
                return;
            }

            ReturnToBucket(runtime, bucket);
        }

        /// <summary>
        /// The ownership check and the AvailableSet guard catch a foreign instance or a second
        /// return of the same instance before any state changes.
        /// </summary>
        private void ReturnToBucket(
            BloodCrystalRuntime2D runtime,
            PoolBucket bucket)
        {
            if (!bucket.Owned.Contains(runtime))
            {
                throw new InvalidOperationException(
                    "Blood crystal runtime не принадлежит указанному pool bucket.");
            }

            if (!bucket.AvailableSet.Add(runtime))
            {
                throw new InvalidOperationException(
                    "Обнаружен повторный Return одного blood crystal runtime.");
            }

            // Disabled first so the instance is inactive while it is reparented and reset.
            runtime.gameObject.SetActive(false);
            runtime.transform.SetParent(_runtimeRoot, worldPositionStays: false);
            runtime.ResetForPool();
            bucket.Available.Push(runtime);
        }

        /// <summary>
        /// Used only by Prewarm for freshly created instances, which need no reset because
        /// CreateInstance has already done it.
        /// </summary>
        private static void AddAvailable(
            PoolBucket bucket,
            BloodCrystalRuntime2D runtime)
        {
            if (!bucket.AvailableSet.Add(runtime))
            {
                throw new InvalidOperationException(
                    "Blood crystal runtime уже находится в available pool.");
            }

            bucket.Available.Push(runtime);
        }

        /// <summary>
        /// Throws when a registry entry no longer matches its instance: destroyed or disabled
        /// outside the pool, already returned, carrying another id, or rented again under a newer
        /// generation.
        /// </summary>
        private static void ValidateActiveCrystal(
            BloodCrystalId id,
            ActiveCrystal active)
        {
            var runtime = active.Runtime;
            if (runtime == null)
            {
                throw new InvalidOperationException(
                    "Active blood crystal runtime был уничтожен вне pool.");
            }

            if (!runtime.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    "Active blood crystal runtime был отключён вне pool.");
            }

            if (!runtime.IsActive ||
                runtime.Phase == BloodCrystalRuntimePhase.Returned)
            {
                throw new InvalidOperationException(
                    "Active registry содержит returned blood crystal runtime.");
            }

            if (runtime.Id != id)
            {
                throw new InvalidOperationException(
                    "Blood crystal runtime содержит другой simulation ID.");
            }

            if (runtime.RentGeneration != active.RentGeneration)
            {
                throw new InvalidOperationException(
                    "Blood crystal active registry содержит устаревшее поколение.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(BloodCrystalRuntimeService));
            }
        }

        /// <summary>
        /// Zero is allowed; NaN, infinities and negative values throw.
        /// </summary>
        private static void EnsureDeltaTime(float deltaTime)
        {
            if (!IsFinite(deltaTime) || deltaTime < 0F)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(deltaTime),
                    deltaTime,
                    "Delta time должен быть конечным неотрицательным числом.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Destroy is deferred and meant for play mode, so edit mode uses DestroyImmediate.
        /// </summary>
        private static void DestroyRuntime(BloodCrystalRuntime2D runtime)
        {
            if (runtime == null)
            {
                return;
            }

            if (UnityEngine.Application.isPlaying)
            {
                UnityEngine.Object.Destroy(runtime.gameObject);
                return;
            }

            UnityEngine.Object.DestroyImmediate(runtime.gameObject);
        }

        /// <summary>
        /// Per-type pool. Owned holds every instance this bucket created, whether rented or idle.
        /// Available is a LIFO stack of idle instances, and AvailableSet mirrors it for
        /// constant-time duplicate-return checks.
        /// </summary>
        private sealed class PoolBucket
        {
            public PoolBucket(
                BloodCrystalTypeId typeId,
                BloodCrystalRuntime2D prefab)
            {
                if (!typeId.IsInitialized)
                {
                    throw new ArgumentException(
                        "Тип кристалла должен быть инициализирован.",
                        nameof(typeId));
                }

                TypeId = typeId;
                Prefab = prefab ?? throw new ArgumentNullException(nameof(prefab));
                Available = new Stack<BloodCrystalRuntime2D>();
                AvailableSet = new HashSet<BloodCrystalRuntime2D>();
                Owned = new HashSet<BloodCrystalRuntime2D>();
            }

            public BloodCrystalTypeId TypeId { get; }

            public BloodCrystalRuntime2D Prefab { get; }

            public Stack<BloodCrystalRuntime2D> Available { get; }

            public HashSet<BloodCrystalRuntime2D> AvailableSet { get; }

            public HashSet<BloodCrystalRuntime2D> Owned { get; }
        }

        /// <summary>
        /// Registry record of one rental: the instance, the bucket it must go back to, and the
        /// non-zero generation it had when spawned.
        /// </summary>
        private readonly struct ActiveCrystal
        {
            public ActiveCrystal(
                BloodCrystalRuntime2D runtime,
                PoolBucket bucket,
                ulong rentGeneration)
            {
                Runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
                Bucket = bucket ?? throw new ArgumentNullException(nameof(bucket));

                if (rentGeneration == 0UL)
                {
                    throw new ArgumentOutOfRangeException(nameof(rentGeneration));
                }

                RentGeneration = rentGeneration;
            }

            public BloodCrystalRuntime2D Runtime { get; }

            public PoolBucket Bucket { get; }

            public ulong RentGeneration { get; }
        }
    }
}
