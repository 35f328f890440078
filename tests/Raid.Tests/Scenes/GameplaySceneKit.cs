using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Raid.Application.Audio;
using Raid.Application.Localization;
using Raid.Application.Narrative;
using Raid.Application.Run;
using Raid.Application.SceneFlow;
using Raid.Composition.Lifetime;
using Raid.Composition.Scene;
using Raid.Content.Gameplay.Effects;
using Raid.Core.Narrative;
using Raid.Gameplay.Rooms;
using Raid.Gameplay.Spawning;
using Raid.Gameplay.Unity.BloodCrystals;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Interaction;
using Raid.Gameplay.Unity.Presentation;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Unity.RunProgression;
using Raid.Tests.Composition;
using Raid.Tests.Rooms;
using Raid.Unity.Audio;
using Raid.Unity.Lighting;
using Raid.Unity.SceneFlow;
using Raid.Unity.Space;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;
using UnityEngine.Tilemaps;
using VContainer;
using VContainer.Unity;
using static Raid.Tests.Runtime.RuntimeTestKit;

namespace Raid.Tests.Scenes
{
    /// <summary>
    /// The app scene of CompositionTestKit with every gameplay scene of the shipped catalog given
    /// the layout a scene asset would hold, made in code: the scope root (SceneLifetimeScope and
    /// SceneBootstrapMarker) with SceneRefs as a child, the camera rig, screen FX, lighting, audio,
    /// the four pools and a room whose player spawner holds the player archetype, with one ClearRoom
    /// exit (and a run-card reward trigger in the forest rooms). A test adds what its scene needs
    /// through Extend before the run starts. The language is English.
    /// </summary>
    internal sealed class GameplaySceneKit : IDisposable
    {
        public GameplaySceneKit(bool tutorialCompleted = true)
        {
            App = new CompositionTestKit();
            Engine.RunUntil(() => App.Resolve<AppRunCoordinator>().State == AppRunState.Host);
            foreach (string path in ScenePaths)
            {
                Engine.SetSceneContent(path, scene => Build(path));
            }

            App.Resolve<ILocalization>().SetLanguage(GameLanguage.English);
            if (tutorialCompleted)
            {
                App.Resolve<NarrativeInteractionState>()
                    .Complete(new NarrativeInteractionId("tutorial.completed"));
            }
        }

        private static readonly string[] ScenePaths =
        {
            "Assets/Scenes/Village/Start.unity",
            "Assets/Scenes/Village/Tutorial.unity",
            "Assets/Scenes/Forest/RoomA.unity",
            "Assets/Scenes/Forest/RoomB.unity",
            "Assets/Scenes/Forest/RoomC.unity",
            "Assets/Scenes/Forest/Boss.unity",
        };

        public CompositionTestKit App { get; }

        /// <summary>Runs on each gameplay scene as it is built, after its layout, before its Awake.</summary>
        public Action<string, SceneRefs> Extend { get; set; }

        /// <summary>The scene refs of the gameplay scene built last.</summary>
        public SceneRefs Refs { get; private set; }

        /// <summary>The player of the running scene.</summary>
        public PlayerRuntime Player => Refs.GameplaySpawn.PlayerSpawner.Runtime;

        /// <summary>The running scene's orchestrator, one of its scope's entry points (registered under its interfaces only).</summary>
        public SceneOrchestrator Orchestrator => Scope.Resolve<IEnumerable<ITickable>>().OfType<SceneOrchestrator>().Single();

        /// <summary>The route state of the running scene's run.</summary>
        public RunRouteState Route => Scope.Resolve<RunRouteState>();

        private IObjectResolver Scope => Refs.transform.parent.GetComponent<SceneLifetimeScope>().Container;

        /// <summary>A melee enemy spawner at (5, 0) in the scene, listed among its GameplaySpawn's enemy spawners.</summary>
        public static EnemySpawner MeleeEnemySpawner(SceneRefs refs, Transform parent)
        {
            EnemySpawner spawner = Add<EnemySpawner>(
                Child(parent, "Enemy Spawner"),
                ("_archetype", SpawnerTests.MeleeArchetype(SpawnerTests.WithPresentation(MeleeEnemyPrefab()))));
            spawner.transform.position = new Vector3(5f, 0f, 0f);
            Engine.SetSerializedField(refs.GameplaySpawn, "_enemySpawners", new[] { spawner });
            return spawner;
        }

        /// <summary>Sends a component the message with an argument that the engine would send it (a contact, say).</summary>
        public static void Send(Component target, string message, object argument)
        {
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(target, new[] { argument });
        }

        /// <summary>The player walks into the room's exit; returns once the route's next scene runs.</summary>
        public void ExitRoom()
        {
            SceneRefs left = Refs;
            Send(left.Room.Exits[0].Exit, "OnTriggerEnter2D", Player.GetComponent<Collider2D>());
            Engine.RunUntil(() => Refs != left && App.Resolve<AppRunCoordinator>().State == AppRunState.Run);
            Engine.Frame();
        }

