using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Raid.Application.Audio;
using Raid.Application.Run;
using Raid.Composition.Lifetime;
using Raid.Content.Gameplay.Effects;
using Raid.Content.Gameplay.MetaProgression;
using Raid.Content.Gameplay.Narrative;
using Raid.Content.Gameplay.RunProgression;
using Raid.Tests.Content;
using Raid.Tests.UI;
using Raid.Tests.Unity;
using Raid.UI.Shell;
using Raid.Unity.Audio;
using Raid.Unity.Input;
using Raid.Unity.SceneFlow;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using VContainer;

namespace Raid.Tests.Composition
{
    /// <summary>
    /// The app scene as the program starts it: its AppLifetimeScope with every asset it needs
    /// (scene catalog and route, content catalogs, run scope prefab, UI root under the scope, UI
    /// registry, audio routing, cue registry, a base track list with Menu and PauseMenu, the track
    /// player's two sources, the cursor), loaded as the active scene so the scope builds in Awake
    /// and its startups run in the next frame. Saves and preferences live in a temporary folder.
    /// </summary>
    internal sealed class CompositionTestKit : IDisposable
    {
        public const string AppPath = "Assets/Scenes/App.unity";
        public const string StartPath = "Assets/Scenes/Start.unity";

        private readonly string _root = Path.Combine(Path.GetTempPath(), "raid-composition-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousDataPath;

        public CompositionTestKit()
        {
            Directory.CreateDirectory(_root);
            _previousDataPath = Environment.GetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable);
            Environment.SetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable, _root);
            Engine.Reset();
            Engine.LogReceived += (type, message) => Logs.Add(type + ": " + message);
            string strings = Path.Combine(_root, "strings.json");
            File.WriteAllText(strings, "{ \"UI\": { \"en\": { \"pause.title\": \"Paused\" }, \"ru\": { \"pause.title\": \"Пауза\" } } }");
            LocalizationData.Load(strings);

            // The root's style sheet gives the transition curtain its material.
            Uxml.AssetResolver = _ => new Material("_Progress", "_Mode");
            Engine.SetSceneContent(AppPath, _ => Scope = CreateAppScope());
            SceneManager.LoadSceneAsync(AppPath, LoadSceneMode.Single);
            Engine.Frame();
            Engine.Frame();
        }

        public AppLifetimeScope Scope { get; private set; }

        /// <summary>Warnings, errors and exceptions logged since the kit was made.</summary>
        public List<string> Logs { get; } = new List<string>();

        public T Resolve<T>()
        {
            return Scope.Container.Resolve<T>();
        }

        public T Find<T>(string name) where T : VisualElement
        {
            return UiTestKit.Find<T>(Resolve<AppUiRootView>(), name);
        }

        public bool IsShown(string name)
        {
            return UiTestKit.IsShown(Resolve<AppUiRootView>(), name);
        }

        public void Click(string name)
        {
            UiTestKit.Click(Resolve<AppUiRootView>(), name);
        }

        /// <summary>
        /// What a committed StartNewAsync leaves behind, without the gameplay scene these tests do
        /// not load: a committed run scope and the run state, raised to the coordinator's listeners.
        /// </summary>
        public void EnterRun()
        {
            var host = Resolve<RunScopeHost>();
            host.CreateCandidate();
            host.CommitCandidate();
            typeof(AppRunCoordinator).GetMethod("SetState", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Resolve<AppRunCoordinator>(), new object[] { AppRunState.Run });
        }

