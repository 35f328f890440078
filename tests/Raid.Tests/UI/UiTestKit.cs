using System;
using System.IO;
using System.Reflection;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Application.Lifetime;
using Raid.Application.Narrative;
using Raid.Application.Progress;
using Raid.Application.Run;
using Raid.Application.Save;
using Raid.Application.SceneFlow;
using Raid.Application.Settings;
using Raid.Infrastructure.Settings;
using Raid.Tests.Application;
using Raid.UI.Assets;
using Raid.UI.Confirm;
using Raid.UI.MainMenu;
using Raid.UI.Navigation;
using Raid.UI.Settings;
using Raid.UI.Shell;
using Raid.UI.StaticInfo;
using Raid.UI.Templates;
using Raid.Unity.Audio;
using Raid.Unity.Input;
using Raid.Unity.Lifetime;
using Raid.Unity.Localization;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace Raid.Tests.UI
{
    /// <summary>
    /// The app's UI joined as the app scope joins it: the root view on a PanelRenderer showing
    /// 010_RaidUI/uxml/AppUiRoot.uxml, templates cloned from the other .uxml files through the
    /// asset registry, the confirm, static info and settings dialogs, the main menu, Unity
    /// localization over a string-table file, the UI cancel input and a run coordinator over a
    /// recording scene flow. Preferences and files live in a temporary folder.
    /// </summary>
    internal sealed class UiTestKit : IDisposable
    {
        public const string MusicVolumeParameter = "MusicVolumeDb";

        /// <summary>Every shader property the UI's materials read.</summary>
        private static readonly string[] MaterialProperties =
        {
            "_Active01", "_Blood01", "_CircularShape", "_FlowOffset", "_GainImpulse", "_LoadingTexture", "_LoadingTextureAspect",
            "_Locked01", "_Mode", "_Progress", "_Remaining01", "_RoleStrength", "_SpendImpulse", "_TargetAspect", "_UnlockFlash",
            "_UnlockProgress", "_DissolveProgress", "_MaterialPhase", "_CardScreenBottom", "_CardScreenInvHeight", "_DissolveReverseY"
        };

        internal static readonly string UxmlDirectory = Path.Combine(FindRepositoryRoot(), "010_RaidUI", "uxml");

        private readonly string _previousDataPath;

        public UiTestKit(bool withSave = false)
        {
            Fixture = new ApplicationFixture();
            _previousDataPath = Environment.GetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable);
            Environment.SetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable, Fixture.Root);
            Engine.Reset();
            if (withSave)
            {
                Engine.Wait(Fixture.Repository.SaveAsync(
                    ApplicationFixture.CreateDocument(Guid.NewGuid(), 2, 70f, 30), System.Threading.CancellationToken.None));
            }

            string strings = Path.Combine(Fixture.Root, "strings.json");
            File.WriteAllText(strings,
                "{ \"UI\": { \"en\": { \"main_menu.status.no_save\": \"No save.\" }, " +
                "\"ru\": { \"main_menu.status.no_save\": \"Нет сохранения.\" } } }");
            LocalizationData.Load(strings);

            UiAssetRegistrySO registry = CreateRegistry();
            var host = new GameObject("App UI");
            host.SetActive(false);
            var panelRenderer = host.AddComponent<PanelRenderer>();
            panelRenderer.visualTreeAsset = Uxml.Load(Path.Combine(UxmlDirectory, "AppUiRoot.uxml"));
            RootView = host.AddComponent<AppUiRootView>();
            Engine.SetSerializedField(RootView, "_panelRenderer", panelRenderer);
            host.SetActive(true);
            var templates = new UiTemplateFactory(registry);

            Localization = new UnityLocalizationService();
            Localization.Initialize();
            CancelInput = new UnityUiInputSource();
            CancelInput.Initialize();
            var cancelRouter = new UiCancelRouter(CancelInput);
            var inputGate = new InputGate();
            var gameFreeze = new GameFreeze();
            Confirm = new UiConfirmService(new UiConfirmDialogView(RootView, templates), inputGate, gameFreeze, cancelRouter);

            Flow = new RecordingSceneFlow();
            var runHost = new RecordingRunSessionHost();
            var routeFactory = new RunRouteFactory(ApplicationFixture.CreateRouteDefinition(), new NarrativeInteractionState());
            var session = new RunSessionCoordinator(
                Fixture.Repository, new RunSaveOperationGate(), Flow, runHost, routeFactory, Fixture.Meta);
            Coordinator = new AppRunCoordinator(
                new ApplicationFixture.SceneCatalog(), routeFactory, Flow, new AppRunTests.SceneBackend(Flow),
                new AppSceneHost(new SceneId("App")), runHost, session, session,
                new AppRunTests.CheckpointGateway(), Fixture.Meta);

            AudioMixerRoutingSO routing = CreateRouting();
            Mixer = routing.Mixer;

            SettingsCoordinator = new AppSettingsCoordinator(
                new FileAppSettingsRepository(Path.Combine(Fixture.Root, "Raid", "Settings")),
                new UnityAudioMixerSettingsOutput(routing));
            Settings = new SettingsDialogService(
                new SettingsDialogView(RootView, templates), SettingsCoordinator,
                new ProgressDataWipeService(session, Fixture.Meta), Confirm, Coordinator, Localization,
                inputGate, gameFreeze, cancelRouter);
            var staticInfo = new StaticInfoDialogService(
                new StaticInfoDialogView(RootView, templates), inputGate, gameFreeze, cancelRouter);
            MenuView = new MainMenuView(RootView, templates, registry);
            Menu = new MainMenuController(
                MenuView, Localization, Coordinator, Fixture.Repository, Confirm, Settings, staticInfo,
                new UnityApplicationExit(), new AppLifetime());
        }

        public ApplicationFixture Fixture { get; }

        public AppUiRootView RootView { get; }

        public UnityLocalizationService Localization { get; }

        public UnityUiInputSource CancelInput { get; }

        public UiConfirmService Confirm { get; }

        public RecordingSceneFlow Flow { get; }

        public AppRunCoordinator Coordinator { get; }

        public AudioMixer Mixer { get; }

        public AppSettingsCoordinator SettingsCoordinator { get; }

        public SettingsDialogService Settings { get; }

        public MainMenuView MenuView { get; }

        public MainMenuController Menu { get; }

        public T Find<T>(string name) where T : VisualElement
        {
            return Find<T>(RootView, name);
        }

        public void Click(string name)
        {
            Click(RootView, name);
        }

        public bool IsShown(string name)
        {
            return IsShown(RootView, name);
        }

        internal static T Find<T>(AppUiRootView rootView, string name) where T : VisualElement
        {
            return rootView.ScreenLayer.parent.Q<T>(name) ?? throw new InvalidOperationException("No element '" + name + "'.");
        }

        /// <summary>Clicks a button as a player would: it must be shown (no hidden ancestor).</summary>
        internal static void Click(AppUiRootView rootView, string name)
        {
            var button = Find<Button>(rootView, name);
            Assert.True(IsShown(rootView, name));
            button.SendEvent(ClickEvent.GetPooled());
        }

        internal static bool IsShown(AppUiRootView rootView, string name)
        {
            for (VisualElement element = Find<VisualElement>(rootView, name); element != null; element = element.parent)
            {
                if (element.resolvedStyle.display == DisplayStyle.None)
                {
                    return false;
                }
            }

            return true;
        }

        public float MixerValue(string parameter)
        {
            Assert.True(Mixer.GetFloat(parameter, out float value));
            return value;
        }

        /// <summary>Starts the main menu and waits until its save check has enabled New Game.</summary>
        public void StartMenu()
        {
            Menu.Initialize();
            Engine.RunUntil(() => Find<Button>("main-menu-new-game").enabledSelf);
        }

        public void Dispose()
        {
            Menu.Dispose();
            Settings.Dispose();
            Confirm.Dispose();
            CancelInput.Dispose();
            Localization.Dispose();
            Engine.Reset();
            Environment.SetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable, _previousDataPath);
            Fixture.Dispose();
        }

        /// <summary>The mixer routing asset as loaded: a mixer exposing the volume parameters, and its four groups.</summary>
        internal static AudioMixerRoutingSO CreateRouting()
        {
            var mixer = ScriptableObject.CreateInstance<AudioMixer>();
            Engine.SetSerializedField(mixer, "_exposedParameters",
                new[] { "MasterVolumeDb", MusicVolumeParameter, "SfxVolumeDb", "AmbienceVolumeDb", "UiVolumeDb" });
            var routing = ScriptableObject.CreateInstance<AudioMixerRoutingSO>();
            Engine.SetSerializedField(routing, "_mixer", mixer);
            foreach (string group in new[] { "_musicGroup", "_sfxGroup", "_ambienceGroup", "_uiGroup" })
            {
                var mixerGroup = ScriptableObject.CreateInstance<AudioMixerGroup>();
                Engine.SetSerializedField(mixerGroup, "_audioMixer", mixer);
                Engine.SetSerializedField(routing, group, mixerGroup);
            }

            return routing;
        }

        /// <summary>Fills the registry's private tables as the asset would be loaded: every template, sprite and material.</summary>
        internal static UiAssetRegistrySO CreateRegistry()
        {
            var registry = ScriptableObject.CreateInstance<UiAssetRegistrySO>();
            Engine.SetSerializedField(registry, "_assets", Entries<UiAssetId>("UiAssetEntry", "_assetId", "_visualTreeAsset", id =>
                File.Exists(Path.Combine(UxmlDirectory, id + ".uxml")) ? Uxml.Load(Path.Combine(UxmlDirectory, id + ".uxml")) : null));
            Engine.SetSerializedField(registry, "_sprites", Entries<UiSpriteId>("UiSpriteEntry", "_spriteId", "_sprite", _ =>
                Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f))));
            Engine.SetSerializedField(registry, "_materials", Entries<UiMaterialId>("UiMaterialEntry", "_materialId", "_material", _ =>
                new Material(MaterialProperties)));
            registry.ValidateConfiguration();
            return registry;
        }

        /// <summary>One private nested entry per id but None that has an asset.</summary>
        private static Array Entries<TId>(string entryType, string idField, string assetField, Func<TId, object> asset)
            where TId : struct, Enum
        {
            Type type = typeof(UiAssetRegistrySO).GetNestedType(entryType, BindingFlags.NonPublic);
            var entries = new System.Collections.Generic.List<object>();
            foreach (TId id in Enum.GetValues<TId>())
            {
                object value = Convert.ToInt32(id) == 0 ? null : asset(id);
                if (value != null)
                {
                    object entry = Activator.CreateInstance(type, true);
                    Engine.SetSerializedField(entry, idField, id);
                    entries.Add(Engine.SetSerializedField(entry, assetField, value));
                }
            }

            var array = Array.CreateInstance(type, entries.Count);
            Array.Copy(entries.ToArray(), array, entries.Count);
            return array;
        }

        private static string FindRepositoryRoot()
        {
            string directory = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(directory, "Raid.sln")))
            {
                directory = Path.GetDirectoryName(directory) ?? throw new InvalidOperationException("Raid.sln not found.");
            }

            return directory;
        }
    }
}
