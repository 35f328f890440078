/*
 * Builds, runs and tears down the gameplay runtime of one loaded scene. The constructor creates a
 * fresh SceneWorld, GameplayRuntimeBindings and WorldRunner and wires spawners, room, reward, HUD
 * and overview controllers around them. Start then initializes those pieces in dependency order,
 * from audio and projectiles through player and enemy spawns to camera, room exits and tutorial.
 * Through VContainer, Tick, FixedTick and LateTick then drive presentation, simulation and HUD
 * from the SceneWorld frames each frame. A lifecycle state gates every entry point, and any
 * exception in Start or a tick marks the orchestrator Failed, runs the shared runtime cleanup and
 * is rethrown, wrapped in an AggregateException when cleanup also fails.
 */
using System;
using System.Collections.Generic;
using Raid.Application.Audio;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Application.Lifetime;
using Raid.Application.Localization;
using Raid.Application.MetaProgression;
using Raid.Application.Run;
using Raid.Application.SceneFlow;
using Raid.Application.Time;
using Raid.Composition.Gameplay.Interaction;
using Raid.Composition.Gameplay.MetaProgression;
using Raid.Composition.Gameplay.RunOverview;
using Raid.Composition.Gameplay.RunProgression;
using Raid.Composition.Gameplay.Rooms;
using Raid.Composition.Gameplay.Spawning;
using Raid.Composition.Gameplay.Tutorial;
using Raid.Composition.UI.Hud;
using Raid.Core.Narrative;
using Raid.Gameplay.BloodCrystals;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Effects;
using Raid.Gameplay.MetaProgression;
using Raid.Gameplay.Player;
using Raid.Gameplay.Rooms;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Statistics;
using Raid.Gameplay.Stats;
using Raid.Gameplay.Unity;
using Raid.Gameplay.Unity.Authority;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Lighting;
using Raid.Gameplay.Unity.Presentation;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Weapons;
using Raid.Gameplay.Weapons.PlayerLaser;
using Raid.Gameplay.Weapons.PlayerRanged;
using Raid.UI.Hud;
using Raid.UI.MetaProgression;
using Raid.UI.Navigation;
using Raid.UI.PlayerDeath;
using Raid.UI.RunOverview;
using Raid.UI.RunProgression;
using Raid.Unity.Audio;
using Raid.Unity.Input;
using Raid.Unity.SceneFlow;
using UnityEngine;
using VContainer.Unity;

