/*
 * Places enemies of one archetype at random free points around itself, using instances rented from
 * a shared pool. Initialize has to run once before TrySpawn or Despawn. It checks its inputs and
 * the configuration, compiles the enemy definitions and builds the placement filter. TrySpawn
 * first finds a point through TryFindPlacement and IsPlacementFree, which check distance to the
 * player, distance to reserved positions and physics overlap. It then rents an instance, creates
 * the world entity, binds the runtime and sets up presentation. Flags record each finished step,
 * so RollbackSpawn undoes only those steps if a later one throws. _spawnedEnemies records which
 * enemies this spawner owns; Despawn unbinds and removes an enemy from the world, then resets its
 * instance and returns it to the pool or discards it.
 */
using System;
using System.Collections.Generic;
using Raid.Content.Compilation.Gameplay;
using Raid.Gameplay.Authoring.Archetypes;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Presentation;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Unity.Spawning;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Spawning
{
    /// <summary>
    /// Scene-local компонент, создающий врагов одного archetype из общего pool.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EnemySpawner : MonoBehaviour
    {
        /// <summary>
        /// Supplies the prefab, the enemy definition and the simulation kind and definition;
        /// ValidateConfiguration rejects a spawner without one.
        /// </summary>
        [SerializeField]
        private EnemyArchetypeSO _archetype;

        /// <summary>
        /// Number of enemies one spawn request asks for; the orchestrator caps it by the scene's
        /// limits.
        /// </summary>
        [SerializeField]
        [Min(1)]
        private int _spawnCount = 1;

        /// <summary>
        /// Size of the area around the spawner where spawn points are drawn; zero spawns on the
        /// spawner itself.
        /// </summary>
        [SerializeField]
        private Vector2 _spawnAreaSize;

        /// <summary>
        /// A candidate point nearer than this to the player position is rejected; the distance is
        /// measured in X and Y only.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float _minimumPlayerDistance = 3f;

        /// <summary>
        /// Minimum distance from positions already taken by other enemies.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float _minimumSeparation = 1f;

        /// <summary>
        /// Holds the enemies created here and not yet despawned. An id is added only as the last
        /// step of a successful TrySpawn and removed only after Despawn has removed it from the
        /// world.
        /// </summary>
        private readonly Dictionary<EntityId, EnemyRuntime> _spawnedEnemies =
            new Dictionary<EntityId, EnemyRuntime>();
        /// <summary>
        /// A one-slot buffer for Physics2D.OverlapBox: a single hit is enough to reject a
        /// candidate, so one slot is all the query needs.
        /// </summary>
        private readonly Collider2D[] _overlapResults = new Collider2D[1];

        /// <summary>
        /// The scene services and pools below are assigned only inside Initialize, which refuses a
        /// second call once it has succeeded.
        /// </summary>
        private SceneWorld _world;
        private GameplayRuntimeBindings _runtimeBindings;
        private IGameplayRuntimeInputSink _runtimeInputs;
        private ProjectilePoolRuntime2D _projectiles;
        private ExplosiveProjectilePoolRuntime2D _explosives;
        private HomingProjectilePoolRuntime2D _homingProjectiles;
        private EnemyRuntimePool _runtimePool;
        /// <summary>
        /// Built in Initialize from the blocking layers; trigger colliders are excluded, so only
        /// solid colliders block a spawn point.
        /// </summary>
        private ContactFilter2D _blockingFilter;
        /// <summary>
        /// Number of random candidates each TrySpawn tests; Initialize requires at least 1.
        /// </summary>
        private int _placementAttempts;
        private EntityPresentationDependencies _presentationDependencies;
        private EnemyDefinition _definition;
        private EnemySimulationDefinition _simulationDefinition;
        private EnemyEntityBuilder _builder;
        /// <summary>
        /// Set only as the last step of Initialize, so a throw during validation or compilation
        /// leaves the spawner uninitialized and Initialize may be called again.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// TrySpawn creates a single enemy per call, so this value only tells callers how many
        /// enemies are wanted.
        /// </summary>
        public int SpawnCount => _spawnCount;

        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Признак того, что враг создан этим spawner и ещё не удалён.
        /// </summary>
        public bool Owns(EntityId enemyId)
        {
            return _spawnedEnemies.ContainsKey(enemyId);
        }

        /// <summary>
        /// Проверяет сцену spawner, его archetype и enemy prefab.
        /// </summary>
        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            // Checked first, so a default Scene value is rejected before it is compared with the
            // spawner's scene.
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException(
                    "Ожидаемая Unity-сцена должна быть валидной.",
                    nameof(expectedScene));
            }

            // A spawner living in any other loaded scene is rejected.
            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"EnemySpawner '{name}' должен находиться в ожидаемой Unity-сцене.");
            }

            // Both the component and its GameObject, including every parent, must be active.
            if (!enabled || !gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    $"EnemySpawner '{name}' должен быть включён и находиться в активной иерархии.");
            }

            if (_archetype == null)
            {
                throw new InvalidOperationException(
                    $"EnemySpawner '{name}' не содержит enemy archetype.");
            }

            // Min(1) only limits the Inspector; a spawn request with no enemies is rejected later.
            if (_spawnCount < 1)
            {
                throw new InvalidOperationException(
                    $"SpawnCount EnemySpawner '{name}' должен быть больше нуля.");
            }

            // Checks go from the archetype's own data to the prefab's presentation root and
            // runtime modules; the presentation root returned here is not kept.
            _archetype.ValidateConfiguration();
            EntityPresentationRoot.GetRequired(_archetype.Prefab);
            _archetype.Prefab.ValidateRuntimeModules();
        }

        /// <summary>
        /// Выполняет one-time injection scene-local состояния, pools и правил placement.
        /// </summary>
        public void Initialize(
            SceneWorld world,
            GameplayRuntimeBindings runtimeBindings,
            IGameplayRuntimeInputSink runtimeInputs,
            ProjectilePoolRuntime2D projectiles,
            ExplosiveProjectilePoolRuntime2D explosives,
            HomingProjectilePoolRuntime2D homingProjectiles,
            EnemyRuntimePool runtimePool,
            LayerMask spawnBlockingLayers,
            int placementAttempts,
            EntityPresentationDependencies presentationDependencies)
        {
            // A repeated call throws instead of replacing the injected services.
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    $"EnemySpawner '{name}' уже инициализирован.");
            }

            // Each argument is stored as soon as it passes its null check, so a later throw leaves
            // some fields set while _isInitialized stays false.
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _runtimeBindings = runtimeBindings
                               ?? throw new ArgumentNullException(nameof(runtimeBindings));
            _runtimeInputs = runtimeInputs
                             ?? throw new ArgumentNullException(nameof(runtimeInputs));
            _projectiles = projectiles ?? throw new ArgumentNullException(nameof(projectiles));
            _explosives = explosives ?? throw new ArgumentNullException(nameof(explosives));
            _homingProjectiles = homingProjectiles
                                 ?? throw new ArgumentNullException(nameof(homingProjectiles));
            _runtimePool = runtimePool ?? throw new ArgumentNullException(nameof(runtimePool));
            _presentationDependencies = presentationDependencies
                                        ?? throw new ArgumentNullException(nameof(presentationDependencies));

            // At least one attempt is needed, so that TryFindPlacement tests at least one
            // candidate.
            if (placementAttempts < 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(placementAttempts),
                    placementAttempts,
                    "Количество попыток placement должно быть больше нуля.");
            }

            // Runs against the spawner's own scene, so the scene comparison passes; the enabled,
            // active, archetype and prefab checks still apply.
            ValidateConfiguration(gameObject.scene);

            _placementAttempts = placementAttempts;
            // The filter is fixed here for the spawner's lifetime; changing the blocking layers
            // later needs a new spawner.
            _blockingFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = spawnBlockingLayers,
                useTriggers = false
            };

            // Compiled once: every enemy of this spawner shares the definitions and the builder.
            _definition = EnemyDefinitionCompiler.Compile(_archetype.Definition);
            // The simulation definition is compiled according to the archetype's simulation kind.
            _simulationDefinition = EnemySimulationDefinitionCompiler.Compile(
                _archetype.SimulationKind,
                _archetype.SimulationDefinition);
            // The builder combines both compiled definitions; TrySpawn passes it to SceneWorld for
            // every enemy.
            _builder = EnemyEntityBuilder.Create(_definition, _simulationDefinition);
            // Set only after every check and compile step has succeeded.
            _isInitialized = true;
        }

        /// <summary>
        /// Создаёт одного врага в свободной точке области spawner. Возвращает false, если за
        /// отведённые попытки свободная точка не найдена; незавершённое создание откатывается.
        /// </summary>
        public bool TrySpawn(
            Vector3 playerPosition,
            List<Vector3> reservedPositions,
            out EnemyRuntime runtime)
        {
            // Arguments are checked only after initialization, so an uninitialized spawner reports
            // that error first.
            EnsureInitialized();
            if (reservedPositions == null)
                throw new ArgumentNullException(nameof(reservedPositions));

            // runtime stays null for a false return and for any thrown exception.
            runtime = null;
            // When no free point is found, nothing has been rented yet, so there is nothing to
            // undo.
            if (!TryFindPlacement(playerPosition, reservedPositions, out Vector3 position))
            {
                return false;
            }

            // Only the Z rotation is kept, as for the player.
            var rotation = Quaternion.Euler(0f, 0f, transform.eulerAngles.z);
            // From this rent on, any exception sends the instance through RollbackSpawn, which
            // discards it from the pool.
            EnemyRuntime instance = _runtimePool.Rent(_archetype.Prefab, position, rotation);

            // Each flag becomes true right after its step succeeds; RollbackSpawn undoes only the
            // steps whose flags are set. enemyId stays default until the world has created the
            // enemy.
            EntityPresentationRoot presentationRoot = null;
            var enemyId = default(EntityId);
            var isWorldCreated = false;
            var isBindingRegistered = false;
            var isPresentationInitialized = false;

            try
            {
                // The presentation root is checked against the scene the rented instance is in.
                presentationRoot = EntityPresentationRoot.GetRequired(instance);
                presentationRoot.ValidateConfiguration(instance.gameObject.scene, instance);

                // The instance supplies its initial body observation, which SceneWorld uses to
                // create the enemy entity with the shared builder.
                BodyObservation initialBody = instance.PrepareForSpawn();
                enemyId = _world.CreateEnemy(_builder, initialBody);
                isWorldCreated = true;

                // The instance receives its new id, the contact attack from the compiled
                // definition and the input sink it submits observations to.
                instance.Initialize(enemyId, _definition.ContactAttack, _runtimeInputs);
                _runtimeBindings.BindEnemy(instance);
                isBindingRegistered = true;

                // This step has no flag of its own; on failure, rollback only discards the
                // instance at the end.
                instance.BindRuntimeController(
                    _runtimeInputs,
                    _runtimeBindings,
                    _projectiles,
                    _explosives,
                    _homingProjectiles,
                    _simulationDefinition);

                // The presentation flag is set only after the root is both initialized and bound
                // to the instance.
                presentationRoot.Initialize(_presentationDependencies, instance);
                instance.BindPresentationRoot(presentationRoot);
                isPresentationInitialized = true;

                // Ownership is recorded last. Dictionary.Add throws on a duplicate id, and that
                // exception runs the full rollback with every flag set.
                _spawnedEnemies.Add(enemyId, instance);
                runtime = instance;
                return true;
            }
            catch (Exception originalException)
            {
                // Undoes the completed steps in reverse order; a failure during cleanup does not
                // hide the original exception.
                Exception cleanupException = RollbackSpawn(
                    instance,
                    presentationRoot,
                    enemyId,
                    isWorldCreated,
                    isBindingRegistered,
                    isPresentationInitialized);

                // When rollback also fails, both the spawn error and the rollback error are thrown
                // together.
                if (cleanupException != null)
                {
                    throw new AggregateException(
                        "Ошибка создания Enemy Runtime сопровождалась ошибкой rollback.",
                        originalException,
                        cleanupException);
                }

                // A bare rethrow keeps the original exception and its stack trace.
                throw;
            }
        }

        /// <summary>
        /// Удаляет врага этого spawner из runtime bindings и SceneWorld и возвращает его экземпляр
        /// в pool. Если SceneWorld не содержит врага, binding восстанавливается и враг остаётся
        /// за spawner.
        /// </summary>
        public void Despawn(EntityId enemyId)
        {
            EnsureInitialized();
            // An id this spawner did not create is rejected before any binding or world state is
            // touched.
            if (!_spawnedEnemies.TryGetValue(enemyId, out EnemyRuntime runtime))
            {
                throw new InvalidOperationException(
                    $"EnemyEntity {enemyId} не создан EnemySpawner '{name}'.");
            }

            // The binding is removed before the world removal. If the removal fails, the binding
            // is restored, so the enemy stays bound, in the world and owned here, and Despawn can
            // be called again.
            _runtimeBindings.UnbindEnemy(enemyId);
            if (_world.RemoveEnemy(enemyId).IsFailure)
            {
                var removalException = new InvalidOperationException(
                    $"SceneWorld не содержит EnemyEntity {enemyId} EnemySpawner '{name}'.");
                try
                {
                    _runtimeBindings.BindEnemy(runtime);
                }
                catch (Exception restoreException)
                {
                    throw new AggregateException(
                        "Ошибка удаления Enemy Runtime сопровождалась ошибкой восстановления binding.",
                        removalException,
                        restoreException);
                }

                throw removalException;
            }

            // Ownership ends before the instance is reset, so Owns reports false even if a later
            // reset or pool step fails.
            _spawnedEnemies.Remove(enemyId);

            // A runtime whose reset failed is in an unknown state: it is discarded, not pooled.
            var cleanupFailures = new List<Exception>();
            // Presentation is reset before the runtime, and any failure of a step is collected in
            // cleanupFailures.
            PlayerSpawner.TryRollbackStep(
                EntityPresentationRoot.GetRequired(runtime).ResetForReuse,
                cleanupFailures);
            PlayerSpawner.TryRollbackStep(runtime.ResetForReuse, cleanupFailures);
            // Only the two reset steps decide this, because the pool step has not run yet.
            bool isReset = cleanupFailures.Count == 0;
            PlayerSpawner.TryRollbackStep(
                () =>
                {
                    if (isReset)
                        _runtimePool.Return(runtime);
                    else
                        _runtimePool.Discard(runtime);
                },
                cleanupFailures);

            // By this point the enemy is already out of the bindings, the world and this spawner;
            // the exception reports only the instance cleanup.
            if (cleanupFailures.Count > 0)
            {
                throw new AggregateException("Ошибка возврата Enemy Runtime в pool.", cleanupFailures);
            }
        }

        private bool TryFindPlacement(
            Vector3 playerPosition,
            List<Vector3> reservedPositions,
            out Vector3 position)
        {
            // Tests up to _placementAttempts random candidates and takes the first free one. For
            // example, a spawner at (10, 5) with area (4, 2) draws x in [8, 12] and y in [4, 6];
            // with a zero area, every attempt tests the spawner's own point.
            for (int attempt = 0; attempt < _placementAttempts; attempt++)
            {
                // Candidates lie on the gameplay plane inside the spawn area.
                var candidate = new Vector3(
                    transform.position.x + UnityEngine.Random.Range(-0.5f, 0.5f) * _spawnAreaSize.x,
                    transform.position.y + UnityEngine.Random.Range(-0.5f, 0.5f) * _spawnAreaSize.y,
                    0f);

                if (IsPlacementFree(candidate, playerPosition, reservedPositions))
                {
                    position = candidate;
                    return true;
                }
            }

            // Set only so the out parameter is assigned; callers use the false result.
            position = default;
            return false;
        }

        private bool IsPlacementFree(
            Vector3 candidate,
            Vector3 playerPosition,
            List<Vector3> reservedPositions)
        {
            // The Vector3 values convert to Vector2, so Z is ignored. Example: with a minimum of
            // 3, a player at (1, 0) and a candidate at (3, 0) are 2 apart, so the candidate is
            // rejected.
            if (Vector2.Distance(candidate, playerPosition) < _minimumPlayerDistance)
            {
                return false;
            }

            // Scans every reserved position. TrySpawn does not add the chosen point to this list,
            // so the caller has to keep the list up to date.
            for (int index = 0; index < reservedPositions.Count; index++)
            {
                if (Vector2.Distance(candidate, reservedPositions[index]) < _minimumSeparation)
                {
                    return false;
                }
            }

            // The prefab's body box, moved to the candidate, must not overlap the blocking layers.
            EnemyRuntime prefab = _archetype.Prefab;
            // Uses the prefab's collider bounds and their offset from the prefab's own position.
            // Example: a prefab at (0, 0) whose bounds are centred at (0, 0.5) gives a box centred
            // at (4, 2.5) for a candidate at (4, 2).
            Bounds body = prefab.RootCollider.bounds;
            Vector2 center = (Vector2)candidate + (Vector2)(body.center - prefab.transform.position);
            // Tests an unrotated box the size of the body against the blocking filter; any overlap
            // rejects the candidate.
            int overlapCount = Physics2D.OverlapBox(center, body.size, 0f, _blockingFilter, _overlapResults);
            // The slot is cleared after each query so the buffer does not keep a reference to a
            // scene collider.
            _overlapResults[0] = null;
            return overlapCount == 0;
        }

        /// <summary>
        /// Undoes the finished spawn steps in reverse order and discards the instance from the
        /// pool; every step runs even if an earlier one fails. Returns null on success, otherwise
        /// the failure.
        /// </summary>
        private Exception RollbackSpawn(
            EnemyRuntime runtime,
            EntityPresentationRoot presentationRoot,
            EntityId enemyId,
            bool isWorldCreated,
            bool isBindingRegistered,
            bool isPresentationInitialized)
        {
            // Collects each failed step so the steps after it still run.
            var failures = new List<Exception>();

            // Steps are undone in the reverse of their order in TrySpawn: presentation first, then
            // binding, then world.
            if (isPresentationInitialized)
            {
                PlayerSpawner.TryRollbackStep(presentationRoot.ResetForReuse, failures);
            }

            if (isBindingRegistered)
            {
                PlayerSpawner.TryRollbackStep(() => _runtimeBindings.UnbindEnemy(enemyId), failures);
            }

            // By the time this runs, the world has already created the enemy, so a failed removal
            // is reported as an error.
            if (isWorldCreated)
            {
                PlayerSpawner.TryRollbackStep(
                    () =>
                    {
                        if (_world.RemoveEnemy(enemyId).IsFailure)
                        {
                            throw new InvalidOperationException(
                                $"Rollback EnemySpawner '{name}' не нашёл врага в SceneWorld.");
                        }
                    },
                    failures);
            }

            // The instance was rented before any flagged step, so it is discarded whatever the
            // flags say; discarding is chosen over returning because its state is unknown.
            PlayerSpawner.TryRollbackStep(() => _runtimePool.Discard(runtime), failures);

            if (failures.Count == 0)
            {
                return null;
            }

            // A single failure is returned as it is; two or more are wrapped in one
            // AggregateException.
            return failures.Count == 1
                ? failures[0]
                : new AggregateException("Rollback Enemy Runtime завершился с ошибками.", failures);
        }

        /// <summary>
        /// TrySpawn and Despawn both call this before doing any work.
        /// </summary>
        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    $"EnemySpawner '{name}' ещё не инициализирован.");
            }
        }
    }
}
