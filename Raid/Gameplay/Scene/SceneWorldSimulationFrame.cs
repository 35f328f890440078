/*
 * Packages the world-side outputs of one simulation step, tagged with the step's SimulationStepId.
 * It holds blood crystal spawn requests, pickup resolutions, despawn requests, explosive barrel
 * detonation requests and enemy meta experience reward requests, each in its own array. Apart from
 * default values, instances come only from Empty and CreateSnapshot. CreateSnapshot copies each
 * input list into a new array after checking that every entry is initialized, and reuses a shared
 * empty array when a list is empty. Readers use the count properties and the index getters. Each
 * of them calls EnsureInitialized first, so a default struct throws InvalidOperationException
 * rather than hitting a null array. The arrays themselves are never handed out, so a frame's
 * contents cannot change once it is built.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.BloodCrystals;
using Raid.Gameplay.ExplosiveBarrels;
using Raid.Gameplay.MetaProgression;
using Raid.Gameplay.Simulation;

namespace Raid.Gameplay.Scene
{
    /// <summary>
    /// Неизменяемый результат world-side фазы общего симуляционного шага.
    /// </summary>
    public readonly struct SceneWorldSimulationFrame
    {
        /// <summary>
        /// One shared empty array per kind lets empty frames avoid allocating. No code writes into
        /// a frame's arrays, so sharing them between frames is fine.
        /// </summary>
        private static readonly BloodCrystalSpawnRequest[] EmptySpawnRequests =
            Array.Empty<BloodCrystalSpawnRequest>();

        private static readonly BloodCrystalPickupResolution[] EmptyPickupResolutions =
            Array.Empty<BloodCrystalPickupResolution>();

        private static readonly BloodCrystalDespawnRequest[] EmptyDespawnRequests =
            Array.Empty<BloodCrystalDespawnRequest>();

        private static readonly ExplosiveBarrelDetonationRequest[] EmptyExplosiveBarrelDetonationRequests =
            Array.Empty<ExplosiveBarrelDetonationRequest>();

        private static readonly EnemyMetaExperienceRewardRequest[] EmptyMetaExperienceRewardRequests =
            Array.Empty<EnemyMetaExperienceRewardRequest>();

        /// <summary>
        /// The five payload arrays are null only in a default struct. The constructor rejects null,
        /// and IsInitialized reports false when any of them is missing.
        /// </summary>
        private readonly BloodCrystalSpawnRequest[] _bloodCrystalSpawnRequests;
        private readonly BloodCrystalPickupResolution[] _bloodCrystalPickupResolutions;
        private readonly BloodCrystalDespawnRequest[] _bloodCrystalDespawnRequests;
        private readonly ExplosiveBarrelDetonationRequest[] _explosiveBarrelDetonationRequests;
        private readonly EnemyMetaExperienceRewardRequest[] _metaExperienceRewardRequests;

        /// <summary>
        /// Only checks the step id and rejects null arrays; it does not copy. Empty passes the
        /// shared empty arrays, and CreateSnapshot passes arrays it just allocated, which no other
        /// code holds.
        /// </summary>
        private SceneWorldSimulationFrame(
            SimulationStepId simulationStepId,
            BloodCrystalSpawnRequest[] spawnRequests,
            BloodCrystalPickupResolution[] pickupResolutions,
            BloodCrystalDespawnRequest[] despawnRequests,
            ExplosiveBarrelDetonationRequest[] explosiveBarrelDetonationRequests,
            EnemyMetaExperienceRewardRequest[] metaExperienceRewardRequests)
        {
            // An uninitialized step id throws even for Empty, so every built frame carries a real
            // step.
            if (!simulationStepId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор шага симуляции должен быть инициализирован.",
                    nameof(simulationStepId));
            }

            SimulationStepId = simulationStepId;
            _bloodCrystalSpawnRequests = spawnRequests ?? throw new ArgumentNullException(nameof(spawnRequests));
            _bloodCrystalPickupResolutions = pickupResolutions ?? throw new ArgumentNullException(nameof(pickupResolutions));
            _bloodCrystalDespawnRequests = despawnRequests ?? throw new ArgumentNullException(nameof(despawnRequests));
            _explosiveBarrelDetonationRequests =
                explosiveBarrelDetonationRequests ?? throw new ArgumentNullException(nameof(explosiveBarrelDetonationRequests));
            _metaExperienceRewardRequests = metaExperienceRewardRequests
                                            ?? throw new ArgumentNullException(nameof(metaExperienceRewardRequests));
        }

        /// <summary>
        /// Возвращает идентификатор шага, создавшего кадр.
        /// </summary>
        public SimulationStepId SimulationStepId { get; }

        /// <summary>
        /// Возвращает количество сформированных spawn-заявок.
        /// </summary>
        public int BloodCrystalSpawnCount
        {
            get
            {
                // EnsureInitialized has to come before the array is read, because a default
                // frame's arrays are null.
                EnsureInitialized();
                return _bloodCrystalSpawnRequests.Length;
            }
        }

        /// <summary>
        /// Возвращает количество reward-заявок Meta Experience.
        /// </summary>
        public int MetaExperienceRewardCount
        {
            get
            {
                // Same guard pattern as the other count properties: check, then report the array
                // length.
                EnsureInitialized();
                return _metaExperienceRewardRequests.Length;
            }
        }

        /// <summary>
        /// Возвращает количество решений по pickup-проверкам.
        /// </summary>
        public int BloodCrystalPickupResolutionCount
        {
            get
            {
                // A frame with no pickups reports 0 here through the shared empty array, not
                // through a null check.
                EnsureInitialized();
                return _bloodCrystalPickupResolutions.Length;
            }
        }

        /// <summary>
        /// Возвращает количество despawn-заявок Blood Crystal.
        /// </summary>
        public int BloodCrystalDespawnCount
        {
            get
            {
                // Counts come from the copied arrays, so they match the input lists at creation
                // and never change afterwards.
                EnsureInitialized();
                return _bloodCrystalDespawnRequests.Length;
            }
        }

        /// <summary>
        /// Возвращает количество detonation-запросов, выпущенных Explosive Barrel.
        /// </summary>
        public int ExplosiveBarrelDetonationCount
        {
            get
            {
                // Detonation count follows the same guard-then-length pattern.
                EnsureInitialized();
                return _explosiveBarrelDetonationRequests.Length;
            }
        }

        /// <summary>
        /// Возвращает признак инициализации кадра.
        /// </summary>
        public bool IsInitialized =>
            SimulationStepId.IsInitialized &&
            _bloodCrystalSpawnRequests != null &&
            _bloodCrystalPickupResolutions != null &&
            _bloodCrystalDespawnRequests != null &&
            _explosiveBarrelDetonationRequests != null &&
            _metaExperienceRewardRequests != null;

        /// <summary>
        /// Возвращает spawn-заявку по индексу.
        /// </summary>
        public BloodCrystalSpawnRequest GetBloodCrystalSpawnAt(int index)
        {
            // Checked before the bounds test so a default frame throws InvalidOperationException
            // rather than NullReferenceException.
            EnsureInitialized();

            // The unsigned cast makes one comparison reject negative indexes as well as indexes at
            // or beyond Length.
            if ((uint)index >= (uint)_bloodCrystalSpawnRequests.Length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    index,
                    "Индекс spawn request находится за пределами scene frame.");
            }

            return _bloodCrystalSpawnRequests[index];
        }

        /// <summary>
        /// Возвращает reward-заявку Meta Experience по индексу.
        /// </summary>
        public EnemyMetaExperienceRewardRequest GetMetaExperienceRewardAt(int index)
        {
            // Meta experience rewards are read with the same guard and bounds check as spawn
            // requests.
            EnsureInitialized();

            if ((uint)index >= (uint)_metaExperienceRewardRequests.Length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    index,
                    "Индекс Meta Experience reward находится за пределами scene frame.");
            }

            return _metaExperienceRewardRequests[index];
        }

        /// <summary>
        /// Возвращает pickup-решение по индексу.
        /// </summary>
        public BloodCrystalPickupResolution GetBloodCrystalPickupResolutionAt(int index)
        {
            // Pickup resolutions use the same guard and bounds check.
            EnsureInitialized();

            if ((uint)index >= (uint)_bloodCrystalPickupResolutions.Length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    index,
                    "Индекс pickup resolution находится за пределами scene frame.");
            }

            return _bloodCrystalPickupResolutions[index];
        }

        /// <summary>
        /// Возвращает despawn-заявку по индексу.
        /// </summary>
        public BloodCrystalDespawnRequest GetBloodCrystalDespawnAt(int index)
        {
            // Despawn requests use the same guard and bounds check.
            EnsureInitialized();

            if ((uint)index >= (uint)_bloodCrystalDespawnRequests.Length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    index,
                    "Индекс despawn request находится за пределами scene frame.");
            }

            return _bloodCrystalDespawnRequests[index];
        }

        /// <summary>
        /// Frame for a step that produced no world output. Every count is 0 and every index getter
        /// throws for any index.
        /// </summary>
        internal static SceneWorldSimulationFrame Empty(SimulationStepId simulationStepId)
        {
            return new SceneWorldSimulationFrame(
                simulationStepId,
                EmptySpawnRequests,
                EmptyPickupResolutions,
                EmptyDespawnRequests,
                EmptyExplosiveBarrelDetonationRequests,
                EmptyMetaExperienceRewardRequests);
        }

        internal static SceneWorldSimulationFrame CreateSnapshot(
            SimulationStepId simulationStepId,
            IReadOnlyList<BloodCrystalSpawnRequest> spawnRequests,
            IReadOnlyList<BloodCrystalPickupResolution> pickupResolutions,
            IReadOnlyList<BloodCrystalDespawnRequest> despawnRequests,
            IReadOnlyList<ExplosiveBarrelDetonationRequest> explosiveBarrelDetonationRequests,
            IReadOnlyList<EnemyMetaExperienceRewardRequest> metaExperienceRewardRequests)
        {
            // All five lists are null-checked before any copying, so a null list throws before
            // arrays are allocated.
            if (spawnRequests == null)
            {
                throw new ArgumentNullException(nameof(spawnRequests));
            }

            if (pickupResolutions == null)
            {
                throw new ArgumentNullException(nameof(pickupResolutions));
            }

            if (despawnRequests == null)
            {
                throw new ArgumentNullException(nameof(despawnRequests));
            }

            if (explosiveBarrelDetonationRequests == null)
            {
                throw new ArgumentNullException(nameof(explosiveBarrelDetonationRequests));
            }

            if (metaExperienceRewardRequests == null)
            {
                throw new ArgumentNullException(nameof(metaExperienceRewardRequests));
            }

            // Each copy also rejects uninitialized entries. The first failing list throws
            // ArgumentException, and no frame is created.
            BloodCrystalSpawnRequest[] spawnSnapshot = CopySpawnRequests(spawnRequests);
            BloodCrystalPickupResolution[] pickupSnapshot = CopyPickupResolutions(pickupResolutions);
            BloodCrystalDespawnRequest[] despawnSnapshot = CopyDespawnRequests(despawnRequests);
            ExplosiveBarrelDetonationRequest[] detonationSnapshot =
                CopyExplosiveBarrelDetonationRequests(explosiveBarrelDetonationRequests);
            EnemyMetaExperienceRewardRequest[] metaExperienceSnapshot =
                CopyMetaExperienceRewardRequests(metaExperienceRewardRequests);

            return new SceneWorldSimulationFrame(
                simulationStepId,
                spawnSnapshot,
                pickupSnapshot,
                despawnSnapshot,
                detonationSnapshot,
                metaExperienceSnapshot);
        }

        /// <summary>
        /// Copies element by element into a new array of the same length. An empty source returns
        /// the shared empty array instead.
        /// </summary>
        private static EnemyMetaExperienceRewardRequest[] CopyMetaExperienceRewardRequests(
            IReadOnlyList<EnemyMetaExperienceRewardRequest> source)
        {
            // Returning the shared array keeps empty lists from allocating and matches what Empty
            // uses.
            if (source.Count == 0)
            {
                return EmptyMetaExperienceRewardRequests;
            }

            EnemyMetaExperienceRewardRequest[] result = new EnemyMetaExperienceRewardRequest[source.Count];

            for (int index = 0; index < source.Count; index++)
            {
                EnemyMetaExperienceRewardRequest request = source[index];

                // A single uninitialized entry rejects the whole list; the error names source
                // rather than the caller's parameter name.
                if (!request.IsInitialized)
                {
                    throw new ArgumentException(
                        "Scene frame содержит неинициализированный Meta Experience reward request.",
                        nameof(source));
                }

                result[index] = request;
            }

            return result;
        }

        /// <summary>
        /// Same copy-and-validate pattern for spawn requests: an empty source reuses the shared
        /// array, and any uninitialized entry throws.
        /// </summary>
        private static BloodCrystalSpawnRequest[] CopySpawnRequests(IReadOnlyList<BloodCrystalSpawnRequest> source)
        {
            if (source.Count == 0)
            {
                return EmptySpawnRequests;
            }

            BloodCrystalSpawnRequest[] result = new BloodCrystalSpawnRequest[source.Count];

            // The loop keeps the source order, so GetBloodCrystalSpawnAt index i returns the
            // caller's i-th request.
            for (int index = 0; index < source.Count; index++)
            {
                BloodCrystalSpawnRequest request = source[index];

                if (!request.IsInitialized)
                {
                    throw new ArgumentException(
                        "Scene frame содержит неинициализированный spawn request.",
                        nameof(source));
                }

                result[index] = request;
            }

            return result;
        }

        /// <summary>
        /// Same pattern for pickup resolutions.
        /// </summary>
        private static BloodCrystalPickupResolution[] CopyPickupResolutions(
            IReadOnlyList<BloodCrystalPickupResolution> source)
        {
            if (source.Count == 0)
            {
                return EmptyPickupResolutions;
            }

            BloodCrystalPickupResolution[] result = new BloodCrystalPickupResolution[source.Count];

            for (int index = 0; index < source.Count; index++)
            {
                BloodCrystalPickupResolution resolution = source[index];

                // Checks each element's IsInitialized before storing it, so a frame never holds a
                // default resolution.
                if (!resolution.IsInitialized)
                {
                    throw new ArgumentException(
                        "Scene frame содержит неинициализированный pickup resolution.",
                        nameof(source));
                }

                result[index] = resolution;
            }

            return result;
        }

        /// <summary>
        /// Same pattern for despawn requests.
        /// </summary>
        private static BloodCrystalDespawnRequest[] CopyDespawnRequests(IReadOnlyList<BloodCrystalDespawnRequest> source)
        {
            if (source.Count == 0)
            {
                return EmptyDespawnRequests;
            }

            BloodCrystalDespawnRequest[] result = new BloodCrystalDespawnRequest[source.Count];

            for (int index = 0; index < source.Count; index++)
            {
                BloodCrystalDespawnRequest request = source[index];

                // Checks each element's IsInitialized before storing it, so a frame never holds a
                // default despawn request.
                if (!request.IsInitialized)
                {
                    throw new ArgumentException(
                        "Scene frame содержит неинициализированный despawn request.",
                        nameof(source));
                }

                result[index] = request;
            }

            return result;
        }

        /// <summary>
        /// Same pattern for barrel detonation requests.
        /// </summary>
        private static ExplosiveBarrelDetonationRequest[] CopyExplosiveBarrelDetonationRequests(
            IReadOnlyList<ExplosiveBarrelDetonationRequest> source)
        {
            if (source.Count == 0)
            {
                return EmptyExplosiveBarrelDetonationRequests;
            }

            ExplosiveBarrelDetonationRequest[] result =
                new ExplosiveBarrelDetonationRequest[source.Count];

            for (int index = 0; index < source.Count; index++)
            {
                ExplosiveBarrelDetonationRequest request = source[index];

                // Checks each element's IsInitialized before storing it, so a frame never holds a
                // default detonation request.
                if (!request.IsInitialized)
                {
                    throw new ArgumentException(
                        "Scene frame содержит неинициализированный barrel detonation request.",
                        nameof(source));
                }

                result[index] = request;
            }

            return result;
        }
        /// <summary>
        /// Возвращает detonation-запрос Explosive Barrel по индексу.
        /// </summary>
        public ExplosiveBarrelDetonationRequest GetExplosiveBarrelDetonationAt(int index)
        {
            // Guard first, then the same unsigned bounds check as the other index getters.
            EnsureInitialized();

            if ((uint)index >= (uint)_explosiveBarrelDetonationRequests.Length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    index,
                    "Индекс detonation request находится за пределами scene frame.");
            }

            return _explosiveBarrelDetonationRequests[index];
        }

        /// <summary>
        /// Shared guard for every reader. IsInitialized needs the step id to be initialized and all
        /// five arrays to be non-null, which only a default struct fails.
        /// </summary>
        private void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException(
                    "Scene simulation frame не был инициализирован.");
            }
        }
    }
}
