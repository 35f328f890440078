using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Raid.Application.Run;
using Raid.Composition.Lifetime;
using Raid.Host;
using Raid.Tests.UI;
using Raid.UI.Shell;
using Raid.Unity.SceneFlow;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using VContainer;

namespace Raid.Tests.Composition
{
    /// <summary>
    /// The app scene as the program starts it: Assets/Scenes/App.json with every asset it refers
    /// to, read by the host's asset loader, with the project's string tables, loaded as the active
    /// scene so the scope builds in Awake and its startups run in the next frame. Saves and
    /// preferences live in a temporary folder.
    /// </summary>
    internal sealed class CompositionTestKit : IDisposable
    {
        public const string AppPath = "Assets/Scenes/App.unity";
        /// <summary>The first scene of a new route: the tutorial, until it is completed.</summary>
        public const string FirstScenePath = "Assets/Scenes/Village/Tutorial.unity";

        private readonly string _root = Path.Combine(Path.GetTempPath(), "raid-composition-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousDataPath;

        public CompositionTestKit()
        {
            Directory.CreateDirectory(_root);
            _previousDataPath = Environment.GetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable);
            Environment.SetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable, _root);
            Engine.Reset();
            Engine.LogReceived += (type, message) => Logs.Add(type + ": " + message);
            string projectRoot = Program.FindProjectRoot();
            var assets = Assets = new AssetDatabase(projectRoot, typeof(GameObject).Assembly, typeof(SceneCatalogSO).Assembly);
            LocalizationData.Load(Path.Combine(projectRoot, "Assets", "Localization", "StringTables.json"));
            Uxml.AssetResolver = path => (UnityEngine.Object)assets.Load(path);
            Engine.SetSceneContent(AppPath, _ => assets.LoadScene("Assets/Scenes/App.json"));
            SceneManager.LoadSceneAsync(AppPath, LoadSceneMode.Single);
            Engine.Frame();
            Engine.Frame();
            Scope = SceneManager.GetActiveScene().GetRootGameObjects()[0].GetComponent<AppLifetimeScope>();
        }

        public AppLifetimeScope Scope { get; }

        /// <summary>The host's asset loader over Assets/.</summary>
        public AssetDatabase Assets { get; }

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
    }
}
