/*
 * Drives the scene's gameplay objects through one lifecycle. The constructor sorts each object
 * into paired owner and capability lists according to the interfaces it implements. Initialize
 * then sets up sound emitters, world bindings, lighting bindings and runtime initialization, in
 * that order, and Tick and FixedTick pass frame times on to active objects. A private state field
 * gates every public call, and per-stage counters record how far setup got, so CleanupCapabilities
 * can undo exactly that much in reverse, both after a failed Initialize and on Dispose. Initialize
 * must run once, after the lighting service is initialized and before any tick.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Unity.Audio;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Lighting;
using Raid.Gameplay.Unity.SceneObjects;
using Raid.Unity.Audio;

namespace Raid.Composition.Scene
{
    public sealed class SceneGameplayObjectCoordinator : System.IDisposable
    {
        /// <summary>
        /// The world, bindings and input sink are handed unchanged to every world entity in
        /// BindWorldEntities.
        /// </summary>
        private readonly SceneWorld _sceneWorld;
        private readonly GameplayRuntimeBindings _runtimeBindings;
        private readonly IGameplayRuntimeInputSink _runtimeInputs;

        /// <summary>
        /// Each capability has an owner list and an interface list that are filled together, so the
        /// same index refers to the same scene object in both. The owner side supplies the name,
        /// transform and active check that the interface side lacks.
        /// </summary>
        private readonly List<SceneGameplayObject2D> _tickOwners = new List<SceneGameplayObject2D>();
        private readonly List<ISceneRuntimeTickable> _tickables = new List<ISceneRuntimeTickable>();

        private readonly List<SceneGameplayObject2D> _fixedTickOwners = new List<SceneGameplayObject2D>();
        private readonly List<ISceneRuntimeFixedTickable> _fixedTickables = new List<ISceneRuntimeFixedTickable>();

        private readonly List<SceneGameplayObject2D> _runtimeInitializationOwners = new List<SceneGameplayObject2D>();
        private readonly List<ISceneRuntimeInitializable> _runtimeInitializables = new List<ISceneRuntimeInitializable>();

        private readonly List<SceneGameplayObject2D> _lightingOwners = new List<SceneGameplayObject2D>();
        private readonly List<ISceneLightingServiceConsumer> _lightingConsumers = new List<ISceneLightingServiceConsumer>();

        private readonly List<SceneGameplayObject2D> _soundOwners = new List<SceneGameplayObject2D>();
        private readonly List<EntitySoundEmitter> _soundEmitters = new List<EntitySoundEmitter>();

        private readonly List<SceneGameplayObject2D> _worldEntityOwners = new List<SceneGameplayObject2D>();
        private readonly List<ISceneWorldEntityRuntime> _worldEntities = new List<ISceneWorldEntityRuntime>();

        /// <summary>
        /// These count the entries, from index 0 upward, whose setup finished. Cleanup walks only
        /// these prefixes, so a partial Initialize is undone without touching objects it never
        /// reached. Example: with four lighting consumers and a failure while binding the third,
        /// the count is 2 and only indices 1 and 0 are unbound.
        /// </summary>
        private int _initializedSoundEmitterCount;
        private int _boundWorldEntityCount;
        private int _boundLightingConsumerCount;

        /// <summary>
        /// Moves from Created to Initializing to Running, or from Initializing to Faulted. It moves
        /// to Disposed from Created, Faulted or Running.
        /// </summary>
        private LifecycleState _lifecycleState;

        public SceneGameplayObjectCoordinator(SceneGameplayObjectRefs sceneObjectRefs, SceneWorld sceneWorld, GameplayRuntimeBindings runtimeBindings, IGameplayRuntimeInputSink runtimeInputs)
        {
            // sceneObjectRefs is used only to build the caches and is not kept, so the set of
            // objects is fixed at construction.
            if (sceneObjectRefs == null)
            {
                throw new System.ArgumentNullException(nameof(sceneObjectRefs));
            }

            _sceneWorld = sceneWorld ?? throw new System.ArgumentNullException(nameof(sceneWorld));
            _runtimeBindings = runtimeBindings ?? throw new System.ArgumentNullException(nameof(runtimeBindings));
            _runtimeInputs = runtimeInputs ?? throw new System.ArgumentNullException(nameof(runtimeInputs));

            BuildCapabilityCaches(sceneObjectRefs.Objects);
            _lifecycleState = LifecycleState.Created;
        }

        public void Initialize(ISceneSoundService soundService, SceneLightingService lightingService)
        {
            // The state and argument checks all run before the state changes, so failing any of
            // them leaves the coordinator in Created and Initialize can be called again.
            EnsureCanInitialize();

            if (soundService == null)
            {
                throw new System.ArgumentNullException(nameof(soundService));
            }

            if (lightingService == null)
            {
                throw new System.ArgumentNullException(nameof(lightingService));
            }

            // Lighting consumers are bound to this service during setup, so it must already be
            // initialized.
            if (!lightingService.IsInitialized)
            {
                throw new System.InvalidOperationException("Scene lighting service должен быть инициализирован до scene gameplay objects.");
            }

            // Marking Initializing first makes a reentrant Initialize, or a Dispose from inside a
            // callback, throw instead of running against half-built state.
            _lifecycleState = LifecycleState.Initializing;

            try
            {
                // The order is sound, world, lighting, then runtime initialization, and
                // CleanupCapabilities undoes these stages in the opposite order.
                InitializeSoundEmitters(soundService);
                BindWorldEntities();
                BindLightingConsumers(lightingService);
                InitializeRuntimeObjects();

                _lifecycleState = LifecycleState.Running;
            }
            catch (System.Exception exception)
            {
                // Faulted is final: EnsureCanInitialize refuses it and Dispose treats it as
                // already cleaned up, so the rollback below is the only teardown this path gets.
                _lifecycleState = LifecycleState.Faulted;

                List<System.Exception> cleanupExceptions = CleanupCapabilities();

                if (cleanupExceptions.Count > 0)
                {
                    // The original failure comes first, followed by every rollback failure. With
                    // no rollback failure, the bare throw below rethrows the original exception
                    // with its stack trace.
                    List<System.Exception> aggregateExceptions = new List<System.Exception>(cleanupExceptions.Count + 1)
                    {
                        exception
                    };
                    aggregateExceptions.AddRange(cleanupExceptions);

                    throw new System.AggregateException(
                        "Инициализация scene gameplay objects сопровождалась ошибками rollback.",
                        aggregateExceptions);
                }

                throw;
            }
        }

        public void Tick(float deltaTime)
        {
            EnsureRunning();
            EnsureDeltaTime(deltaTime, nameof(deltaTime));

            // The owner is checked on every tick because after caching it can become inactive,
            // disabled or null. An inactive or disabled object only misses this tick, while a null
            // owner throws, so the remaining tickables are not run this frame.
            for (int index = 0; index < _tickables.Count; index++)
            {
                if (!CanExecuteObjectTick(_tickOwners[index]))
                {
                    continue;
                }

                _tickables[index].Tick(deltaTime);
            }
        }

        public void FixedTick(float fixedDeltaTime)
        {
            EnsureRunning();
            EnsureDeltaTime(fixedDeltaTime, nameof(fixedDeltaTime));

            // Uses the same owner gating as Tick, applied to the fixed-tick lists.
            for (int index = 0; index < _fixedTickables.Count; index++)
            {
                if (!CanExecuteObjectTick(_fixedTickOwners[index]))
                {
                    continue;
                }

                _fixedTickables[index].FixedTick(fixedDeltaTime);
            }
        }

        public void Dispose()
        {
            if (_lifecycleState == LifecycleState.Disposed)
            {
                return;
            }

            // Created never set anything up, and Faulted was already rolled back inside
            // Initialize, so both states just close.
            if (_lifecycleState == LifecycleState.Created || _lifecycleState == LifecycleState.Faulted)
            {
                _lifecycleState = LifecycleState.Disposed;
                return;
            }

            // Dispose is refused here so that teardown cannot run against lists that Initialize is
            // still walking.
            if (_lifecycleState == LifecycleState.Initializing)
            {
                throw new System.InvalidOperationException("SceneGameplayObjectCoordinator не может быть освобождён во время инициализации.");
            }

            List<System.Exception> teardownExceptions = CleanupCapabilities();

            // The state is set before throwing so that a repeated Dispose returns early instead of
            // tearing down again.
            _lifecycleState = LifecycleState.Disposed;

            // A single failure is thrown directly, two or more are wrapped together, and none
            // means a normal return.
            if (teardownExceptions.Count == 1)
            {
                throw teardownExceptions[0];
            }

            if (teardownExceptions.Count > 1)
            {
                throw new System.AggregateException("Teardown scene gameplay objects завершился с ошибками.", teardownExceptions);
            }
        }

        /// <summary>
        /// Builds every cache in array order, so ticking, binding and cleanup all follow the order
        /// of the refs. One object lands in several lists when it implements several interfaces. A
        /// null entry, a sound owner with no emitter, or an emitter shared by two owners throws,
        /// which fails the constructor.
        /// </summary>
        private void BuildCapabilityCaches(System.Collections.Generic.IReadOnlyList<SceneGameplayObject2D> sceneObjects)
        {
            if (sceneObjects == null)
            {
                throw new System.ArgumentNullException(nameof(sceneObjects));
            }

            // This set compares emitters by reference, so one emitter can never be registered for
            // two owners.
            HashSet<EntitySoundEmitter> uniqueSoundEmitters = new HashSet<EntitySoundEmitter>();

            for (int index = 0; index < sceneObjects.Count; index++)
            {
                SceneGameplayObject2D sceneObject = sceneObjects[index];
                if (sceneObject == null)
                {
                    throw new System.InvalidOperationException($"Scene gameplay object с индексом {index} не назначен.");
                }

                if (sceneObject is ISceneRuntimeTickable tickable)
                {
                    _tickOwners.Add(sceneObject);
                    _tickables.Add(tickable);
                }

                if (sceneObject is ISceneRuntimeFixedTickable fixedTickable)
                {
                    _fixedTickOwners.Add(sceneObject);
                    _fixedTickables.Add(fixedTickable);
                }

                if (sceneObject is ISceneRuntimeInitializable initializable)
                {
                    _runtimeInitializationOwners.Add(sceneObject);
                    _runtimeInitializables.Add(initializable);
                }

                if (sceneObject is ISceneLightingServiceConsumer lightingConsumer)
                {
                    _lightingOwners.Add(sceneObject);
                    _lightingConsumers.Add(lightingConsumer);
                }

                // Unlike the other capabilities, the stored item is the emitter the object
                // exposes, not the object itself.
                if (sceneObject is ISceneSoundEmitterOwner soundOwner)
                {
                    EntitySoundEmitter emitter = soundOwner.SoundEmitter;
                    if (emitter == null)
                    {
                        throw new System.InvalidOperationException($"Scene gameplay object '{sceneObject.name}' не содержит sound emitter.");
                    }

                    if (!uniqueSoundEmitters.Add(emitter))
                    {
                        throw new System.InvalidOperationException($"EntitySoundEmitter объекта '{sceneObject.name}' зарегистрирован повторно.");
                    }

                    _soundOwners.Add(sceneObject);
                    _soundEmitters.Add(emitter);
                }

                if (sceneObject is ISceneWorldEntityRuntime worldEntity)
                {
                    _worldEntityOwners.Add(sceneObject);
                    _worldEntities.Add(worldEntity);
                }
            }
        }

        private void InitializeSoundEmitters(ISceneSoundService soundService)
        {
            for (int index = 0; index < _soundEmitters.Count; index++)
            {
                EntitySoundEmitter emitter = _soundEmitters[index];
                // An emitter that is already initialized is refused rather than reinitialized. It
                // is not yet counted at that point, so cleanup will not reset it.
                if (emitter.IsInitialized)
                {
                    throw new System.InvalidOperationException($"EntitySoundEmitter объекта '{_soundOwners[index].name}' уже инициализирован.");
                }

                // Passes the owner's transform to the emitter along with the service.
                emitter.Initialize(soundService, _soundOwners[index].transform);
                // The count goes up only after Initialize returns, so an emitter whose Initialize
                // threw lies outside the rollback range.
                _initializedSoundEmitterCount++;
            }
        }

        private void BindWorldEntities()
        {
            for (int index = 0; index < _worldEntities.Count; index++)
            {
                ISceneWorldEntityRuntime worldEntity = _worldEntities[index];
                if (worldEntity.IsSceneWorldBound)
                {
                    throw new System.InvalidOperationException($"Scene gameplay object '{_worldEntityOwners[index].name}' уже связан с SceneWorld.");
                }

                // The entity's own flag is read again after binding. A bind that returns without
                // setting the flag is treated as a failure and is not counted.
                worldEntity.BindSceneWorld(_sceneWorld, _runtimeBindings, _runtimeInputs);
                if (!worldEntity.IsSceneWorldBound)
                {
                    throw new System.InvalidOperationException($"Scene gameplay object '{_worldEntityOwners[index].name}' не подтвердил успешный bind с SceneWorld.");
                }

                _boundWorldEntityCount++;
            }
        }

        private void BindLightingConsumers(SceneLightingService lightingService)
        {
            for (int index = 0; index < _lightingConsumers.Count; index++)
            {
                ISceneLightingServiceConsumer consumer = _lightingConsumers[index];
                if (consumer.IsSceneLightingServiceBound)
                {
                    throw new System.InvalidOperationException($"Scene gameplay object '{_lightingOwners[index].name}' уже связан с lighting service.");
                }

                // Follows the same confirm-then-count pattern as BindWorldEntities.
                consumer.BindSceneLightingService(lightingService);
                if (!consumer.IsSceneLightingServiceBound)
                {
                    throw new System.InvalidOperationException($"Scene gameplay object '{_lightingOwners[index].name}' не подтвердил binding с lighting service.");
                }

                _boundLightingConsumerCount++;
            }
        }

        /// <summary>
        /// There is no counter for this stage: cleanup scans the whole list and relies on each
        /// object's own flag to decide what to reset.
        /// </summary>
        private void InitializeRuntimeObjects()
        {
            for (int index = 0; index < _runtimeInitializables.Count; index++)
            {
                ISceneRuntimeInitializable initializable = _runtimeInitializables[index];
                if (initializable.IsSceneRuntimeInitialized)
                {
                    throw new System.InvalidOperationException($"Scene gameplay object '{_runtimeInitializationOwners[index].name}' уже runtime-инициализирован.");
                }

                initializable.InitializeSceneRuntime();
                if (!initializable.IsSceneRuntimeInitialized)
                {
                    throw new System.InvalidOperationException($"Scene gameplay object '{_runtimeInitializationOwners[index].name}' не подтвердил успешную runtime-инициализацию.");
                }
            }
        }

        /// <summary>
        /// Undoes setup stage by stage in reverse of Initialize: runtime, then lighting, world and
        /// sound. Within each stage it goes from the last index down. Each object is handled in its
        /// own try, so a failure is recorded and the rest still run, and the caller decides whether
        /// to throw. Counters are zeroed after their stage, so a second call finds nothing to undo
        /// in the counted stages.
        /// </summary>
        private List<System.Exception> CleanupCapabilities()
        {
            List<System.Exception> teardownExceptions = new List<System.Exception>();

            // Walks the full list because runtime initialization keeps no counter. Objects that
            // were never initialized report false and are skipped.
            for (int index = _runtimeInitializables.Count - 1; index >= 0; index--)
            {
                ISceneRuntimeInitializable initializable = _runtimeInitializables[index];
                try
                {
                    if (!initializable.IsSceneRuntimeInitialized)
                    {
                        continue;
                    }

                    initializable.ResetSceneRuntime();
                    if (initializable.IsSceneRuntimeInitialized)
                    {
                        throw new System.InvalidOperationException($"Scene gameplay object '{_runtimeInitializationOwners[index].name}' остался runtime-инициализирован после teardown.");
                    }
                }
                catch (System.Exception exception)
                {
                    teardownExceptions.Add(exception);
                }
            }

            // Starts from the bound count rather than the list size. Example: with 5 consumers and
            // a count of 3, only indices 2, 1 and 0 are visited.
            for (int index = _boundLightingConsumerCount - 1; index >= 0; index--)
            {
                ISceneLightingServiceConsumer consumer = _lightingConsumers[index];
                try
                {
                    if (!consumer.IsSceneLightingServiceBound)
                    {
                        continue;
                    }

                    consumer.UnbindSceneLightingService();
                    // An unbind that leaves the flag set is recorded as a failure, the same as a
                    // thrown exception.
                    if (consumer.IsSceneLightingServiceBound)
                    {
                        throw new System.InvalidOperationException($"Scene gameplay object '{_lightingOwners[index].name}' остался связан с lighting service после teardown.");
                    }
                }
                catch (System.Exception exception)
                {
                    teardownExceptions.Add(exception);
                }
            }

            _boundLightingConsumerCount = 0;

            for (int index = _boundWorldEntityCount - 1; index >= 0; index--)
            {
                ISceneWorldEntityRuntime worldEntity = _worldEntities[index];
                try
                {
                    if (!worldEntity.IsSceneWorldBound)
                    {
                        continue;
                    }

                    worldEntity.UnbindSceneWorld();
                    if (worldEntity.IsSceneWorldBound)
                    {
                        throw new System.InvalidOperationException($"Scene gameplay object '{_worldEntityOwners[index].name}' остался связан с SceneWorld после teardown.");
                    }
                }
                catch (System.Exception exception)
                {
                    teardownExceptions.Add(exception);
                }
            }

            _boundWorldEntityCount = 0;

            // Unlike the other stages, sound emitters get no check of their flag after the reset.
            for (int index = _initializedSoundEmitterCount - 1; index >= 0; index--)
            {
                EntitySoundEmitter emitter = _soundEmitters[index];
                try
                {
                    if (emitter == null || !emitter.IsInitialized)
                    {
                        continue;
                    }

                    emitter.ResetForReuse();
                }
                catch (System.Exception exception)
                {
                    teardownExceptions.Add(exception);
                }
            }

            _initializedSoundEmitterCount = 0;

            return teardownExceptions;
        }

        /// <summary>
        /// Only Created may proceed. Every other state gets its own exception, and Disposed is
        /// reported as ObjectDisposedException.
        /// </summary>
        private void EnsureCanInitialize()
        {
            switch (_lifecycleState)
            {
                case LifecycleState.Created:
                    return;
                case LifecycleState.Initializing:
                    throw new System.InvalidOperationException("SceneGameplayObjectCoordinator уже выполняет инициализацию.");
                case LifecycleState.Running:
                    throw new System.InvalidOperationException("SceneGameplayObjectCoordinator уже инициализирован.");
                case LifecycleState.Faulted:
                    throw new System.InvalidOperationException("SceneGameplayObjectCoordinator не может быть повторно инициализирован после ошибки.");
                case LifecycleState.Disposed:
                    throw new System.ObjectDisposedException(nameof(SceneGameplayObjectCoordinator));
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(_lifecycleState), _lifecycleState, "Неизвестное состояние lifecycle.");
            }
        }

        private void EnsureRunning()
        {
            if (_lifecycleState != LifecycleState.Running)
            {
                throw new System.InvalidOperationException("SceneGameplayObjectCoordinator не находится в Running state.");
            }
        }

        /// <summary>
        /// A null owner throws rather than being skipped. Any other owner runs only while
        /// isActiveAndEnabled is true.
        /// </summary>
        private static bool CanExecuteObjectTick(SceneGameplayObject2D owner)
        {
            if (owner == null)
            {
                throw new System.InvalidOperationException("Зарегистрированный scene gameplay object был уничтожен до teardown сцены.");
            }

            return owner.isActiveAndEnabled;
        }

        private static void EnsureDeltaTime(float deltaTime, string parameterName)
        {
            // Zero is accepted, while NaN, either infinity and negative values are rejected.
            // Example: -0.01 throws and 0 passes.
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime < 0.0f)
            {
                throw new System.ArgumentOutOfRangeException(parameterName, "Delta time должен быть конечным и неотрицательным.");
            }
        }

        private enum LifecycleState
        {
            Created = 0,
            Initializing = 1,
            Running = 2,
            Faulted = 3,
            Disposed = 4
        }
    }
}
