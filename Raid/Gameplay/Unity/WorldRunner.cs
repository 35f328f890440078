/*
 * Runs one active scene's simulation from Unity callbacks and translates between the Unity runtime
 * objects and the Unity-free SceneWorld. Each FixedTick collects observations from the player and
 * enemy runtimes and the inputs buffered since the last step, feeds them to the world, advances
 * the world one fixed step, and applies the resulting simulation frames back to the runtimes. Tick
 * only forwards variable frame time. Initialize must be called once before any tick and checks
 * that the bindings and the world describe the same player and the same number of enemies. A
 * lifecycle gate guards every call: an exception inside Initialize, Tick or FixedTick moves the
 * runner to Faulted, closes the input buffer and rethrows.
 */
using Raid.Core.Space;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Enemies;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Player;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Simulation;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Runtime;
using System;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity
{
    /// <summary>
    /// Владелец Unity-linked симуляции одной активной игровой сцены.
    /// </summary>
    /// <remarks>
    /// Runner создаётся заранее собранными зависимостями и не загружает активную сцену, не создаёт
    /// объекты и не ищет компоненты на сцене.
    /// 
    /// Runtime-объекты остаются принадлежащими активной сцене; закрытие runner их не освобождает.
    /// </remarks>
    public sealed class WorldRunner
    {
        private readonly SceneWorld _sceneWorld;
        private readonly GameplayRuntimeBindings _runtimeBindings;
        private readonly GameplayRuntimeInputBuffer _runtimeInputBuffer;

        /// <summary>
        /// Step id of the last frame batch applied to the runtimes. Together with
        /// _hasAppliedSimulationStep it requires strictly increasing steps.
        /// </summary>
        private SimulationStepId _lastAppliedSimulationStep;
        /// <summary>
        /// False until the first batch is applied, so the first step is accepted whatever its id,
        /// as long as it is initialized.
        /// </summary>
        private bool _hasAppliedSimulationStep;
        /// <summary>
        /// Created until Initialize, then Running. An exception in a guarded call sets Faulted, and
        /// Close sets Closed.
        /// </summary>
        private LifecycleState _lifecycleState;

        /// <summary>
        /// Создаёт runner over уже собранных композицией зависимостей.
        /// </summary>
        /// <param name="sceneWorld">Unity-free владелец всей активной сцены.</param>
        /// <param name="runtimeBindings">Runtime-обёртки игрока и врагов, привязанные к этой сцене.</param>
        /// <exception cref="ArgumentNullException">Любая обязательная зависимость не задана.</exception>
        public WorldRunner(SceneWorld sceneWorld, GameplayRuntimeBindings runtimeBindings)
            : this(sceneWorld, runtimeBindings, new GameplayRuntimeInputBuffer())
        {
        }

        /// <summary>
        /// Создаёт runner over уже собранных композицией зависимостей и явного буфера runtime-ввода.
        /// </summary>
        /// <param name="sceneWorld">Unity-free владелец всей активной сцены.</param>
        /// <param name="runtimeBindings">Runtime-обёртки игрока и врагов, привязанные к этой сцене.</param>
        /// <param name="runtimeInputBuffer">Unity-слой frame-snapshot буфер действий сцены.</param>
        /// <exception cref="ArgumentNullException">Любая обязательная зависимость не задана.</exception>
        public WorldRunner(
            SceneWorld sceneWorld,
            GameplayRuntimeBindings runtimeBindings,
            GameplayRuntimeInputBuffer runtimeInputBuffer)
        {
            _sceneWorld = sceneWorld ?? throw new ArgumentNullException(nameof(sceneWorld));
            _runtimeBindings = runtimeBindings
                ?? throw new ArgumentNullException(nameof(runtimeBindings));
            _runtimeInputBuffer = runtimeInputBuffer
                ?? throw new ArgumentNullException(nameof(runtimeInputBuffer));
            _lifecycleState = LifecycleState.Created;
        }

        /// <summary>
        /// Returns the sink where Unity MonoBehaviours publish frame actions for fixed-step runtime.
        /// </summary>
        public IGameplayRuntimeInputSink RuntimeInputs
        {
            get
            {
                // Exposed only through the sink interface. Preparing and completing the buffer for
                // each fixed step stays with FixedTick.
                return _runtimeInputBuffer;
            }
        }

        /// <summary>
        /// Переводит runner в running-state после проверки согласованности world и machine-bindings.
        /// </summary>
        /// <exception cref="ObjectDisposedException">Runner уже закрыт.</exception>
        /// <exception cref="InvalidOperationException">Runner уже инициализирован или world не совпал с bindings.</exception>
        public void Initialize()
        {
            // This check sits outside the try, so calling Initialize twice throws without faulting
            // a runner that is already running.
            EnsureCanInitialize();

            try
            {
                // A mismatch faults the runner. Faulted cannot be initialized again, so the runner
                // has to be replaced.
                EnsureBindingsMatchSceneWorld();
                _lifecycleState = LifecycleState.Running;
            }
            catch
            {
                TransitionToFaulted();
                throw;
            }
        }

        /// <summary>
        /// Выполняет обычный Unity-кадр над уже загруженной сценой.
        /// </summary>
        /// <param name="deltaTime">Конечное и неотрицательное переменное Unity-время кадра.</param>
        /// <exception cref="ArgumentOutOfRangeException">Время кадра не является конечным и неотрицательным.</exception>
        /// <exception cref="ObjectDisposedException">Runner ещё не инициализирован или уже закрыт.</exception>
        public void Tick(float deltaTime)
        {
            // Both checks sit outside the try: calling in the wrong state or with a bad delta
            // throws without faulting the runner.
            EnsureRunning();
            EnsureDeltaTime(deltaTime, nameof(deltaTime));

            try
            {
                // Any exception from the world's frame update faults the runner and is rethrown.
                _sceneWorld.Tick(deltaTime);
            }
            catch
            {
                TransitionToFaulted();
                throw;
            }
        }

        /// <summary>
        /// Захватывает Unity-наблюдения и выполняет один фиксированный тик Raid-симуляции.
        /// </summary>
        /// <param name="fixedDeltaTime">Конечный неотрицательный фиксированный шаг.</param>
        /// <exception cref="ArgumentOutOfRangeException">Фиксированный шаг некорректен.</exception>
        /// <exception cref="ObjectDisposedException">Runner ещё не инициализирован или уже закрыт.</exception>
        public void FixedTick(float fixedDeltaTime)
        {
            EnsureRunning();
            EnsureDeltaTime(fixedDeltaTime, nameof(fixedDeltaTime));

            try
            {
                // PrepareFixedTick and CompleteFixedTick bracket every read of prepared inputs.
                // The finally runs CompleteFixedTick even when a step throws, before the outer
                // catch faults the runner.
                _runtimeInputBuffer.PrepareFixedTick();
                try
                {
                    PlayerRuntime playerRuntime = _runtimeBindings.Player;
                    // The order matters. The target point and player bounds are captured first
                    // because every enemy observation needs them. Inputs are submitted before the
                    // world steps, and frames are read only after the step.
                    WorldPosition2D playerTargetPoint = CapturePlayerTargetPoint(playerRuntime);
                    BodyBounds2D playerBounds = AcceptPlayerObservation(playerRuntime);
                    AcceptEnemyObservations(playerBounds, playerTargetPoint);
                    SubmitPreparedRuntimeInputs();

                    _sceneWorld.FixedTick(fixedDeltaTime);
                    // The frames are applied to the runtimes with the same fixed delta the world
                    // was stepped with.
                    ApplySimulationFrames(playerRuntime, fixedDeltaTime);
                }
                finally
                {
                    _runtimeInputBuffer.CompleteFixedTick();
                }
            }
            catch
            {
                TransitionToFaulted();
                throw;
            }
        }

        /// <summary>
        /// Закрывает runner и запрещает дальнейшее обновление; повторный вызов не имеет эффекта.
        /// </summary>
        public void Close()
        {
            // Close is idempotent. It also works from Created and Faulted, and Closed is never
            // left.
            if (_lifecycleState == LifecycleState.Closed)
            {
                return;
            }

            _lifecycleState = LifecycleState.Closed;
            // Only the input buffer is closed. Runtime objects stay with the scene.
            _runtimeInputBuffer.Close();
        }

        private BodyBounds2D AcceptPlayerObservation(PlayerRuntime playerRuntime)
        {
            BodyObservation bodyObservation = playerRuntime.CaptureObservation();
            BodyBounds2D playerBounds = playerRuntime.CaptureBoundsObservation();
            CreatureAnchorLayout2D anchorLayout =
                playerRuntime.Anchors.CaptureRuntimeLayout(playerRuntime.transform);
            // The player observation combines the body observation with the anchor layout captured
            // relative to the player's transform. A rejection throws, which faults the runner
            // through FixedTick.
            Raid.Core.Results.Result<PlayerState, SceneWorldEntityFailure> observationResult = _sceneWorld.AcceptPlayerObservation(
                playerRuntime.EntityId,
                bodyObservation,
                anchorLayout);
            if (observationResult.IsFailure)
            {
                throw new InvalidOperationException(
                    "SceneWorld не принял runtime observation игрока: " + observationResult.Error);
            }

            return playerBounds;
        }

        private void AcceptEnemyObservations(
            BodyBounds2D playerBounds,
            WorldPosition2D playerTargetPoint)
        {
            // Uninitialized player bounds throw before any enemy observation is submitted.
            if (!playerBounds.IsInitialized)
            {
                throw new ArgumentException("Границы Player должны быть инициализированы.", nameof(playerBounds));
            }

            for (int index = 0; index < _runtimeBindings.EnemyCount; index++)
            {
                EnemyRuntime enemyRuntime = _runtimeBindings.Enemies[index];
                // Each enemy captures its observation relative to the player's bounds and target
                // point from this same fixed step.
                EnemyRuntimeObservation runtimeObservation = enemyRuntime.CaptureRuntimeObservation(playerBounds, playerTargetPoint);
                Raid.Core.Results.Result<EnemyState, SceneWorldEntityFailure> observationResult =
                    _sceneWorld.AcceptEnemyObservation(enemyRuntime.EntityId, runtimeObservation);
                if (observationResult.IsFailure)
                {
                    throw new InvalidOperationException(
                        $"SceneWorld не принял runtime observation врага {enemyRuntime.EntityId}: " +
                        observationResult.Error);
                }
            }
        }

        /// <summary>
        /// Hits are submitted first, then blood crystal pickups, then at most one checkpoint
        /// respawn observation.
        /// </summary>
        private void SubmitPreparedRuntimeInputs()
        {
            SubmitPreparedHitObservations();
            SubmitPreparedBloodCrystalPickups();

            if (_runtimeInputBuffer.TryGetPreparedCheckpointRespawnObservation(
                out PlayerCheckpointRespawnObservation observation))
            {
                Raid.Core.Results.Result<EntityId, SceneWorldEntityFailure> submitResult =
                    _sceneWorld.SubmitCheckpointRespawnObservation(observation);
                if (submitResult.IsFailure)
                {
                    throw new InvalidOperationException(
                        "SceneWorld не принял checkpoint respawn observation: " + submitResult.Error);
                }
            }
        }

        private void SubmitPreparedHitObservations()
        {
            int count = _runtimeInputBuffer.PreparedHitObservationCount;
            for (int index = 0; index < count; index++)
            {
                CreatureHitObservation observation = _runtimeInputBuffer.GetPreparedHitObservationAt(index);
                Raid.Core.Results.Result<EntityId, SceneWorldEntityFailure> submitResult =
                    _sceneWorld.SubmitHitObservation(observation);
                // The only tolerated failure is WouldReplaceUndeliveredHitObservation: that hit is
                // dropped and the loop goes on. Any other error throws.
                if (submitResult.IsFailure &&
                    submitResult.Error != SceneWorldEntityFailure.WouldReplaceUndeliveredHitObservation)
                {
                    throw new InvalidOperationException(
                        "SceneWorld не принял Unity observation попадания: " + submitResult.Error);
                }
            }
        }

        private void SubmitPreparedBloodCrystalPickups()
        {
            int count = _runtimeInputBuffer.PreparedBloodCrystalPickupObservationCount;
            for (int index = 0; index < count; index++)
            {
                // The submit result is not checked, so a rejected pickup never stops this step.
                Raid.Gameplay.BloodCrystals.BloodCrystalPickupObservation observation =
                    _runtimeInputBuffer.GetPreparedBloodCrystalPickupObservationAt(index);
                // Неактуальные или уже использованные pickup-факты не останавливают replay кадра.
                _sceneWorld.SubmitBloodCrystalPickupObservation(observation);
            }
        }

        private void ApplySimulationFrames(PlayerRuntime playerRuntime, float fixedDeltaTime)
        {
            // The player frame's step id is the reference that every enemy frame must match.
            if (!_sceneWorld.TryGetPlayerSimulationFrame(out CreatureSimulationFrame playerFrame))
            {
                throw new InvalidOperationException("SceneWorld не сформировал simulation frame игрока.");
            }

            SimulationStepId simulationStepId = playerFrame.SimulationStepId;
            // The whole batch is validated and the step recorded before any runtime is touched. A
            // mismatch or a stale step therefore leaves every runtime on its previous frame.
            ValidateSimulationFrameBatch(simulationStepId);
            BeginSimulationStepApplication(simulationStepId);

            playerRuntime.ApplySimulationFrame(playerFrame, fixedDeltaTime);

            for (int index = 0; index < _runtimeBindings.EnemyCount; index++)
            {
                EnemyRuntime enemyRuntime = _runtimeBindings.Enemies[index];
                // The return value is not checked here, because ValidateSimulationFrameBatch has
                // already confirmed that each enemy has a frame for this step.
                _sceneWorld.TryGetEnemySimulationFrame(enemyRuntime.EntityId, out CreatureSimulationFrame enemyFrame);

                enemyRuntime.ApplySimulationFrame(enemyFrame, fixedDeltaTime);
            }
        }

        private void ValidateSimulationFrameBatch(SimulationStepId simulationStepId)
        {
            for (int index = 0; index < _runtimeBindings.EnemyCount; index++)
            {
                EnemyRuntime enemyRuntime = _runtimeBindings.Enemies[index];
                if (!_sceneWorld.TryGetEnemySimulationFrame(enemyRuntime.EntityId, out CreatureSimulationFrame enemyFrame))
                {
                    throw new InvalidOperationException(
                        $"SceneWorld не сформировал simulation frame врага {enemyRuntime.EntityId}.");
                }

                if (enemyFrame.SimulationStepId != simulationStepId)
                {
                    throw new InvalidOperationException(
                        "SceneWorld сформировал entity frames разных шагов симуляции.");
                }
            }
        }

        private void BeginSimulationStepApplication(SimulationStepId simulationStepId)
        {
            if (!simulationStepId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор шага симуляции должен быть инициализирован.",
                    nameof(simulationStepId));
            }

            // Steps must strictly increase. Example: after step 5 was applied, step 5 or step 4
            // throws and step 6 is accepted.
            if (_hasAppliedSimulationStep &&
                simulationStepId.CompareTo(_lastAppliedSimulationStep) <= 0)
            {
                throw new InvalidOperationException(
                    "WorldRunner получил повторный или устаревший шаг симуляции. Последний шаг: " +
                    $"{_lastAppliedSimulationStep}; " +
                    $"полученный шаг: {simulationStepId}.");
            }

            // Recorded before any frame is applied. If applying a frame throws, the runner faults
            // anyway, so this step is not retried.
            _lastAppliedSimulationStep = simulationStepId;
            _hasAppliedSimulationStep = true;
        }

        private void EnsureBindingsMatchSceneWorld()
        {
            // Without a player runtime nothing can be observed or applied, so initialization fails
            // here.
            if (!_runtimeBindings.HasPlayer)
            {
                throw new InvalidOperationException("Runtime bindings не содержит Player Runtime.");
            }

            PlayerRuntime playerRuntime = _runtimeBindings.Player;
            // The world's player must exist and carry the same entity id as the bound player
            // runtime.
            if (!_sceneWorld.TryGetPlayerState(out PlayerState playerState) ||
                playerState.Id != playerRuntime.EntityId)
            {
                throw new InvalidOperationException(
                    "Player Runtime не соответствует игроку в SceneWorld.");
            }

            // Equal counts are required first. Then each bound enemy must be found in the world
            // under its own id.
            if (_sceneWorld.EnemyCount != _runtimeBindings.EnemyCount)
            {
                throw new InvalidOperationException(
                    "Количество Enemy Runtime не соответствует SceneWorld.");
            }

            for (int index = 0; index < _runtimeBindings.EnemyCount; index++)
            {
                EnemyRuntime enemyRuntime = _runtimeBindings.Enemies[index];
                if (!_sceneWorld.TryGetEnemyState(enemyRuntime.EntityId, out EnemyState enemyState) ||
                    enemyState.Id != enemyRuntime.EntityId)
                {
                    throw new InvalidOperationException(
                        "Enemy Runtime не соответствует врагу в SceneWorld: " +
                        enemyRuntime.EntityId);
                }
            }
        }

        /// <summary>
        /// Only Created may initialize. Closed reports ObjectDisposedException, and Faulted cannot
        /// recover.
        /// </summary>
        private void EnsureCanInitialize()
        {
            switch (_lifecycleState)
            {
                case LifecycleState.Created:
                    return;

                case LifecycleState.Running:
                    throw new InvalidOperationException("WorldRunner уже инициализирован.");

                case LifecycleState.Faulted:
                    throw new InvalidOperationException(
                        "WorldRunner не может быть инициализирован после ошибки.");

                case LifecycleState.Closed:
                    throw new ObjectDisposedException(nameof(WorldRunner));

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(_lifecycleState),
                        _lifecycleState,
                        "Неизвестное состояние lifecycle.");
            }
        }

        /// <summary>
        /// Only Running allows ticking. The other states map to the same exceptions Initialize
        /// uses, except that Created now means not yet initialized.
        /// </summary>
        private void EnsureRunning()
        {
            switch (_lifecycleState)
            {
                case LifecycleState.Running:
                    return;

                case LifecycleState.Created:
                    throw new InvalidOperationException("WorldRunner ещё не инициализирован.");

                case LifecycleState.Faulted:
                    throw new InvalidOperationException(
                        "WorldRunner аварийно остановлен после runtime-ошибки.");

                case LifecycleState.Closed:
                    throw new ObjectDisposedException(nameof(WorldRunner));

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(_lifecycleState),
                        _lifecycleState,
                        "Неизвестное состояние lifecycle.");
            }
        }

        /// <summary>
        /// Closed is terminal: a fault reported after Close does not overwrite it. Otherwise the
        /// buffer is closed just as Close does it.
        /// </summary>
        private void TransitionToFaulted()
        {
            if (_lifecycleState == LifecycleState.Closed)
            {
                return;
            }

            _lifecycleState = LifecycleState.Faulted;
            _runtimeInputBuffer.Close();
        }

        private static void EnsureDeltaTime(float deltaTime, string parameterName)
        {
            // NaN, both infinities and negative values are rejected. Zero is accepted.
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Delta time должен быть конечным и неотрицательным.");
            }
        }

        private static WorldPosition2D CapturePlayerTargetPoint(PlayerRuntime playerRuntime)
        {
            if (playerRuntime == null)
            {
                throw new ArgumentNullException(nameof(playerRuntime));
            }

            // Only x and y of the target point anchor's world position are used; z is dropped.
            Vector3 targetPoint = playerRuntime.Anchors.TargetPoint.position;
            return new WorldPosition2D(targetPoint.x, targetPoint.y);
        }

        /// <summary>
        /// Created goes to Running through Initialize or to Faulted when that check fails. Running
        /// goes to Faulted on an exception. Close moves any state to Closed.
        /// </summary>
        private enum LifecycleState
        {
            Created,
            Running,
            Faulted,
            Closed
        }
    }
}