        public void Dispose()
        {
            Engine.Reset();
            Environment.SetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable, _previousDataPath);
            Directory.Delete(_root, true);
        }

        private static AppLifetimeScope CreateAppScope()
        {
            var application = new GameObject("Application");
            application.SetActive(false);
            var scope = application.AddComponent<AppLifetimeScope>();

            var ui = new GameObject("App UI");
            ui.transform.SetParent(application.transform);
            var panelRenderer = ui.AddComponent<PanelRenderer>();
            panelRenderer.visualTreeAsset = Uxml.Load(Path.Combine(UiTestKit.UxmlDirectory, "AppUiRoot.uxml"));
            var rootView = ui.AddComponent<AppUiRootView>();
            Engine.SetSerializedField(rootView, "_panelRenderer", panelRenderer);

            var music = new GameObject("Music");
            music.transform.SetParent(application.transform);
            var player = music.AddComponent<AppAudioTrackPlayerMB>();
            Engine.SetSerializedField(player, "_musicSource", music.AddComponent<AudioSource>());
            Engine.SetSerializedField(player, "_ambienceSource", music.AddComponent<AudioSource>());

            GameObject runPrefab = Engine.CreateAsset("Run");
            runPrefab.AddComponent<RunLifetimeScope>();
            var cursor = new AppCursorConfiguration();
            Engine.SetSerializedField(cursor, "_texture", new Texture2D(32, 32));

            Engine.SetSerializedField(scope, "_sceneCatalog", CreateSceneCatalog());
            Engine.SetSerializedField(scope, "_runRouteConfig", CreateRouteConfig());
            Engine.SetSerializedField(scope, "_creatureEffectCatalog", ContentCatalogTests.Catalog<CreatureEffectCatalogSO>("_effects"));
            Engine.SetSerializedField(scope, "_runCardCatalog", ContentCatalogTests.Catalog<RunCardCatalogSO>(
                "_cards",
                ContentCatalogTests.RunCard("laser.focus", RunCardTypeAuthoring.Laser),
                ContentCatalogTests.RunCard("ranged.focus", RunCardTypeAuthoring.Ranged)));
            Engine.SetSerializedField(scope, "_metaCardCatalog",
                ContentCatalogTests.Catalog<MetaCardCatalogSO>("_cards", ContentCatalogTests.MetaTree()));
            Engine.SetSerializedField(scope, "_dialogueCatalog", ContentCatalogTests.Catalog<DialogueCatalogSO>(
                "_dialogues", ContentCatalogTests.Dialogue("elder.intro")));
            Engine.SetSerializedField(scope, "_runScopePrefab", runPrefab.GetComponent<RunLifetimeScope>());
            Engine.SetSerializedField(scope, "_appUiRootView", rootView);
            Engine.SetSerializedField(scope, "_uiAssetRegistry", UiTestKit.CreateRegistry());
            Engine.SetSerializedField(scope, "_audioMixerRouting", UiTestKit.CreateRouting());
            Engine.SetSerializedField(scope, "_audioCueRegistry", ScriptableObject.CreateInstance<AudioCueRegistrySO>());
            Engine.SetSerializedField(scope, "_baseAudioTrackList", ContentCatalogTests.Catalog<AudioTrackListSO>(
                "_cues", Track(AudioTrackType.Menu), Track(AudioTrackType.PauseMenu)));
            Engine.SetSerializedField(scope, "_audioTrackPlayer", player);
            Engine.SetSerializedField(scope, "_cursorConfiguration", cursor);
            application.SetActive(true);
            return scope;
        }

        private static SceneCatalogSO CreateSceneCatalog()
        {
            return ContentCatalogTests.Catalog<SceneCatalogSO>(
                "_entries",
                SceneBackendTests.Entry("app", AppPath, SceneKind.Application),
                SceneBackendTests.Entry("forest.start", StartPath, SceneKind.Gameplay),
                SceneBackendTests.Entry("forest.room-a", "Assets/Scenes/RoomA.unity", SceneKind.Gameplay),
                SceneBackendTests.Entry("forest.room-b", "Assets/Scenes/RoomB.unity", SceneKind.Gameplay),
                SceneBackendTests.Entry("forest.boss", "Assets/Scenes/Boss.unity", SceneKind.Gameplay));
        }

        /// <summary>Start, then one room of two and the boss, filled as the asset load fills the private location entries.</summary>
        private static RunRouteConfigSO CreateRouteConfig()
        {
            Type locationType = typeof(RunRouteConfigSO).GetNestedType("RunRouteLocationConfig", BindingFlags.NonPublic);
            object location = Activator.CreateInstance(locationType, true);
            Engine.SetSerializedField(location, "_location", Raid.Application.SceneFlow.SceneLocationId.Location01);
            Engine.SetSerializedField(location, "_minRegularRoomCount", 1);
            Engine.SetSerializedField(location, "_maxRegularRoomCount", 1);
            Engine.SetSerializedField(location, "_rooms", new[] { Room("forest.room-a"), Room("forest.room-b") });
            Engine.SetSerializedField(location, "_bossSceneId", "forest.boss");

            var config = ContentCatalogTests.Catalog<RunRouteConfigSO>("_locations", location);
            return Engine.SetSerializedField(config, "_startSceneId", "forest.start");
        }

        private static RunRouteRoomConfig Room(string sceneId)
        {
            return Engine.SetSerializedField(new RunRouteRoomConfig(), "_sceneId", sceneId);
        }

        private static AudioTrackCueSO Track(AudioTrackType type)
        {
            var cue = ScriptableObject.CreateInstance<AudioTrackCueSO>();
            cue.name = type.ToString();
            Engine.SetSerializedField(cue, "_type", type);
            return Engine.SetSerializedField(cue, "_tracks", new[] { AudioClip.Create(type + " Track", 44100, 1, 44100, false) });
        }
    }
}
