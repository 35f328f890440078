/*
 * Each test gets its own host over a fresh temporary data folder. The constructor points the
 * engine's persistent data path at that folder, and Dispose deletes it and restores the previous
 * variable. Start and Run return only the text the host printed since the last read, so each
 * assertion sees the screen produced by one step.
 */
using System;
using System.IO;
using Raid.Host;
using UnityEngine.StandIn;
using Xunit;

namespace Raid.Tests.Host
{
    /// <summary>
    /// The program as the host starts it: the app scene and its assets from Assets/, driven by
    /// typed commands, with its data folder in a temporary folder.
    /// </summary>
    [Collection(EngineCollection.Name)]
    public sealed class HostTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each test a folder of its own.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "raid-host-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousDataPath = Environment.GetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable);
        private readonly StringWriter _output = new StringWriter();
        private readonly AppHost _host;

        public HostTests()
        {
            Directory.CreateDirectory(_data);
            Environment.SetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable, _data);
            // The engine is reset before the host is built, so the host starts from a cleared
            // engine.
            Engine.Reset();
            _host = new AppHost(Program.FindProjectRoot(), _output);
        }

        [Fact]
        public void TypedCommandsChangeAVolumeInTheSettingsAndExitThroughTheConfirm()
        {
            Assert.Contains("main-menu-settings: Settings", Start());
            Assert.Contains("settings-music = 0.5", Run("click main-menu-settings"));
            Run("set settings-music 0.3");
            Assert.DoesNotContain("settings-dialog", Run("click settings-apply"));
            // Applying writes the settings file under the redirected data folder, with 0.3 as the
            // music volume.
            Assert.Contains("\"musicVolume\": 0.3", File.ReadAllText(Path.Combine(_data, "Raid", "Settings", "settings.json")));

            Assert.Contains("confirm-dialog-title: Quit the game?", Run("click main-menu-exit"));
            // Execute returns false once the quit is accepted, unlike the true that Run requires
            // of every other command.
            Assert.False(_host.Execute("click confirm-dialog-accept"));
            Assert.True(_host.IsQuitRequested);
        }

        [Fact]
        public void TheLanguageToggleChangesTheLabels()
        {
            Start();
            Assert.Contains("settings-title: Settings", Run("click main-menu-settings"));

            string screen = Run("click settings-language-toggle");
            Assert.Contains("settings-title: Настройки", screen);
            Assert.Contains("main-menu-new-game: Новый забег", screen);
        }

        public void Dispose()
        {
            _host.Dispose();
            Environment.SetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable, _previousDataPath);
            Directory.Delete(_data, true);
        }

        private string Start()
        {
            _host.Start();
            return TakeOutput();
        }

        private string Run(string command)
        {
            // Every command routed through here must report that the host keeps running.
            Assert.True(_host.Execute(command));
            return TakeOutput();
        }

        private string TakeOutput()
        {
            string output = _output.ToString();
            // Clearing the builder drops what was just read, so the next call returns only new
            // output.
            _output.GetStringBuilder().Clear();
            return output;
        }
    }
}