namespace Raid.Composition.Scene
{
    public sealed partial class SceneOrchestrator :
        IStartable,
        ITickable,
        IFixedTickable,
        ILateTickable,
        IDisposable
    {
        /// <summary>
        /// Lifecycle gate for the entry points. The constructor leaves Created, Start passes
        /// through Starting to Running, and an exception moves it to Failed. Dispose moves it to
        /// Disposed. EnsureCanStart accepts only Created. CanExecuteTick returns true only for
        /// Running, returns false for Failed and Disposed, and throws for Created and Starting.
        /// </summary>
        private enum LifecycleState
        {
            Created,
            Starting,
            Running,
            Failed,
            Disposed
        }

        /// <summary>
        /// Applies chosen run cards to the player. It is bound to the player's entity id in Start
        /// and handed to the card selection controller in the constructor.
        /// </summary>
        private readonly PlayerRunProgressionApplicationService _runCardProgressionApplicationService;

        private readonly RunCardSelectionController _runCardSelectionController;

        private readonly RunMetaExperienceRewardService _runMetaExperienceRewardService;

        private readonly RunCombatStatisticsCollector _runCombatStatisticsCollector;

        private readonly IGameplayTimeScale _gameplayTimeScale;

        private readonly RunOverviewController _runOverviewController;

        /// <summary>
        /// Drives scene gameplay objects against the same world, bindings and runtime inputs as the
        /// creatures. It is ticked in both Tick and FixedTick, right after the WorldRunner.
        /// </summary>
        private readonly SceneGameplayObjectCoordinator _sceneGameplayObjectCoordinator;

        private readonly IPlayerAimSource _aimSource;

        private readonly RunCardRewardSceneService _runCardRewardSceneService;

        private readonly PlayerRunState _playerRunState;

        private readonly SceneCatalogSO _sceneCatalog;

        private readonly AppRunCoordinator _appRunCoordinator;

        private readonly MetaProgressionCoordinator _metaProgressionCoordinator;

        private readonly RunRouteDefinition _runRouteDefinition;

        private readonly RunRouteState _runRouteState;
        
        private readonly IGameFreeze _gameFreeze;
        
        private readonly IInputGate _inputGate;
        
        private readonly IPlayerInputSource _playerGameplayInputSource;
        
        private readonly PlayerInputRestrictionState _playerInputRestrictionState;
        
        private readonly ILocalization _localization;
        
        private readonly SceneRefs _sceneRefs;

        private readonly AudioCueRegistrySO _audioCueRegistry;
        
        private readonly AudioMixerRoutingSO _audioMixerRouting;

        private readonly SceneWorld _sceneWorld;

        private readonly PlayerDeathController _playerDeathController;

        private readonly GameplayRuntimeBindings _runtimeBindings;

        private readonly UnityGameplayInputSource _inputSource;

        private readonly PlayerSpawnOrchestrator _playerSpawnOrchestrator;

        private readonly EnemySpawnOrchestrator _enemySpawnOrchestrator;

        private readonly RoomCombatStateService _roomCombatStateService;

        /// <summary>
        /// Reused buffer that SceneWorld refills in SynchronizePlayerRunState on each fixed step,
        /// then hands to PlayerRunState.Synchronize. Keeping it as a field means no new list is
        /// allocated per step.
        /// </summary>
        private readonly List<CreatureEffectInstanceSnapshot> _persistentEffectSnapshots =
            new List<CreatureEffectInstanceSnapshot>();

        /// <summary>
        /// Reused buffer of the player's active effects, refilled by
        /// RefreshPlayerActiveEffectSnapshots and passed to the HUD both at activation in Start and
        /// on every fixed step.
        /// </summary>
        private readonly List<CreatureEffectInstanceSnapshot> _activeEffectSnapshots =
            new List<CreatureEffectInstanceSnapshot>();
        
        /// <summary>
        /// Built in the constructor from the camera rig and the room's parallax layers. It is
        /// initialized in Start only after the camera rig has its gameplay target bound.
        /// </summary>
        private SceneParallaxService _sceneParallaxService;

        private readonly SceneLightingService _sceneLightingService;

        private readonly RoomExitOrchestrator _roomExitOrchestrator;

        /// <summary>
        /// Owns the runtime input sink that is shared by the spawners, projectiles, explosives,
        /// blood crystals, hazards and the gameplay object coordinator. It advances the simulation
        /// in Tick and FixedTick.
        /// </summary>
        private readonly WorldRunner _worldRunner;

        /// <summary>
        /// Consulted by every tick method before gameplay work runs. When CanTick is false, that
        /// frame's gameplay steps are skipped, but the orchestrator stays Running.
        /// </summary>
        private readonly GameplayTickAuthority _tickAuthority;
        
        private readonly IAppAudioTrackService _appAudioTrackService;

        /// <summary>
        /// Stays null until InitializeAudio runs at the start of Start. The SceneSounds property
        /// throws while it is null.
        /// </summary>
        private SceneSoundService _sceneSoundService;

        /// <summary>
        /// Created and initialized together with the sound service in InitializeAudio. The
        /// SceneTracks property guards it the same way.
        /// </summary>
        private SceneAudioTrackService _sceneAudioTrackService;

        private readonly PlayerHudController _playerHudController;

        /// <summary>
        /// The WorldRunner's sink, which every spawner and projectile system receives. Anything
        /// that posts through it enters the same simulation.
        /// </summary>
        public IGameplayRuntimeInputSink RuntimeInputs => _worldRunner.RuntimeInputs;

        public SceneWorld SceneWorld => _sceneWorld;

        public GameplayRuntimeBindings RuntimeBindings => _runtimeBindings;

        public PlayerSpawnOrchestrator PlayerSpawns => _playerSpawnOrchestrator;

        public EnemySpawnOrchestrator EnemySpawns => _enemySpawnOrchestrator;

        /// <summary>
        /// Throws InvalidOperationException when read before Start has built the audio services.
        /// The same happens after a Start that failed before InitializeAudio ran.
        /// </summary>
        public ISceneSoundService SceneSounds
        {
            get
            {
                if (_sceneSoundService == null)
                {
                    throw new InvalidOperationException(
                        "Scene sound service ещё не инициализирован.");
                }

                return _sceneSoundService;
            }
        }

        public ISceneAudioTrackService SceneTracks
        {
            get
            {
                if (_sceneAudioTrackService == null)
                {
                    throw new InvalidOperationException(
                        "Scene audio track service ещё не инициализирован.");
                }

                return _sceneAudioTrackService;
            }
        }

        /// <summary>
        /// Sound activation is delayed to the first Tick that passes both tick-authority checks,
        /// not done in Start. This flag makes ActivateAudioIfNeeded run Activate exactly once.
        /// </summary>
        private bool _isSceneSoundActivated;

        /// <summary>
        /// Set by CleanupSceneRuntime, so a Dispose after a fail-stop rollback tears nothing down
        /// twice.
        /// </summary>
        private bool _isSceneRuntimeCleanedUp;

        /// <summary>
        /// Only the constructor, Start, Dispose and HandleRuntimeFailure change it. The switch
        /// statements in EnsureCanStart and CanExecuteTick read it.
        /// </summary>
        private LifecycleState _lifecycleState;

        private readonly PlayerInteractionSceneService _playerInteractionSceneService;
        
        private readonly IMetaMenuService _metaMenuService;

        private readonly SceneLifetime _sceneLifetime;

        /// <summary>
        /// One-shot flag so ReportDeath is called once, on the first fixed step whose player frame
        /// is DeadStable.
        /// </summary>
        private bool _isPlayerDeathReported;

        /// <summary>
        /// One-shot flag so PrepareDeathCheckpoint is called once, on the first fixed step whose
        /// combat state is no longer alive. This can be earlier than the death report.
        /// </summary>
        private bool _isPlayerDeathCheckpointPrepared;

        public SceneOrchestrator(
            SceneRefs sceneRefs,
            AppRunCoordinator appRunCoordinator,
            IGameFreeze gameFreeze,
            IGameplayTimeScale gameplayTimeScale,
            SceneLifetime sceneLifetime,
            AudioCueRegistrySO audioCueRegistry,
            AudioMixerRoutingSO audioMixerRouting,
            IAppAudioTrackService appAudioTrackService,
            IAudioCuePlayer audioCuePlayer,
            UnityGameplayInputSource inputSource,
            IPlayerInputSource playerGameplayInputSource,
            PlayerInputRestrictionState playerInputRestrictionState,
            UnityUiInputSource uiInputSource,
            IPlayerAimSource aimSource,
            PlayerRunState playerRunState,
            PlayerRunProgressionState playerRunProgressionState,
            RunRouteState runRouteState,
            RunCardCatalog runCardCatalog,
            RunCardOfferGenerator runCardOfferGenerator,
            RunCardProgressionEvaluator runCardProgressionEvaluator,
            MetaProgressionState metaProgressionState,
            MetaCardProgressionEvaluator metaCardProgressionEvaluator,
            MetaCardLoadoutService metaCardLoadoutService,
            PlayerWeaponMetaProgressionRules weaponMetaProgressionRules,
            RunMetaExperienceRewardService runMetaExperienceRewardService,
            RunCombatStatisticsState runCombatStatisticsState,
            PlayerRangedRunCardRules rangedRunCardRules,
            PlayerDashRunCardRules dashRunCardRules,
            PlayerAttackRunCardRules attackRunCardRules,
            CreatureEffectCatalog effectCatalog,
            PlayerHudView playerHudView,
            RunOverviewSnapshotBuilder runOverviewSnapshotBuilder,
            RunOverviewView runOverviewView,
            PlayerDeathController playerDeathController,
            IInputGate inputGate,
            IUiCancelRouter uiCancelRouter,
            RunCardSelectionView runCardSelectionView,
            IMetaMenuService metaMenuService,
            RunRouteDefinition runRouteDefinition,
            MetaProgressionCoordinator metaProgressionCoordinator,
            SceneCatalogSO sceneCatalog,
            ILocalization localization)
        {
            // Dependencies kept as fields are null-checked here and throw ArgumentNullException
            // with the parameter name. The orchestrator is then never left half-built with missing
            // required collaborators.
            _appRunCoordinator = appRunCoordinator ??
                                 throw new ArgumentNullException(nameof(appRunCoordinator));
            _gameFreeze = gameFreeze ??
                          throw new ArgumentNullException(nameof(gameFreeze));
            _inputGate = inputGate ??
                         throw new ArgumentNullException(nameof(inputGate));
            _runRouteDefinition = runRouteDefinition ?? throw new ArgumentNullException(nameof(runRouteDefinition));
            _sceneCatalog = sceneCatalog ?? throw new ArgumentNullException(nameof(sceneCatalog));
            _runRouteState = runRouteState ?? throw new ArgumentNullException(nameof(runRouteState));
            _playerGameplayInputSource = playerGameplayInputSource
                                         ?? throw new ArgumentNullException(nameof(playerGameplayInputSource));
            _playerInputRestrictionState = playerInputRestrictionState
                                           ?? throw new ArgumentNullException(nameof(playerInputRestrictionState));
            _metaProgressionCoordinator = metaProgressionCoordinator
                                          ?? throw new ArgumentNullException(
                                              nameof(metaProgressionCoordinator));
            _sceneRefs = sceneRefs ??
                         throw new ArgumentNullException(nameof(sceneRefs));
            if (appRunCoordinator == null)
            {
                throw new ArgumentNullException(nameof(appRunCoordinator));
            }

            if (gameFreeze == null)
            {
                throw new ArgumentNullException(nameof(gameFreeze));
            }
            
            _gameplayTimeScale = gameplayTimeScale ??
                                 throw new ArgumentNullException(nameof(gameplayTimeScale));
            _sceneLifetime = sceneLifetime ??
                             throw new ArgumentNullException(nameof(sceneLifetime));
            _audioCueRegistry = audioCueRegistry ?? throw new ArgumentNullException(nameof(audioCueRegistry));
            _audioMixerRouting = audioMixerRouting ?? throw new ArgumentNullException(nameof(audioMixerRouting));
            _appAudioTrackService = appAudioTrackService ??
                                    throw new ArgumentNullException(
                                        nameof(appAudioTrackService));
            _inputSource = inputSource ??
                           throw new ArgumentNullException(nameof(inputSource));
            _aimSource = aimSource ??
                         throw new ArgumentNullException(nameof(aimSource));
            _runMetaExperienceRewardService = runMetaExperienceRewardService ??
                                              throw new ArgumentNullException(
                                                  nameof(runMetaExperienceRewardService));
            _metaMenuService = metaMenuService ??
                               throw new ArgumentNullException(nameof(metaMenuService));
            _localization = localization ??
                            throw new ArgumentNullException(nameof(localization));

            if (playerHudView == null)
            {
                throw new ArgumentNullException(nameof(playerHudView));
            }

            if (effectCatalog == null)
            {
                throw new ArgumentNullException(nameof(effectCatalog));
            }

            // The HUD controller is built here, but it receives no frame until Start activates it
            // with the player's initial simulation frame.
            _playerHudController = new PlayerHudController(
                playerHudView,
                effectCatalog);
            // One SceneWorld and one GameplayRuntimeBindings pair per orchestrator. Both are
            // shared by the statistics collector, overview, runner, spawners, combat state
            // service, room exits and tutorial context, so they all see one world.
            _sceneWorld = new SceneWorld();
            _runtimeBindings = new GameplayRuntimeBindings();
            _runCombatStatisticsCollector = new RunCombatStatisticsCollector(
                runCombatStatisticsState ??
                throw new ArgumentNullException(nameof(runCombatStatisticsState)),
                _sceneWorld,
                _runtimeBindings);
            _runOverviewController = new RunOverviewController(
                _sceneWorld,
                runOverviewSnapshotBuilder,
                runOverviewView,
                uiInputSource,
                uiCancelRouter,
                inputGate,
                gameFreeze,
                appRunCoordinator,
                audioCuePlayer);

            // The WorldRunner must exist before the coordinator and spawners, because each of them
            // receives its RuntimeInputs at construction.
            _worldRunner = new WorldRunner(_sceneWorld, _runtimeBindings);
            _sceneGameplayObjectCoordinator = new SceneGameplayObjectCoordinator(
                _sceneRefs.SceneGameplayObjects,
                _sceneWorld,
                _runtimeBindings,
                _worldRunner.RuntimeInputs);

            _playerRunState = playerRunState ??
                              throw new ArgumentNullException(nameof(playerRunState));
            // The player spawner gets the pooled projectile systems, input and aim sources, and
            // both run and meta progression inputs. Its Initialize in Start returns the
            // PlayerRuntime that the other services bind to.
            _playerSpawnOrchestrator = new PlayerSpawnOrchestrator(
                _sceneRefs.GameplaySpawn,
                _sceneRefs.Projectiles,
                _sceneRefs.HomingProjectiles,
                _sceneRefs.Explosives,
                _sceneWorld,
                _runtimeBindings,
                _playerGameplayInputSource,
                _aimSource,
                _worldRunner.RuntimeInputs,
                _playerRunState,
                playerRunProgressionState,
                runCardProgressionEvaluator,
                metaProgressionState,
                metaCardProgressionEvaluator,
                metaCardLoadoutService,
                weaponMetaProgressionRules,
                effectCatalog,
                rangedRunCardRules,
                dashRunCardRules,
                attackRunCardRules);
            _enemySpawnOrchestrator = new EnemySpawnOrchestrator(
                _sceneRefs.GameplaySpawn,
                _sceneRefs.Projectiles,
                _sceneRefs.Explosives,
                _sceneRefs.HomingProjectiles,
                _sceneWorld,
                _runtimeBindings,
                _worldRunner.RuntimeInputs);

            // The tick authority is tied to the Unity scene that holds SceneRefs, plus the app run
            // coordinator, freeze and scene lifetime. CanTick is read from it each frame.
            _tickAuthority = new GameplayTickAuthority(
                _sceneRefs.gameObject.scene,
                appRunCoordinator,
                gameFreeze,
                sceneLifetime);
            // Tracks the room's combat state from the shared world. It is refreshed in Start and
            // in every Tick before the HUD reads AliveEnemyCount.
            _roomCombatStateService = new RoomCombatStateService(
                _sceneWorld,
                _runtimeBindings);
            _roomExitOrchestrator = new RoomExitOrchestrator(
                appRunCoordinator,
                sceneLifetime,
                _roomCombatStateService,
                _sceneWorld);
            _playerInteractionSceneService = new PlayerInteractionSceneService(
                _inputSource,
                gameFreeze,
                inputGate,
                sceneLifetime,
                audioCuePlayer);
            // Card rewards read route and run progression state. The trigger object and the player
            // are bound in Start.
            _runCardRewardSceneService = new RunCardRewardSceneService(
                runRouteState ??
                throw new ArgumentNullException(nameof(runRouteState)),
                playerRunProgressionState ??
                throw new ArgumentNullException(nameof(playerRunProgressionState)),
                runCardCatalog ??
                throw new ArgumentNullException(nameof(runCardCatalog)),
                runCardOfferGenerator ??
                throw new ArgumentNullException(nameof(runCardOfferGenerator)),
                appRunCoordinator);
            _runCardProgressionApplicationService =
                new PlayerRunProgressionApplicationService(
                    playerRunProgressionState,
                    runCardProgressionEvaluator);
            _runCardSelectionController = new RunCardSelectionController(
                _runCardRewardSceneService,
                _runCardProgressionApplicationService,
                runCardSelectionView ??
                throw new ArgumentNullException(nameof(runCardSelectionView)),
                inputGate,
                gameFreeze,
                audioCuePlayer);
            _sceneParallaxService = new SceneParallaxService(
                _sceneRefs.CameraRig,
                _sceneRefs.Room.ParallaxLayers);
            _sceneLightingService = new SceneLightingService(
                _sceneRefs.SceneLighting);
            _playerDeathController = playerDeathController ??
                                     throw new ArgumentNullException(nameof(playerDeathController));

            // Construction only wires objects. Scene objects are not touched until Start, which
            // requires this Created state.
            _lifecycleState = LifecycleState.Created;
        }

        public void Start()
        {
            // Throws unless the state is Created, so Start can run at most once. A second call
            // after success, failure or Dispose throws.
            EnsureCanStart();

            // Setting Starting before any work makes a tick that arrives during initialization
            // throw through CanExecuteTick instead of running half-initialized systems.
            _lifecycleState = LifecycleState.Starting;

            try
            {
                // Lighting and audio come first. The sound service is null until InitializeAudio,
                // and it is passed to projectiles, explosives, presentation dependencies, the
                // coordinator and room exits below.
                _sceneLightingService.Initialize();
                InitializeAudio();

                _inputSource.Initialize();
                
                // Projectiles are initialized before Explosives, which receive the projectile
                // component as a dependency.
                _sceneRefs.Projectiles.Initialize(
                    _worldRunner.RuntimeInputs,
                    _runtimeBindings,
                    _sceneSoundService);
                _sceneRefs.HomingProjectiles.Initialize(
                    _worldRunner.RuntimeInputs,
                    _runtimeBindings,
                    _sceneSoundService);
                _sceneRefs.Explosives.Initialize(
                    _sceneRefs.Projectiles,
                    _worldRunner.RuntimeInputs,
                    _runtimeBindings,
                    _sceneSoundService);
                _sceneRefs.BloodCrystals.Initialize(_worldRunner.RuntimeInputs);
                var presentationDependencies = new EntityPresentationDependencies(_sceneSoundService);
                // The player is spawned before enemies, because the enemy spawner, camera biases,
                // interaction, room exits, card services and tutorial all receive this
                // PlayerRuntime.
                PlayerRuntime playerRuntime = _playerSpawnOrchestrator.Initialize(
                    presentationDependencies);
                _enemySpawnOrchestrator.Initialize(playerRuntime, presentationDependencies);
                _sceneGameplayObjectCoordinator.Initialize(
                    _sceneSoundService,
                    _sceneLightingService);
                // The camera chain is bound in order: aim bias follows the player, threat bias
                // follows the aim bias target, and the rig follows the threat bias target. Each
                // step needs the previous one's tracking target.
                _sceneRefs.CameraAimBias.Bind(
                    playerRuntime.transform,
                    _sceneRefs.CameraRig.OutputCamera);
                _sceneRefs.CameraThreatBias.Bind(
                    playerRuntime.transform,
                    _sceneRefs.CameraAimBias.TrackingTarget,
                    _runtimeBindings,
                    _sceneWorld);
                _sceneRefs.CameraRig.BindGameplayTarget(_sceneRefs.CameraThreatBias.TrackingTarget);
                _sceneParallaxService.Initialize();
                _playerInteractionSceneService.Initialize(playerRuntime);
                // The meta altar is optional in a scene and is bound only when present.
                if (_sceneRefs.MetaAltar != null)
                {
                    _sceneRefs.MetaAltar.Bind(_metaMenuService);
                }
                // The runner is initialized after both spawners. Hazards then bind to its inputs
                // and bindings, and BindRoomHazards throws on a null hazard entry, which triggers
                // the rollback below.
                _worldRunner.Initialize();
                BindRoomHazards();
                // The combat state is refreshed before room exits and the HUD read it, so the
                // first AliveEnemyCount reflects the spawned enemies.
                _roomCombatStateService.Refresh();
                _roomExitOrchestrator.Initialize(
                    _sceneRefs.Room,
                    playerRuntime,
                    _sceneSoundService);
                _runCardProgressionApplicationService.Initialize(
                    _sceneWorld,
                    playerRuntime.EntityId);
                
                _runCardSelectionController.Initialize();
                _runCardRewardSceneService.Initialize(
                    _sceneRefs.RunCardRewardTrigger,
                    playerRuntime);

                // The spawned player must already have a frame in SceneWorld. The throw happens
                // inside try, so it goes through the same rollback as any other initialization
                // error.
                if (!_sceneWorld.TryGetPlayerSimulationFrame(out CreatureSimulationFrame playerFrame))
                {
                    throw new InvalidOperationException(
                        "SceneWorld не содержит initial simulation frame игрока.");
                }

                // Time scale, run state, effect buffer and HUD are all seeded from the initial
                // frame. They then agree before the first FixedTick produces a new one.
                ApplyPlayerGameplayTimeScale(playerFrame);
                SynchronizePlayerRunState(playerFrame);
                RefreshPlayerActiveEffectSnapshots();
                _playerHudController.Activate(playerFrame, _activeEffectSnapshots);
                _playerHudController.ApplyRoomStatus(
                    _roomCombatStateService.AliveEnemyCount,
                    _roomExitOrchestrator.GetAccessStatus());
                _runOverviewController.Initialize();
                InitializeTutorialScene(playerRuntime);

                // Running is set only after every step succeeds, and the lifetime is marked ready
                // after that. A failure anywhere above leaves the lifetime marked failed instead.
                _lifecycleState = LifecycleState.Running;
                _sceneLifetime.MarkRuntimeReady();
            }
            catch (Exception initializationException)
            {
                // The state becomes Failed before cleanup, so later VContainer ticks return early
                // through CanExecuteTick and a second Start throws.
                _sceneLifetime.MarkRuntimeInitializationFailed();
                _lifecycleState = LifecycleState.Failed;
                List<Exception> cleanupFailures = CleanupSceneRuntime();

                // The initialization exception goes first, followed by every cleanup exception.
                // For example, one init error plus two rollback errors gives an AggregateException
                // with three inner exceptions.
                if (cleanupFailures.Count > 0)
                {
                    var aggregateFailures = new List<Exception>(cleanupFailures.Count + 1)
                    {
                        initializationException
                    };
                    aggregateFailures.AddRange(cleanupFailures);
                    throw new AggregateException(
                        "Ошибка инициализации сцены сопровождалась ошибками rollback.",
                        aggregateFailures);
                }

                // With a clean rollback, the original exception is rethrown with its stack trace
                // intact.
                throw;
            }
        }

        public void Tick()
        {
            // Returns false after a failure or Dispose, so the frame is skipped silently. It
            // throws if Tick arrives before Start has finished.
            if (!CanExecuteTick())
            {
                return;
            }

            try
            {
                // The card reward service ticks even when the tick authority is closed. CanTick is
                // read again after it and after the interaction service, so a change made during
                // either call stops the rest of the frame.
                _runCardRewardSceneService.Tick();
                if (!_tickAuthority.CanTick)
                {
                    return;
                }

                _playerInteractionSceneService.Tick();
                if (!_tickAuthority.CanTick)
                {
                    return;
                }
                // Audio is activated lazily on the first gameplay tick that gets past both
                // authority checks.
                ActivateAudioIfNeeded();
                _sceneLightingService.Tick(Time.deltaTime);
                // Projectile and creature presentations advance before the world runner, using the
                // state from the last fixed step.
                TickProjectilePresentations();
                TickCreaturePresentations(Time.deltaTime);
                // Enemies that finished dying are queued for despawn, and the queue is processed
                // before the world runner ticks.
                QueueCompletedEnemyDespawns();
                _enemySpawnOrchestrator.ProcessPending();
                _worldRunner.Tick(Time.deltaTime);
                _sceneGameplayObjectCoordinator.Tick(Time.deltaTime);
                // Arguments are evaluated left to right, so target is filled by the TryGet call
                // before it is passed. The returned count of collected crystals is forwarded to
                // the HUD only when it is positive.
                int collectedCrystals = _sceneRefs.BloodCrystals.TickPresentations(
                    Time.deltaTime,
                    _sceneRefs.CameraRig.OutputCamera,
                    _playerHudController.TryGetHealthBarRightCenterScreenPoint(out var target),
                    target);
                if (collectedCrystals > 0)
                {
                    _playerHudController.NotifyBloodCrystalAbsorbed(collectedCrystals);
                }

                // Combat state is refreshed after the world tick, then pushed to the HUD together
                // with the exit access status, before the exit orchestrator ticks.
                _roomCombatStateService.Refresh();
                _playerHudController.ApplyRoomStatus(
                    _roomCombatStateService.AliveEnemyCount,
                    _roomExitOrchestrator.GetAccessStatus());
                _roomExitOrchestrator.Tick();
                // The tutorial controller is optional. It ticks only after InitializeTutorialScene
                // has initialized it in Start.
                TutorialSceneController tutorial = _sceneRefs.Tutorial;
                if (tutorial != null && tutorial.IsInitialized)
                {
                    tutorial.Tick();
                }
            }
            catch (Exception runtimeException)
            {
                // HandleRuntimeFailure throws its own AggregateException when cleanup fails. This
                // rethrow of the original is reached only when cleanup succeeded.
                HandleRuntimeFailure(runtimeException);
                throw;
            }
        }

        public void LateTick()
        {
            if (!CanExecuteTick())
            {
                return;
            }

            try
            {
                // LateTick follows the same gate as Tick: it does nothing after failure or
                // Dispose, and it skips frames in which the authority is closed.
                if (!_tickAuthority.CanTick)
                {
                    return;
                }

                LateTickCreaturePresentations();
            }
            catch (Exception runtimeException)
            {
                HandleRuntimeFailure(runtimeException);
                throw;
            }
        }
        
        public void FixedTick()
        {
            if (!CanExecuteTick())
            {
                return;
            }

            try
            {
                if (!_tickAuthority.CanTick)
                {
                    return;
                }

                // The fixed step order is projectiles, homing projectiles, world simulation,
                // gameplay objects, explosives, and then one-way platform policies for every
                // creature.
                _sceneRefs.Projectiles.FixedTick(Time.fixedDeltaTime);
                _sceneRefs.HomingProjectiles.FixedTick(Time.fixedDeltaTime);
                _worldRunner.FixedTick(Time.fixedDeltaTime);
                _sceneGameplayObjectCoordinator.FixedTick(Time.fixedDeltaTime);
                _sceneRefs.Explosives.FixedTick(Time.fixedDeltaTime);
                UpdateOneWayPlatformCollisionPolicies(Time.fixedDeltaTime);
                // The scene frame is read only after the runner's fixed tick, so it holds this
                // step's results. The local is passed by ref to the blood crystals, and the
                // healing and reward steps read that same local afterward.
                SceneWorldSimulationFrame sceneFrame =
                    _sceneWorld.SceneSimulationFrame;
                // Combat statistics are collected from the current frame before crystals, healing
                // and meta rewards are applied.
                _runCombatStatisticsCollector.ApplyCurrentFrame();
                _sceneRefs.BloodCrystals.ApplySimulationFrame(ref sceneFrame);
                ApplyBloodCrystalHealingPresentation(sceneFrame);
                ApplyMetaExperienceRewards(sceneFrame);

                // A missing player frame throws here and takes the failure path, since every later
                // step needs the player.
                CreatureSimulationFrame playerFrame = GetRequiredPlayerSimulationFrame();
                ApplyPlayerGameplayTimeScale(playerFrame);
                RefreshPlayerActiveEffectSnapshots();
                _playerHudController.ApplyFrame(playerFrame, _activeEffectSnapshots);
                SynchronizePlayerRunState(playerFrame);
                // The checkpoint is prepared as soon as health reports not alive. The death is
                // reported only at DeadStable, so within one step the checkpoint always comes
                // before the report.
                TryPreparePlayerDeathCheckpoint(playerFrame);
                TryReportPlayerDeath(playerFrame);
            }
            catch (Exception runtimeException)
            {
                HandleRuntimeFailure(runtimeException);
                throw;
            }
        }

        /// <summary>
        /// Each reward request in the frame is credited separately. For example, three requests
        /// with base experience 5, 5 and 10 make three calls with those values. A frame with zero
        /// requests credits nothing.
        /// </summary>
        private void ApplyMetaExperienceRewards(SceneWorldSimulationFrame sceneFrame)
        {
            for (var index = 0; index < sceneFrame.MetaExperienceRewardCount; index++)
            {
                EnemyMetaExperienceRewardRequest reward =
                    sceneFrame.GetMetaExperienceRewardAt(index);
                _runMetaExperienceRewardService.CreditEnemyReward(reward.BaseExperience);
            }
        }

        /// <summary>
        /// Called on every fixed step. Without a laser frame the scale is set to 1 with a 0
        /// transition and the screen effect is cleared, so the slowdown ends on the first step
        /// after the laser frame disappears. With a laser frame, the laser's multiplier and
        /// transition duration are used.
        /// </summary>
        private void ApplyPlayerGameplayTimeScale(in CreatureSimulationFrame playerFrame)
        {
            if (!playerFrame.HasPlayerLaserWeaponFrame)
            {
                _gameplayTimeScale.SetScale(
                    1.0f,
                    0.0f);
                _sceneRefs.LaserSlowScreenFx.ApplyInactive();
                return;
            }

            PlayerLaserWeaponFrame laserFrame = playerFrame.PlayerLaserWeaponFrame;
            _gameplayTimeScale.SetScale(
                laserFrame.GameplayTimeScaleMultiplier,
                laserFrame.GameplayTimeScaleTransitionDuration);
            _sceneRefs.LaserSlowScreenFx.ApplyLaserFrame(ref laserFrame);
        }

        /// <summary>
        /// Measures how far the frame is past the last physics step, clamped to between 0 and one
        /// fixed step. For example, with a fixed step of 0.02, time 1.013 and fixedTime 1.000 gives
        /// 0.013. A negative difference gives 0, and any difference of 0.02 or more gives 0.02.
        /// </summary>
        private void TickProjectilePresentations()
        {
            var deltaSincePhysics = Mathf.Clamp(
                Time.time - Time.fixedTime,
                0.0f,
                Time.fixedDeltaTime);
            _sceneRefs.Projectiles.TickPresentation(deltaSincePhysics);
            _sceneRefs.HomingProjectiles.TickPresentation(deltaSincePhysics);
        }

        /// <summary>
        /// Fills _activeEffectSnapshots from the active player. It throws when SceneWorld has no
        /// active player, because the HUD cannot be fed without one.
        /// </summary>
        private void RefreshPlayerActiveEffectSnapshots()
        {
            if (_sceneWorld.TryFillPlayerActiveEffectSnapshotBuffer(_activeEffectSnapshots))
            {
                return;
            }

            throw new InvalidOperationException(
                "SceneWorld не содержит активного игрока для отображения эффектов HUD.");
        }

        /// <summary>
        /// Writes the player's current health, run-level modifier sources and persistent effect
        /// snapshots into PlayerRunState. It throws if SceneWorld lacks either the progression
        /// sources or the persistent effects of the active player.
        /// </summary>
        private void SynchronizePlayerRunState(in CreatureSimulationFrame playerFrame)
        {
            if (!_sceneWorld.TryGetPlayerProgressionModifierSources(out CreatureProgressionModifierSources sources))
            {
                throw new InvalidOperationException(
                    "SceneWorld не содержит progression sources активного игрока.");
            }

            if (!_sceneWorld.TryFillPlayerPersistentEffectSnapshotBuffer(_persistentEffectSnapshots))
            {
                throw new InvalidOperationException(
                    "SceneWorld не содержит активного игрока для сохранения persistent-эффектов.");
            }

            _playerRunState.Synchronize(
                playerFrame.CombatState.CurrentHealth,
                sources.Run,
                _persistentEffectSnapshots);
        }

        /// <summary>
        /// Binds every room hazard to the shared runtime inputs and bindings. A null entry throws,
        /// and because this runs inside Start, that aborts initialization.
        /// </summary>
        private void BindRoomHazards()
        {
            IReadOnlyList<RespawnHazard2D> hazards = _sceneRefs.Room.Hazards;
            for (var index = 0; index < hazards.Count; index++)
            {
                RespawnHazard2D hazard = hazards[index];
                if (hazard == null)
                {
                    throw new InvalidOperationException(
                        "RoomAuthoring содержит пустую runtime-ссылку на RespawnHazard2D.");
                }

                hazard.BindRuntime(_worldRunner.RuntimeInputs, _runtimeBindings);
            }
        }

        /// <summary>
        /// The reverse of BindRoomHazards, except that null entries are skipped instead of
        /// throwing, so a teardown can proceed over a partly filled list.
        /// </summary>
        private void UnbindRoomHazards()
        {
            IReadOnlyList<RespawnHazard2D> hazards = _sceneRefs.Room.Hazards;
            for (var index = 0; index < hazards.Count; index++)
            {
                RespawnHazard2D hazard = hazards[index];
                if (hazard != null)
                {
                    hazard.UnbindRuntime();
                }
            }
        }

        /// <summary>
        /// Presents healing only for pickups that were accepted and actually healed. It requires an
        /// initialized frame and a bound player, and throws if an accepted healing pickup names any
        /// entity other than the current player.
        /// </summary>
        private void ApplyBloodCrystalHealingPresentation(
            in SceneWorldSimulationFrame sceneFrame)
        {
            if (!sceneFrame.IsInitialized)
            {
                throw new ArgumentException(
                    "Scene simulation frame должен быть инициализирован.",
                    nameof(sceneFrame));
            }

            if (!_runtimeBindings.HasPlayer)
            {
                throw new InvalidOperationException(
                    "Blood crystal healing presentation требует активный Player runtime.");
            }

            PlayerRuntime playerRuntime = _runtimeBindings.Player;
            for (var index = 0; index < sceneFrame.BloodCrystalPickupResolutionCount; index++)
            {
                BloodCrystalPickupResolution resolution =
                    sceneFrame.GetBloodCrystalPickupResolutionAt(index);
                if (!resolution.WasAccepted || !resolution.HasAppliedHealing)
                {
                    continue;
                }

                if (resolution.PickerEntityId != playerRuntime.EntityId)
                {
                    throw new InvalidOperationException(
                        "Accepted blood crystal healing относится не к активному Player runtime.");
                }

                playerRuntime.PresentHealing(resolution.AppliedHealing);
            }
        }

        /// <summary>
        /// Advances the player's presentation first, if one is bound, then each enemy's, in
        /// bindings order. The enemy count is read once before the loop.
        /// </summary>
        private void TickCreaturePresentations(float deltaTime)
        {
            if (_runtimeBindings.HasPlayer)
            {
                _runtimeBindings.Player.TickPresentation(deltaTime);
            }

            int enemyCount = _runtimeBindings.EnemyCount;
            for (var index = 0; index < enemyCount; index++)
            {
                _runtimeBindings.Enemies[index].TickPresentation(deltaTime);
            }
        }

        /// <summary>
        /// The late-frame counterpart of TickCreaturePresentations, with the same
        /// player-then-enemies order.
        /// </summary>
        private void LateTickCreaturePresentations()
        {
            if (_runtimeBindings.HasPlayer)
            {
                _runtimeBindings.Player.LateTickPresentation();
            }

            int enemyCount = _runtimeBindings.EnemyCount;
            for (var index = 0; index < enemyCount; index++)
            {
                _runtimeBindings.Enemies[index].LateTickPresentation();
            }
        }

        /// <summary>
        /// An enemy is queued for despawn only when its frame is DeadStable and its death
        /// presentation has finished. A DeadStable frame whose combat state still reports alive
        /// throws, as does an enemy with no frame in SceneWorld.
        /// </summary>
        private void QueueCompletedEnemyDespawns()
        {
            int enemyCount = _runtimeBindings.EnemyCount;
            for (var index = 0; index < enemyCount; index++)
            {
                EnemyRuntime enemy = _runtimeBindings.Enemies[index];
                if (!_sceneWorld.TryGetEnemySimulationFrame(
                        enemy.EntityId,
                        out CreatureSimulationFrame enemyFrame))
                {
                    throw new InvalidOperationException(
                        "SceneWorld не содержит последний simulation frame врага " +
                        $"{enemy.EntityId}.");
                }

                if (enemyFrame.LifecyclePhase != CreatureLifecyclePhase.DeadStable)
                {
                    continue;
                }

                if (enemyFrame.CombatState.IsAlive)
                {
                    throw new InvalidOperationException(
                        "DeadStable frame содержит живое combat state врага.");
                }

                if (!enemy.IsDeathPresentationCompleted)
                {
                    continue;
                }

                _enemySpawnOrchestrator.TryRequestDespawn(enemy.EntityId);
            }
        }

        /// <summary>
        /// A second call returns at once. The state is set to Disposed before cleanup, so a throw
        /// from cleanup still leaves it Disposed. Only the cleanup exceptions are aggregated here,
        /// since no operation error is in flight.
        /// </summary>
        public void Dispose()
        {
            if (_lifecycleState == LifecycleState.Disposed)
            {
                return;
            }

            _lifecycleState = LifecycleState.Disposed;
            List<Exception> cleanupFailures = CleanupSceneRuntime();

            if (cleanupFailures.Count > 0)
            {
                throw new AggregateException(
                    "Teardown scene-local runtime завершился с ошибками.",
                    cleanupFailures);
            }
        }

        /// <summary>
        /// Resolves this scene's id from its path through the catalog. A TutorialSceneController is
        /// required exactly when the route defines a tutorial whose scene id matches, and a
        /// mismatch either way throws.
        /// </summary>
        private void InitializeTutorialScene(PlayerRuntime playerRuntime)
        {
            SceneId activeSceneId = _sceneCatalog.GetRequiredSceneId(
                _sceneRefs.gameObject.scene.path);
            var isConfiguredTutorialScene = _runRouteDefinition.HasTutorial &&
                                            activeSceneId == _runRouteDefinition.TutorialSceneId.Value;
            TutorialSceneController tutorial = _sceneRefs.Tutorial;

            if (!isConfiguredTutorialScene)
            {
                if (tutorial != null)
                {
                    throw new InvalidOperationException(
                        $"Сцена '{activeSceneId}' содержит " +
                        "TutorialSceneController, но не является настроенной Tutorial-сценой.");
                }

                return;
            }

            if (tutorial == null)
            {
                throw new InvalidOperationException(
                    $"Настроенная Tutorial-сцена '{activeSceneId}' не содержит " +
                    "TutorialSceneController в SceneRefs.");
            }
            // The completion interaction id is passed only when the route state is initialized and
            // its current entry is a Tutorial entry for this scene. For example, loading the
            // tutorial scene while the current route entry has another kind initializes the
            // tutorial with a null completion id.
            var isActiveTutorialScene = _runRouteState.IsInitialized &&
                                        _runRouteState.Current.Kind == RunRouteEntryKind.Tutorial &&
                                        _runRouteState.Current.SceneId == activeSceneId;
            NarrativeInteractionId? completionInteractionId = isActiveTutorialScene
                ? _runRouteDefinition.TutorialCompletionInteractionId.Value
                : null;
            tutorial.Initialize(new TutorialSceneContext(
                playerRuntime,
                _sceneWorld,
                _runtimeBindings,
                _roomCombatStateService,
                _metaProgressionCoordinator,
                _gameFreeze,
                _inputGate,
                _playerInputRestrictionState,
                _localization,
                _sceneLifetime,
                completionInteractionId));
        }

        /// <summary>
        /// Marks the orchestrator Failed so later ticks return false, then runs cleanup. It returns
        /// normally when cleanup succeeds, so the caller can rethrow the original. Otherwise it
        /// throws an AggregateException holding the runtime exception first, followed by the
        /// cleanup failures.
        /// </summary>
        private void HandleRuntimeFailure(Exception runtimeException)
        {
            _lifecycleState = LifecycleState.Failed;
            List<Exception> cleanupFailures = CleanupSceneRuntime();
            if (cleanupFailures.Count == 0)
            {
                return;
            }

            var failures = new List<Exception>(cleanupFailures.Count + 1)
            {
                runtimeException
            };
            failures.AddRange(cleanupFailures);
            throw new AggregateException(
                "Runtime-ошибка сцены сопровождалась ошибками fail-stop teardown.",
                failures);
        }

        /// <summary>
        /// Start is allowed only from Created. Each other state throws a distinct exception, with
        /// ObjectDisposedException used for Disposed.
        /// </summary>
        private void EnsureCanStart()
        {
            switch (_lifecycleState)
            {
                case LifecycleState.Created:
                    return;

                case LifecycleState.Starting:
                    throw new InvalidOperationException(
                        "SceneOrchestrator уже выполняет запуск.");

                case LifecycleState.Running:
                    throw new InvalidOperationException(
                        "SceneOrchestrator уже запущен.");

                case LifecycleState.Failed:
                    throw new InvalidOperationException(
                        "SceneOrchestrator не может быть повторно запущен после ошибки инициализации.");

                case LifecycleState.Disposed:
                    throw new ObjectDisposedException(
                        nameof(SceneOrchestrator));

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(_lifecycleState),
                        _lifecycleState,
                        "Неизвестное состояние lifecycle.");
            }
        }

