/*
 * Runs the game headless as a text session. Start resets the engine, routes log messages to the
 * output and loads the string tables. It then registers every JSON scene file under its .unity
 * path and loads the Application scene named by the scene catalog. Execute parses one typed
 * command, applies it through the UI tree or the input driver, lets frames run until the screen
 * stops changing and prints the screen. Panel roots come from the reload callbacks that
 * WatchPanels installs on every loaded scene, and both printing and lookup by name walk only the
 * displayed part of those trees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Raid.Unity.SceneFlow;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UIElements;

namespace Raid.Host
{
    /// <summary>
    /// Does the engine's part of starting the game and stands for the screen and the devices: loads
    /// the string tables and the app scene (the path the scene catalog gives for the Application
    /// scene) from the project's asset files, runs the frame loop, and after each typed command
    /// prints the displayed UI (element names with their text or value, indented by depth) and the
    /// log lines. Commands: "click NAME", "set NAME VALUE", "press MAP/ACTION", "wait N", "quit".
    /// </summary>
    public sealed class AppHost : IDisposable
    {
        private const string SceneCatalogPath = "Assets/SceneFlow/SceneCatalog.json";
        private const string StringTablesPath = "Assets/Localization/StringTables.json";
        private const string ScenesFolder = "Assets/Scenes";

        /// <summary>Simulated time the UI must stay unchanged before the screen is printed.</summary>
        private const float SettleSeconds = 1.5f;
        /// <summary>
        /// Upper limit on the frames one Settle may run; past it, the screen is printed as it
        /// stands.
        /// </summary>
        private const int MaxSettleFrames = 3600;

        private readonly string _projectRoot;
        private readonly TextWriter _output;
        private readonly AssetDatabase _assets;
        /// <summary>
        /// Root elements in the order they last reloaded; printing and Find go through them in this
        /// order.
        /// </summary>
        private readonly List<VisualElement> _panelRoots = new List<VisualElement>();

        public AppHost(string projectRoot, TextWriter output)
        {
            _projectRoot = projectRoot ?? throw new ArgumentNullException(nameof(projectRoot));
            _output = output ?? throw new ArgumentNullException(nameof(output));
            _assets = new AssetDatabase(projectRoot, typeof(GameObject).Assembly, typeof(SceneCatalogSO).Assembly);
        }

        /// <summary>True once the program asked to quit (Application.Quit).</summary>
        public bool IsQuitRequested => Engine.IsQuitRequested;

        /// <summary>Starts the engine with the app scene loaded and prints the first screen.</summary>
        public void Start()
        {
            Engine.Reset();
            // Log lines are written as they are raised, so they appear above the screen printed
            // after the command.
            Engine.LogReceived += (type, message) => _output.WriteLine($"[{type}] {message}");
            LocalizationData.Load(Path.Combine(_projectRoot, StringTablesPath));
            Uxml.AssetResolver = path => (UnityEngine.Object)_assets.Load(path);
            foreach (string file in Directory.EnumerateFiles(Path.Combine(_projectRoot, ScenesFolder), "*.json", SearchOption.AllDirectories))
            {
                string sceneFile = Path.GetRelativePath(_projectRoot, file).Replace('\\', '/');
                // For example, Assets/Scenes/Level/Room.json is registered as
                // Assets/Scenes/Level/Room.unity, and its content is read from the JSON only when
                // that scene is loaded.
                Engine.SetSceneContent(Path.ChangeExtension(sceneFile, ".unity"), _ => _assets.LoadScene(sceneFile));
            }

            // Subscribed before the first load so that the Application scene's panels are watched
            // too.
            SceneManager.sceneLoaded += (scene, _) => WatchPanels(scene);
            var catalog = (SceneCatalogSO)_assets.Load(SceneCatalogPath);
            catalog.TryGet(catalog.ApplicationSceneId, out SceneCatalogEntry applicationScene);
            SceneManager.LoadSceneAsync(applicationScene.ScenePath, LoadSceneMode.Single);
            Settle();
            Print();
        }

        /// <summary>Runs one typed command and prints the screen; false once the program has ended.</summary>
        public bool Execute(string line)
        {
            // A null line at end of input acts as quit. The split keeps at most two parts, so 'set
            // volume 0.5' gives the command 'set' and the argument 'volume 0.5'.
            string[] words = (line ?? "quit").Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length > 0 ? words[0] : string.Empty;
            string argument = words.Length > 1 ? words[1].Trim() : string.Empty;
            bool isDone;
            switch (command)
            {
                case "":
                    // A blank line neither runs frames nor prints.
                    return true;
                case "quit":
                    return false;
                case "click":
                    isDone = Click(argument);
                    break;
                case "set":
                    isDone = Set(argument);
                    break;
                case "press":
                    isDone = Press(argument);
                    break;
                // wait runs exactly N frames without settling and stops early on quit; a
                // non-numeric or negative count falls through to the unknown-command message.
                case "wait" when int.TryParse(argument, out int frames) && frames >= 0:
                    for (int frame = 0; frame < frames && !Engine.IsQuitRequested; frame++)
                    {
                        Engine.Frame();
                    }

                    Print();
                    return !Engine.IsQuitRequested;
                default:
                    _output.WriteLine($"Unknown command '{line.Trim()}'. Commands: click NAME, set NAME VALUE, press MAP/ACTION, wait N, quit.");
                    return true;
            }

            // A failed command has already printed its reason, so no frames run and no screen is
            // printed.
            if (isDone)
            {
                Settle();
                Print();
            }

            return !Engine.IsQuitRequested;
        }

        /// <summary>Ends the player as quitting does: every object is destroyed and every scope disposed.</summary>
        public void Dispose()
        {
            Engine.Reset();
        }

        private bool Click(string name)
        {
            if (Find(name) is not Button button)
            {
                _output.WriteLine($"No displayed button '{name}'.");
                return false;
            }

            button.SendEvent(ClickEvent.GetPooled());
            return true;
        }

        private bool Set(string argument)
        {
            string[] parts = argument.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            // With only one word, element stays null and the command falls through to the message
            // below.
            VisualElement element = parts.Length == 2 ? Find(parts[0]) : null;
            // Numbers are parsed in the invariant culture, so '0.5' works whatever the machine's
            // locale; toggles take 'true' or 'false' in any letter case.
            if (element is Slider slider && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
            {
                slider.value = number;
                return true;
            }

            if (element is Toggle toggle && bool.TryParse(parts[1], out bool flag))
            {
                toggle.value = flag;
                return true;
            }

            _output.WriteLine($"No displayed slider or toggle '{(parts.Length > 0 ? parts[0] : string.Empty)}' taking '{(parts.Length > 1 ? parts[1] : string.Empty)}'.");
            return false;
        }

        private bool Press(string action)
        {
            // Fails when the action is not found or its map is not enabled, and no frame runs in
            // that case.
            if (!InputDriver.Press(action))
            {
                _output.WriteLine($"No enabled input action '{action}'.");
                return false;
            }

            // The action is held for exactly one frame and then released, so code polling it sees
            // it pressed during that frame.
            Engine.Frame();
            InputDriver.Release(action);
            return true;
        }

        /// <summary>Runs frames until the screen has stayed the same for SettleSeconds (or the program quits).</summary>
        private void Settle()
        {
            string last = Screen();
            // For example, if the screen last changes at unscaled time 2.0, Settle stops on the
            // first frame at or after 3.5.
            float changedAt = Time.unscaledTime;
            try
            {
                Engine.RunUntil(
                    () =>
                    {
                        string screen = Screen();
                        if (screen != last)
                        {
                            last = screen;
                            changedAt = Time.unscaledTime;
                        }

                        return Engine.IsQuitRequested || Time.unscaledTime - changedAt >= SettleSeconds;
                    },
                    MaxSettleFrames);
            }
            catch (TimeoutException)
            {
                // A screen that keeps changing is printed as it is now.
            }
        }

        private void Print()
        {
            _output.Write(Screen());
            // Ends the screen with a blank line, or with a note once the program has quit.
            _output.WriteLine(Engine.IsQuitRequested ? "(the program quit)" : string.Empty);
        }

        private void WatchPanels(Scene scene)
        {
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                // Passing true includes inactive objects, so panels on disabled objects are
                // watched as well.
                foreach (PanelRenderer panelRenderer in root.GetComponentsInChildren<PanelRenderer>(true))
                {
                    panelRenderer.RegisterUIReloadCallback((_, element, _) =>
                    {
                        // Removing first keeps each root listed once and moves a reloaded root to
                        // the end.
                        _panelRoots.Remove(element);
                        _panelRoots.Add(element);
                    });
                }
            }
        }

        private string Screen()
        {
            var screen = new StringBuilder();
            foreach (VisualElement root in _panelRoots)
            {
                // Roots no longer attached to a panel are skipped but stay in the list.
                if (root.panel != null)
                {
                    Describe(root, 0, screen);
                }
            }

            return screen.ToString();
        }

        private static void Describe(VisualElement element, int depth, StringBuilder screen)
        {
            // A hidden element hides its whole subtree from the printout.
            if (!IsDisplayed(element))
            {
                return;
            }

            // Unnamed elements print no line and add no indentation, so their children print at
            // the parent's depth.
            if (!string.IsNullOrEmpty(element.name))
            {
                screen.Append(' ', depth * 2).Append(element.name);
                switch (element)
                {
                    case TextElement text when !string.IsNullOrEmpty(text.text):
                        // Newlines are escaped so each element stays on one printed line.
                        screen.Append(": ").Append(text.text.Replace("\n", "\\n"));
                        break;
                    case Slider slider:
                        // '0.##' drops trailing zeros: 0.5 prints as 0.5, 1 as 1 and 0.333 as
                        // 0.33.
                        screen.Append(" = ").Append(slider.value.ToString("0.##", CultureInfo.InvariantCulture));
                        break;
                    case Toggle toggle:
                        screen.Append(" = ").Append(toggle.value ? "true" : "false");
                        if (!string.IsNullOrEmpty(toggle.text))
                        {
                            screen.Append(" (").Append(toggle.text).Append(')');
                        }

                        break;
                }

                // enabledSelf marks only elements that are disabled themselves, not the children
                // of a disabled parent.
                if (!element.enabledSelf)
                {
                    screen.Append(" [disabled]");
                }

                screen.AppendLine();
                depth++;
            }

            foreach (VisualElement child in element.Children())
            {
                Describe(child, depth, screen);
            }
        }

        /// <summary>Shown unless its display is None or its visibility Hidden.</summary>
        private static bool IsDisplayed(VisualElement element)
        {
            return element.resolvedStyle.display != DisplayStyle.None &&
                element.resolvedStyle.visibility != Visibility.Hidden;
        }

        /// <summary>The displayed element of that name, searched through the displayed tree only.</summary>
        private VisualElement Find(string name)
        {
            foreach (VisualElement root in _panelRoots)
            {
                VisualElement found = root.panel != null ? Find(root, name) : null;
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches depth-first and returns the first match; a hidden subtree is never entered, so
        /// a hidden button cannot be clicked or set.
        /// </summary>
        private static VisualElement Find(VisualElement element, string name)
        {
            if (!IsDisplayed(element))
            {
                return null;
            }

            if (element.name == name)
            {
                return element;
            }

            foreach (VisualElement child in element.Children())
            {
                VisualElement found = Find(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