        /// <summary>Starts a new run through the app coordinator and returns once its scene runs.</summary>
        public void StartNewRun()
        {
            var result = Engine.Wait(App.Resolve<AppRunCoordinator>().StartNewAsync(CancellationToken.None));
            if (!result.IsSuccess)
            {
                throw new InvalidOperationException("New run failed: " + result.Error + "\n" + string.Join("\n", App.Logs));
            }
        }

        public void Dispose()
        {
            App.Dispose();
        }

        private void Build(string path)
        {
            GameObject root = new GameObject("Scene Scope");
            SceneRefs refs = Child(root.transform, "Scene Refs").AddComponent<SceneRefs>();
            Add<SceneLifetimeScope>(root, ("_sceneRefs", refs));
            root.AddComponent<SceneBootstrapMarker>();
            Transform runtime = Child(root.transform, "Runtime").transform;

            // Camera rig: output camera, listener and brain on one object, one gameplay camera.
            GameObject output = Child(root.transform, "Output Camera");
            Camera camera = output.AddComponent<Camera>();
            GameObject gameplay = Child(root.transform, "Gameplay Camera");
            gameplay.transform.position = new Vector3(0f, 0f, -10f);
            CinemachineCamera virtualCamera = gameplay.AddComponent<CinemachineCamera>();
            gameplay.AddComponent<CinemachineImpulseListener>();
            CinemachinePositionComposer composer = gameplay.AddComponent<CinemachinePositionComposer>();
            SceneCameraRig rig = Add<SceneCameraRig>(
                output,
                ("_outputCamera", camera),
                ("_audioListener", output.AddComponent<AudioListener>()),
                ("_cinemachineBrain", output.AddComponent<CinemachineBrain>()),
                ("_sceneCameras", new[] { virtualCamera }),
                ("_gameplayCamera", virtualCamera),
                ("_gameplayPositionComposer", composer));
            PlayerCameraThreatBiasRuntime2D threat = Child(root.transform, "Threat Bias").AddComponent<PlayerCameraThreatBiasRuntime2D>();
            PlayerCameraDynamicZoomRuntime2D zoom = Add<PlayerCameraDynamicZoomRuntime2D>(
                gameplay,
                ("_gameplayCamera", virtualCamera),
                ("_threatBias", threat));

            // Laser slow screen FX: a global volume at weight 0 with an overridden vignette.
            GameObject fx = Child(root.transform, "Laser Slow FX");
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var vignette = ScriptableObject.CreateInstance<Vignette>();
            vignette.intensity.overrideState = true;
            profile.components.Add(vignette);
            Volume volume = Add<Volume>(fx, ("_priority", 10f), ("_weight", 0f), ("_sharedProfile", profile));

            Light2D light = Add<Light2D>(Child(root.transform, "Global Light"), ("_lightType", Light2D.LightType.Global));
            var track = ScriptableObject.CreateInstance<AudioTrackCueSO>();
            Engine.SetSerializedField(track, "_type", AudioTrackType.Exploring);
            Engine.SetSerializedField(track, "_tracks", new[] { (AudioClip)App.Assets.Load("Assets/Audio/Clips/BlankTrackA.json") });
            var tracks = ScriptableObject.CreateInstance<AudioTrackListSO>();
            Engine.SetSerializedField(tracks, "_cues", new[] { track });

            // The room: grid, back wall and terrain tilemaps drawn, the collision tilemap with its
            // static body and composite collider, the camera bounds, and the player spawner.
            GameObject roomObject = Child(root.transform, "Room");
            Grid grid = Child(roomObject.transform, "Grid").AddComponent<Grid>();
            Tilemap backWall = VisibleTilemap(grid, "Back Wall");
            Tilemap terrain = VisibleTilemap(grid, "Terrain");
            GameObject collision = Child(grid.transform, "Collision");
            Tilemap collisionTilemap = collision.AddComponent<Tilemap>();
            Add<Rigidbody2D>(collision, ("_bodyType", RigidbodyType2D.Static));
            collision.AddComponent<TilemapCollider2D>();
            collision.AddComponent<CompositeCollider2D>();
            GameObject boundsObject = Child(roomObject.transform, "Camera Bounds");
            Add<Rigidbody2D>(boundsObject, ("_bodyType", RigidbodyType2D.Static));
            Add<PolygonCollider2D>(
                Child(boundsObject.transform, "Shape"),
                ("_compositeOperation", Collider2D.CompositeOperation.Merge),
                ("_paths", new List<Vector2[]> { new[] { new Vector2(-20f, -10f), new Vector2(20f, -10f), new Vector2(20f, 10f), new Vector2(-20f, 10f) } }));
            CompositeCollider2D cameraBounds = Add<CompositeCollider2D>(boundsObject, ("_geometryType", CompositeCollider2D.GeometryType.Polygons), ("_isTrigger", true));
            PlayerSpawner spawner = Add<PlayerSpawner>(Child(roomObject.transform, "Player Spawner"), ("_archetype", PlayerArchetype()));
            GameObject exitObject = Child(roomObject.transform, "Exit");
            var exit = new RoomExitEntry();
            Engine.SetSerializedField(exit, "_exit", Add<RoomExit2D>(exitObject, ("_trigger", Add<CircleCollider2D>(exitObject, ("_isTrigger", true)))));
            Engine.SetSerializedField(exit, "_condition", RoomExitCondition.ClearRoom);
            RoomAuthoring room = Add<RoomAuthoring>(
                roomObject,
                ("_grid", grid),
                ("_backWallTilemap", backWall),
                ("_terrainTilemap", terrain),
                ("_collisionTilemap", collisionTilemap),
                ("_cameraBounds", cameraBounds),
                ("_playerSpawner", spawner),
                ("_exits", new[] { exit }));

            Engine.SetSerializedField(refs, "_cameraRig", rig);
            Engine.SetSerializedField(refs, "_cameraAimBias", Child(root.transform, "Aim Bias").AddComponent<PlayerCameraAimBiasRuntime2D>());
            Engine.SetSerializedField(refs, "_cameraThreatBias", threat);
            Engine.SetSerializedField(refs, "_cameraDynamicZoom", zoom);
            Engine.SetSerializedField(refs, "_laserSlowScreenFx", Add<PlayerLaserSlowScreenFxRuntime2D>(fx, ("_volume", volume)));
            Engine.SetSerializedField(refs.SceneAudio, "_runtimeRoot", Child(root.transform, "Audio").transform);
            Engine.SetSerializedField(refs.SceneAudio, "_trackList", tracks);
            Engine.SetSerializedField(refs.SceneLighting, "_globalLight", light);
            Engine.SetSerializedField(refs.SceneLighting, "_defaultProfile", ScriptableObject.CreateInstance<GlobalLightingProfileSO>());
            Engine.SetSerializedField(refs.GameplaySpawn, "_runtimeRoot", runtime);
            Engine.SetSerializedField(refs.GameplaySpawn, "_playerSpawner", spawner);
            Engine.SetSerializedField(refs, "_room", room);
            Engine.SetSerializedField(refs, "_projectiles", Add<ProjectilePoolRuntime2D>(Child(root.transform, "Projectiles"), ("_runtimeRoot", runtime)));
            Engine.SetSerializedField(refs, "_homingProjectiles", Add<HomingProjectilePoolRuntime2D>(Child(root.transform, "Homing"), ("_runtimeRoot", runtime)));
            Engine.SetSerializedField(refs, "_explosives", Add<ExplosiveProjectilePoolRuntime2D>(Child(root.transform, "Explosives"), ("_runtimeRoot", runtime)));
            var crystals = new BloodCrystalRuntimeBinding();
            Engine.SetSerializedField(crystals, "_typeId", "blood.default");
            Engine.SetSerializedField(crystals, "_prefab", CrystalPrefab());
            Engine.SetSerializedField(refs, "_bloodCrystals", Add<BloodCrystalPoolRuntime2D>(
                Child(root.transform, "Crystals"),
                ("_runtimeRoot", runtime),
                ("_bindings", new[] { crystals })));
            if (path.Contains("/Forest/Room", StringComparison.Ordinal))
            {
                RunCardRewardTrigger2D reward = Interactable<RunCardRewardTrigger2D>(root.transform, "Reward");
                reward.gameObject.AddComponent<SpriteRenderer>();
                Engine.SetSerializedField(refs, "_runCardRewardTrigger", Engine.SetSerializedField(reward, "_trigger", reward.GetComponent<Collider2D>()));
            }

            Refs = refs;
            Extend?.Invoke(path, refs);
        }

