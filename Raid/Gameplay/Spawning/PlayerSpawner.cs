/*
 * Owns the scene's single player instance. Initialize takes the world, bindings, pools, input
 * sources and presentation dependencies once, checks that they share the spawner's scene, and
 * compiles the archetype's definition. The call order is Initialize, then exactly one successful
 * Spawn, then any number of SubmitCheckpointRespawnObservation calls, and each step throws if the
 * one before it has not happened. The four Spawn overloads differ only in the restored state they
 * hand to SpawnCore, which instantiates the prefab and registers it with the SceneWorld, the
 * runtime bindings and the presentation root. A spawn that fails partway is unwound through
 * RollbackSpawn using flags that record which steps finished.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Authoring.Archetypes;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Observations;
using Raid.Core.Space;
using Raid.Gameplay.Player;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Stats;
using Raid.Content.Compilation.Gameplay;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Presentation;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Weapons;
using Raid.Gameplay.Weapons.PlayerRanged;
using UnityEngine;
using UnityEngine.SceneManagement;
using EntityId = Raid.Gameplay.Entities.EntityId;


namespace Raid.Gameplay.Spawning
{
    /// <summary>
    /// Scene-local компонент, создающий pooled Player runtime.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed partial class PlayerSpawner : MonoBehaviour
    {
        /// <summary>
        /// The archetype supplies both the prefab that Spawn instantiates and the definition that
        /// Initialize compiles.
        /// </summary>
        [SerializeField]
        private PlayerArchetypeSO _archetype;

        /// <summary>
        /// The three run-card rule fields are optional, may stay null, and are passed to
        /// CreatePlayer unchanged.
        /// </summary>
        private PlayerAttackRunCardRules _attackRunCardRules;

        private SceneWorld _world;
        private PlayerDashRunCardRules _dashRunCardRules;
        private PlayerRangedRunCardRules _rangedRunCardRules;
        private GameplayRuntimeBindings _runtimeBindings;
        private ProjectilePoolRuntime2D _projectiles;
        private HomingProjectilePoolRuntime2D _homingProjectiles;
        private Transform _runtimeRoot;
        private IPlayerInputSource _inputSource;
        private PlayerDefinition _definition;
        private PlayerRuntime _runtime;
        private IPlayerAimSource _aimSource;
        private IGameplayRuntimeInputSink _runtimeInputSink;
        private EntityPresentationDependencies _presentationDependencies;
        private EntityPresentationRoot _presentationRoot;
        private ExplosiveProjectilePoolRuntime2D _explosives;

        /// <summary>
        /// Set only at the very end of Initialize, after every check and the compile succeed. A
        /// throwing Initialize leaves this false, so it can be called again, and any fields it had
        /// already assigned are overwritten on the next call.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Состояние готовности компонента.
        /// </summary>
        public bool IsInitialized => _isInitialized;
        /// <summary>
        /// Признак того, что pooled экземпляр игрока уже создан.
        /// </summary>
        public bool HasSpawnedPlayer => _runtime != null;

        /// <summary>
        /// Созданный pooled экземпляр игрока.
        /// </summary>
        public PlayerRuntime Runtime
        {
            get
            {
                // Reading Runtime before a successful Spawn throws, so callers that only need to
                // check for a player use HasSpawnedPlayer.
                if (_runtime == null)
                {
                    throw new InvalidOperationException(
                        "PlayerSpawner ещё не создал игрока.");
                }

                return _runtime;
            }
        }

        /// <summary>
        /// Проверяет конфигурацию spawner, archetype и связанного player prefab.
        /// </summary>
        public void ValidateConfiguration(
            UnityEngine.SceneManagement.Scene expectedScene)
        {
            // The scene and enabled/active checks come first, so a spawner in the wrong scene
            // fails before the archetype is looked at.
            ValidateSceneComponent(expectedScene);

            if (_archetype == null)
            {
                throw new InvalidOperationException(
                    $"PlayerSpawner '{name}' не содержит player archetype.");
            }

            // The prefab is checked twice: GetRequired for a presentation root, whose return value
            // is discarded, and then its runtime modules.
            _archetype.ValidateConfiguration();
            EntityPresentationRoot.GetRequired(_archetype.Prefab);
            _archetype.Prefab.ValidateRuntimeModules();
        }

        /// <summary>
        /// Выполняет one-time injection long-lived slice state и runtime сервисов.
        /// </summary>
        public void Initialize(
            SceneWorld world,
            GameplayRuntimeBindings runtimeBindings,
            Transform runtimeRoot,
            IPlayerInputSource inputSource,
            IPlayerAimSource aimSource,
            IGameplayRuntimeInputSink runtimeInputSink,
            ProjectilePoolRuntime2D projectiles,
            HomingProjectilePoolRuntime2D homingProjectiles,
            ExplosiveProjectilePoolRuntime2D explosives,
            EntityPresentationDependencies presentationDependencies,
            Raid.Gameplay.Effects.CreatureEffectCatalog effectCatalog = null,
            PlayerRangedRunCardRules rangedRunCardRules = null,
            PlayerDashRunCardRules dashRunCardRules = null,
            PlayerAttackRunCardRules attackRunCardRules = null)
        {
            // Initialize is one-time; a second call after success throws instead of replacing the
            // dependencies.
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    $"PlayerSpawner '{name}' уже инициализирован.");
            }

            _world = world ?? throw new ArgumentNullException(nameof(world));
            _runtimeBindings = runtimeBindings
                               ?? throw new ArgumentNullException(nameof(runtimeBindings));
            _runtimeRoot = runtimeRoot
                           ?? throw new ArgumentNullException(nameof(runtimeRoot));
            _aimSource = aimSource
                         ?? throw new ArgumentNullException(nameof(aimSource));
            _inputSource = inputSource
                           ?? throw new ArgumentNullException(nameof(inputSource));
            _runtimeInputSink = runtimeInputSink
                                ?? throw new ArgumentNullException(nameof(runtimeInputSink));
            _presentationDependencies = presentationDependencies
                                        ?? throw new ArgumentNullException(nameof(presentationDependencies));
            // Unlike the other dependencies, the run-card rules and the effect catalog are
            // optional and are stored without a null check.
            _rangedRunCardRules = rangedRunCardRules;
            _attackRunCardRules = attackRunCardRules;
            _dashRunCardRules = dashRunCardRules;

            // The spawner's own scene is the reference, and the homing pool, the explosive pool
            // and the runtime root must all match it.
            var expectedScene = gameObject.scene;
            // Full validation runs after the dependency fields are assigned but before the pools
            // are checked, so a failure here leaves those fields set while the spawner stays
            // uninitialized.
            ValidateConfiguration(expectedScene);

            _projectiles = projectiles
                           ?? throw new ArgumentNullException(nameof(projectiles));
            if (!_projectiles.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Projectile pool должен быть инициализирован до PlayerSpawner.");
            }

            _homingProjectiles = homingProjectiles
                                 ?? throw new ArgumentNullException(nameof(homingProjectiles));
            if (!_homingProjectiles.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Homing projectile pool должен быть инициализирован до PlayerSpawner.");
            }

            if (_homingProjectiles.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "PlayerSpawner и homing projectile pool должны находиться в одной Unity-сцене.");
            }

            _explosives = explosives
                          ?? throw new ArgumentNullException(nameof(explosives));
            if (!_explosives.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Explosive pool должен быть инициализирован до PlayerSpawner.");
            }

            if (_explosives.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "PlayerSpawner и explosive pool должны находиться в одной Unity-сцене.");
            }

            if (_runtimeRoot.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "PlayerSpawner и runtime root должны находиться в одной Unity-сцене.");
            }

            // Persistent ScriptableObject остаётся source of truth и не получает
            // ссылки на scene, runtime-состояние или создаваемые entity IDs.
            _definition = PlayerDefinitionCompiler.Compile(
                _archetype.Definition,
                effectCatalog);
            // The flag is set last, so only a fully validated spawner with a compiled definition
            // passes EnsureInitialized.
            _isInitialized = true;
        }

        /// <summary>
        /// Создаёт ровно один pooled экземпляр игрока.
        /// Если создание начато, но не завершено успешно, выполняет rollback.
        /// </summary>
        public PlayerRuntime Spawn()
        {
            // A fresh spawn passes empty modifier sources and no health, so SpawnCore takes the
            // CreatePlayer overload without restored health.
            return SpawnCore(
                restoredProgressionModifierSources: CreatureProgressionModifierSources.Empty,
                restoredCurrentHealth: null,
                restoredEffectCatalog: null,
                restoredPersistentEffects: null);
        }

        /// <summary>
        /// Restores progression and health but no effects, which makes SpawnCore take the middle,
        /// health-only branch.
        /// </summary>
        public PlayerRuntime Spawn(
            CreatureProgressionModifierSources progressionModifierSources,
            float currentHealth)
        {
            if (progressionModifierSources == null)
                throw new ArgumentNullException(nameof(progressionModifierSources));

            return SpawnCore(
                progressionModifierSources,
                currentHealth,
                restoredEffectCatalog: null,
                restoredPersistentEffects: null);
        }

        /// <summary>
        /// Восстанавливает игрока из последнего checkpoint-снимка без применения
        /// новых run card modifiers.
        /// </summary>
        public PlayerRuntime Spawn(
            CreatureProgressionModifierSources progressionModifierSources,
            float currentHealth,
            CreatureEffectCatalog effectCatalog,
            IReadOnlyList<CreatureEffectInstanceSnapshot> persistentEffects)
        {
            // Every argument of the full restore is required, because SpawnCore takes the effects
            // branch only when both health and effects are present.
            if (progressionModifierSources == null)
                throw new ArgumentNullException(nameof(progressionModifierSources));
            if (effectCatalog == null)
                throw new ArgumentNullException(nameof(effectCatalog));
            if (persistentEffects == null)
                throw new ArgumentNullException(nameof(persistentEffects));

            return SpawnCore(
                progressionModifierSources,
                currentHealth,
                effectCatalog,
                persistentEffects);
        }

        /// <summary>
        /// Passes progression without health, so it takes the same CreatePlayer branch as the
        /// parameterless Spawn.
        /// </summary>
        public PlayerRuntime Spawn(
            CreatureProgressionModifierSources progressionModifierSources)
        {
            if (progressionModifierSources == null)
                throw new ArgumentNullException(nameof(progressionModifierSources));

            return SpawnCore(
                progressionModifierSources,
                restoredCurrentHealth: null,
                restoredEffectCatalog: null,
                restoredPersistentEffects: null);
        }

        private PlayerRuntime SpawnCore(
            CreatureProgressionModifierSources restoredProgressionModifierSources,
            float? restoredCurrentHealth,
            CreatureEffectCatalog restoredEffectCatalog,
            IReadOnlyList<CreatureEffectInstanceSnapshot> restoredPersistentEffects)
        {
            // A spawn before Initialize would use null world, bindings and definition, so it is
            // rejected here.
            EnsureInitialized();

            if (_runtime != null)
            {
                throw new InvalidOperationException(
                    $"PlayerSpawner '{name}' уже создал игрока.");
            }

            // Guards against a player created outside this spawner, because the world or the
            // bindings may already hold one even though _runtime is null.
            if (_world.HasPlayer || _runtimeBindings.HasPlayer)
            {
                throw new InvalidOperationException(
                    "Scene-local состояние уже содержит игрока до вызова PlayerSpawner.");
            }

            // Z is forced to 0, and the rotation keeps only the z angle, so the player lies flat
            // in the 2D plane. For example, a spawner at (3, 4, -10) with euler angles (15, 0, 90)
            // gives position (3, 4, 0) and rotation (0, 0, 90).
            var position = new Vector3(
                transform.position.x,
                transform.position.y,
                0f);

            var rotation = Quaternion.Euler(
                0f,
                0f,
                transform.eulerAngles.z);

            PlayerRuntime runtime = Instantiate(
                _archetype.Prefab,
                position,
                rotation,
                _runtimeRoot);
            // Instantiate adds a clone suffix to the object name, so the prefab's name is
            // restored.
            runtime.name = _archetype.Prefab.name;

            // These locals record how far the spawn got, so that rollback undoes only the steps
            // that finished. playerId stays default until CreatePlayer returns.
            EntityPresentationRoot presentationRoot = null;
            var playerId = default(EntityId);
            var isWorldCreated = false;
            var isBindingRegistered = false;
            var isPresentationInitialized = false;

            try
            {
                presentationRoot = EntityPresentationRoot.GetRequired(runtime);
                presentationRoot.ValidateConfiguration(runtime.gameObject.scene, runtime);

                BodyObservation initialBody = runtime.PrepareForSpawn();
                // A value in restoredCurrentHealth selects a restore overload, and a non-null
                // effects list then selects the full restore. For example, Spawn(sources, 50f)
                // takes the second call, and Spawn() takes the third. Effects without health never
                // reach here from the public overloads.
                playerId = restoredCurrentHealth.HasValue
                    ? restoredPersistentEffects != null
                        ?
                        // Полный checkpoint-restore должен создавать игрока внутри
                        // одной mutation session с его persistent effects: иначе
                        // HP и speed были бы временно написаны без идентичности
                        // их create-time snapshots.
                        _world.CreatePlayer(
                            _definition,
                            initialBody,
                            _inputSource,
                            _aimSource,
                            restoredProgressionModifierSources,
                            restoredCurrentHealth.Value,
                            restoredEffectCatalog,
                            restoredPersistentEffects,
                            _rangedRunCardRules,
                            _dashRunCardRules,
                            _attackRunCardRules)
                        : _world.CreatePlayer(
                            _definition,
                            initialBody,
                            _inputSource,
                            _aimSource,
                            restoredProgressionModifierSources,
                            restoredCurrentHealth.Value,
                            _rangedRunCardRules,
                            _dashRunCardRules,
                            _attackRunCardRules)
                    : _world.CreatePlayer(
                        _definition,
                        initialBody,
                        _inputSource,
                        _aimSource,
                        restoredProgressionModifierSources,
                        _rangedRunCardRules,
                        _dashRunCardRules,
                        _attackRunCardRules);

                // Set right after CreatePlayer returns, so that if runtime.Initialize throws,
                // rollback still removes the world entity.
                isWorldCreated = true;

                runtime.Initialize(playerId);

                _runtimeBindings.BindPlayer(runtime);
                // Set only after BindPlayer returns, so a BindPlayer that throws is treated as
                // never registered.
                isBindingRegistered = true;

                // Controllers are bound after the player is registered in the bindings they
                // receive.
                runtime.BindRuntimeControllers(
                    _runtimeInputSink,
                    _runtimeBindings,
                    _projectiles,
                    _homingProjectiles,
                    _explosives);

                presentationRoot.Initialize(_presentationDependencies, runtime);
                runtime.BindPresentationRoot(presentationRoot);
                // The presentation counts as initialized only after both the root's Initialize and
                // the runtime's BindPresentationRoot succeed.
                isPresentationInitialized = true;

                // The fields are assigned only after every step succeeds, so after a failed spawn
                // HasSpawnedPlayer stays false and Spawn can be retried.
                _runtime = runtime;
                _presentationRoot = presentationRoot;
                return runtime;
            }
            catch (Exception originalException)
            {
                // RollbackSpawn gets the instance, the root, the id and the three flags, and
                // returns the exception it hit while cleaning up, or null.
                Exception cleanupException = RollbackSpawn(
                    runtime,
                    presentationRoot,
                    playerId,
                    isWorldCreated,
                    isBindingRegistered,
                    isPresentationInitialized);

                if (cleanupException != null)
                {
                    // When cleanup also fails, both exceptions are kept together, with the spawn
                    // failure first.
                    throw new AggregateException(
                        "Ошибка создания Player Runtime сопровождалась ошибкой rollback.",
                        originalException,
                        cleanupException);
                }

                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// Публикует checkpoint respawn в pending-failure slot тела игрока.
        /// </summary>
        public void SubmitCheckpointRespawnObservation()
        {
            // Without an explicit point, the respawn target is the spawner's own x and y.
            // RespawnHazard2D uses this overload when it has no respawn point of its own.
            SubmitCheckpointRespawnObservation(
                new WorldPosition2D(transform.position.x, transform.position.y));
        }

        public void SubmitCheckpointRespawnObservation(WorldPosition2D respawnPosition)
        {
            EnsureInitialized();

            // The observation needs the spawned player's entity id, so it can't be built before
            // Spawn.
            if (_runtime == null)
            {
                throw new InvalidOperationException(
                    $"PlayerSpawner '{name}' ещё не создал игрока.");
            }

            var observation = new PlayerCheckpointRespawnObservation(
                _runtime.EntityId,
                respawnPosition);

            // The respawn is only queued on the runtime input sink; this method neither moves the
            // player nor creates a new one.
            _runtimeInputSink.SubmitCheckpointRespawnObservation(observation);
        }
        /// <summary>
        /// Shared by ValidateConfiguration and, through it, by Initialize. It checks only the
        /// spawner itself, not its archetype.
        /// </summary>
        private void ValidateSceneComponent(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException(
                    "Ожидаемая Unity-сцена должна быть валидной.",
                    nameof(expectedScene));
            }

            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"PlayerSpawner '{name}' должен находиться в ожидаемой Unity-сцене.");
            }

            if (!enabled || !gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    $"PlayerSpawner '{name}' должен быть включён и находиться в активной иерархии.");
            }
        }

        private static void DestroyInstance(PlayerRuntime runtime)
        {
            if (runtime == null)
            {
                return;
            }

            // Unity's Destroy is deferred and meant for play mode, while outside play mode the
            // object has to be removed with DestroyImmediate.
            if (UnityEngine.Application.isPlaying)
            {
                UnityEngine.Object.Destroy(runtime.gameObject);
                return;
            }

            UnityEngine.Object.DestroyImmediate(runtime.gameObject);
        }

        /// <summary>
        /// Registers the runtime with the bindings again and returns any failure as a value, or
        /// null on success, instead of throwing.
        /// </summary>
        private Exception TryRestoreBinding(PlayerRuntime runtime)
        {
            try
            {
                _runtimeBindings.BindPlayer(runtime);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        private void EnsureInitialized()
        {
            // Called at the start of SpawnCore and SubmitCheckpointRespawnObservation, both of
            // which rely on fields set by Initialize.
            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    $"PlayerSpawner '{name}' ещё не инициализирован.");
            }
        }

        /// <summary>
        /// Collects a failure and returns false rather than throwing, so later steps of a
        /// multi-step rollback still run. EnemySpawner rolls back the same way.
        /// </summary>
        internal static bool TryRollbackStep(
            Action action,
            ICollection<Exception> failures)
        {
            // Failures are added in the order the steps fail, so a caller that runs several steps
            // collects all of them, not just the first.
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                failures.Add(ex);
                return false;
            }
        }
    }
}
