/*
 * Builds the app's UI object graph for the UI tests over an ApplicationFixture's temporary root
 * and exposes each part as a property. Construction points the persistent data path at that root
 * and can store a save. It then loads string tables and assets from the project folder and wires
 * the dialogs and menu around one shared cancel router, input gate and game freeze. Find, Click
 * and IsShown look up elements by name in the root view's tree. Dispose tears the services down,
 * resets the engine and restores the data path.
 */
using System;
using System.IO;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Application.Lifetime;
using Raid.Application.Progress;
using Raid.Application.Run;
using Raid.Application.Save;
using Raid.Application.Settings;
using Raid.Host;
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
    /// Raid/UI/uxml/AppUiRoot.uxml, templates cloned through the UI asset registry and the mixer
    /// routing (both read from Assets/ by the host's asset loader), the confirm, static info and
    /// settings dialogs, the main menu, Unity localization over the project's string tables, the
    /// UI cancel input and a run coordinator over a recording scene flow. Preferences and files
    /// live in a temporary folder.
    /// </summary>
    internal sealed class UiTestKit : IDisposable
    {
        /// <summary>
        /// This is the exposed mixer parameter that the settings tests read through MixerValue.
        /// </summary>
        public const string MusicVolumeParameter = "MusicVolumeDb";

        /// <summary>
        /// Holds the persistent data path variable's value from before the kit ran, and Dispose
        /// puts it back; it is null if the variable was unset.
        /// </summary>
        private readonly string _previousDataPath;

        public UiTestKit(bool withSave = false)
        {
            Fixture = new ApplicationFixture();
            _previousDataPath = Environment.GetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable);
            // Points the persistent data path at the fixture's root, so files written through it
            // stay in the temporary folder.
            Environment.SetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable, Fixture.Root);
            // Engine state is shared by the tests in the collection. It is reset here and again in
            // Dispose so each kit starts clean.
            Engine.Reset();
            if (withSave)
            {
                // The save is written before the menu is built, so the menu's save check finds it.
                Engine.Wait(Fixture.Repository.SaveAsync(
                    ApplicationFixture.CreateDocument(Guid.NewGuid(), 2, 70f, 30), System.Threading.CancellationToken.None));
            }

            string projectRoot = Program.FindProjectRoot();
            LocalizationData.Load(Path.Combine(projectRoot, "Assets", "Localization", "StringTables.json"));
            var assets = new AssetDatabase(projectRoot, typeof(GameObject).Assembly, typeof(UiAssetRegistrySO).Assembly);
            var registry = Registry = (UiAssetRegistrySO)assets.Load("Assets/UI/UiAssetRegistry.json");
            var host = new GameObject("App UI");
            // The host stays inactive while the root view is added and its panel renderer field is
            // set. The view therefore becomes active only after it is wired.
            host.SetActive(false);
            var panelRenderer = host.AddComponent<PanelRenderer>();
            panelRenderer.visualTreeAsset = (VisualTreeAsset)assets.Load("Raid/UI/uxml/AppUiRoot.uxml");
            RootView = host.AddComponent<AppUiRootView>();
            Engine.SetSerializedField(RootView, "_panelRenderer", panelRenderer);
            host.SetActive(true);
            var templates = Templates = new UiTemplateFactory(registry);

            Localization = new UnityLocalizationService();
            Localization.Initialize();
            CancelInput = new UnityUiInputSource();
            CancelInput.Initialize();
            // The confirm, settings and static info services share this router, gate and freeze.
            // Stacked dialogs therefore take cancel from one set of routes.
            var cancelRouter = CancelRouter = new UiCancelRouter(CancelInput);
            var inputGate = InputGate = new InputGate();
            var gameFreeze = GameFreeze = new GameFreeze();
            Confirm = new UiConfirmService(new UiConfirmDialogView(RootView, templates), inputGate, gameFreeze, cancelRouter);

            (AppRunCoordinator coordinator, RecordingSceneFlow flow, _, RunSessionCoordinator session) =
                AppRunTests.CreateCoordinator(Fixture);
            Coordinator = coordinator;
            Flow = flow;

            // Mixer routing is loaded from the project, so the settings output and MixerValue read
            // the same mixer.
            var routing = (AudioMixerRoutingSO)assets.Load("Assets/Audio/MixerRouting.json");
            Mixer = routing.Mixer;

            // Settings files go under Raid/Settings in the fixture root.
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
            // The menu is built but not started; StartMenu calls Initialize.
            Menu = new MainMenuController(
                MenuView, Localization, Coordinator, Fixture.Repository, Confirm, Settings, staticInfo,
                new UnityApplicationExit(), new AppLifetime());
        }

        public ApplicationFixture Fixture { get; }

        public AppUiRootView RootView { get; }

        public UnityLocalizationService Localization { get; }

        public UnityUiInputSource CancelInput { get; }

        public UiAssetRegistrySO Registry { get; }

        public UiTemplateFactory Templates { get; }

        public UiCancelRouter CancelRouter { get; }

        public InputGate InputGate { get; }

        public GameFreeze GameFreeze { get; }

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
            // The search starts at the screen layer's parent, so it also finds elements in that
            // layer's siblings. A missing name throws instead of returning null.
            return rootView.ScreenLayer.parent.Q<T>(name) ?? throw new InvalidOperationException("No element '" + name + "'.");
        }

        /// <summary>Clicks a button as a player would: it must be shown (no hidden ancestor).</summary>
        internal static void Click(AppUiRootView rootView, string name)
        {
            var button = Find<Button>(rootView, name);
            // Fails the test if the button or any of its ancestors is hidden, before the click
            // event is sent.
            Assert.True(IsShown(rootView, name));
            button.SendEvent(ClickEvent.GetPooled());
        }

        internal static bool IsShown(AppUiRootView rootView, string name)
        {
            // Walks from the element up through every ancestor, and a display of None on any of
            // them means hidden. Other styles, such as visibility, are not checked.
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
            // GetFloat returns false for an unknown parameter, which fails the test.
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
            // Services are disposed before Engine.Reset. The data path is restored before the
            // fixture that holds that folder is disposed.
            Menu.Dispose();
            Settings.Dispose();
            Confirm.Dispose();
            CancelInput.Dispose();
            Localization.Dispose();
            Engine.Reset();
            Environment.SetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable, _previousDataPath);
            Fixture.Dispose();
        }
    }
}