        /// <summary>An interactable with its trigger collider and its prompt root as a child.</summary>
        public static T Interactable<T>(Transform parent, string name) where T : PlayerInteractable2D
        {
            GameObject owner = Child(parent, name);
            Add<CircleCollider2D>(owner, ("_isTrigger", true));
            return Add<T>(owner, ("_interactionPromptRoot", Child(owner.transform, "Prompt")));
        }

        private static Tilemap VisibleTilemap(Grid grid, string name)
        {
            GameObject tilemap = Child(grid.transform, name);
            tilemap.AddComponent<TilemapRenderer>();
            return tilemap.AddComponent<Tilemap>();
        }

        /// <summary>The player archetype: the runtime test player with its presentation and interaction sensor, the default content with the shipped Blood effect as its crystal pickup.</summary>
        private Raid.Gameplay.Authoring.Archetypes.PlayerArchetypeSO PlayerArchetype()
        {
            GameObject bullet = Engine.CreateAsset("Bullet");
            PlayerRuntime prefab = SpawnerTests.WithPresentation(PlayerPrefab(bullet.AddComponent<ProjectileRuntime2D>()));
            Add<PlayerInteractionSensor2D>(prefab.gameObject, ("_interactionLayerMask", (LayerMask)(1 << LayerMask.NameToLayer("Default"))));
            var blood = (CreatureEffectDefinitionSO)App.Assets.Load("Assets/Content/Effects/Blood.json");
            return SpawnerTests.Archetype(prefab, blood);
        }
    }
}