        /// <summary>
        /// A failed or disposed orchestrator returns false, so VContainer can keep calling the tick
        /// methods without error. Ticking before Start, or while Start is still running, is treated
        /// as a misuse and throws.
        /// </summary>
        private bool CanExecuteTick()
        {
            switch (_lifecycleState)
            {
                case LifecycleState.Running:
                    return true;

                case LifecycleState.Failed:
                case LifecycleState.Disposed:
                    return false;

                case LifecycleState.Created:
                    throw new InvalidOperationException(
                        "SceneOrchestrator ещё не был запущен.");

                case LifecycleState.Starting:
                    throw new InvalidOperationException(
                        "SceneOrchestrator ещё выполняет запуск.");

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(_lifecycleState),
                        _lifecycleState,
                        "Неизвестное состояние lifecycle.");
            }
        }

        /// <summary>
        /// The track service is initialized immediately, as part of Start. The sound service is
        /// only constructed here and is activated later by the first gameplay Tick.
        /// </summary>
        private void InitializeAudio()
        {
            _sceneSoundService = new SceneSoundService(
                _sceneRefs.SceneAudio,
                _audioCueRegistry,
                _audioMixerRouting);
            _sceneAudioTrackService = new SceneAudioTrackService(
                _sceneRefs.gameObject.scene,
                _sceneRefs.SceneAudio.TrackList,
                _appAudioTrackService);
            _sceneAudioTrackService.Initialize();
        }
        
        /// <summary>
        /// Runs in the fixed step right after explosives, updating the one-way platform policy for
        /// the player first and then for each enemy, in bindings order.
        /// </summary>
        private void UpdateOneWayPlatformCollisionPolicies(float fixedDeltaTime)
        {
            if (_runtimeBindings.HasPlayer)
            {
                _runtimeBindings.Player.UpdateOneWayPlatformCollisionPolicy(fixedDeltaTime);
            }

            int enemyCount = _runtimeBindings.EnemyCount;
            for (var index = 0; index < enemyCount; index++)
            {
                _runtimeBindings.Enemies[index].UpdateOneWayPlatformCollisionPolicy(fixedDeltaTime);
            }
        }

        private void ActivateAudioIfNeeded()
        {
            if (_isSceneSoundActivated)
            {
                return;
            }

            _sceneSoundService.Activate();
            _isSceneSoundActivated = true;
        }

        /// <summary>
        /// Runs one action and records any exception it throws into the given collection instead of
        /// letting it propagate. A caller can therefore run several steps and collect every
        /// failure.
        /// </summary>
        private static void TryDisposeStep(
            Action disposeAction,
            ICollection<Exception> cleanupFailures)
        {
            try
            {
                disposeAction();
            }
            catch (Exception exception)
            {
                cleanupFailures.Add(exception);
            }
        }

        /// <summary>
        /// FixedTick uses this for its per-step player frame. A missing frame throws
        /// InvalidOperationException instead of returning a default.
        /// </summary>
        private CreatureSimulationFrame GetRequiredPlayerSimulationFrame()
        {
            if (!_sceneWorld.TryGetPlayerSimulationFrame(out CreatureSimulationFrame playerFrame))
            {
                throw new InvalidOperationException(
                    "SceneWorld не содержит последний simulation frame игрока.");
            }

            return playerFrame;
        }

        private void TryPreparePlayerDeathCheckpoint(
            in CreatureSimulationFrame playerFrame)
        {
            // The checkpoint fires once, on the first frame in which the player is not alive,
            // whatever the lifecycle phase.
            if (_isPlayerDeathCheckpointPrepared || playerFrame.CombatState.IsAlive)
            {
                return;
            }

            _playerDeathController.PrepareDeathCheckpoint();
            _isPlayerDeathCheckpointPrepared = true;
        }

        private void TryReportPlayerDeath(
            in CreatureSimulationFrame playerFrame)
        {
            // The report waits for the DeadStable phase and fires once. A DeadStable frame whose
            // combat state still reports alive throws instead of reporting.
            if (_isPlayerDeathReported ||
                playerFrame.LifecyclePhase != CreatureLifecyclePhase.DeadStable)
            {
                return;
            }

            if (playerFrame.CombatState.IsAlive)
            {
                throw new InvalidOperationException(
                    "DeadStable Player frame содержит живое combat state.");
            }

            _playerDeathController.ReportDeath();
            _isPlayerDeathReported = true;
        }
    }
}
