using System;
using System.IO;
using System.Threading;
using Raid.Application.SceneFlow;
using Raid.Application.Save;
using Raid.Host;
using Raid.Infrastructure.Save;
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
        private readonly string _data = Path.Combine(Path.GetTempPath(), "raid-host-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousDataPath = Environment.GetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable);
        private readonly StringWriter _output = new StringWriter();
        private readonly AppHost _host;

        public HostTests()
        {
            Directory.CreateDirectory(_data);
            Environment.SetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable, _data);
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
            Assert.Contains("\"musicVolume\": 0.3", File.ReadAllText(Path.Combine(_data, "Raid", "Settings", "settings.json")));

            Assert.Contains("confirm-dialog-title: Quit the game?", Run("click main-menu-exit"));
            Assert.False(_host.Execute("click confirm-dialog-accept"));
            Assert.True(_host.IsQuitRequested);
        }

        [Fact]
        public void WithoutASaveContinueIsDisabledAndTheMenuSaysSo()
        {
            string screen = Start();

            Assert.Contains("main-menu-continue: Continue [disabled]", screen);
            Assert.Contains("main-menu-status: No save.", screen);
        }

        [Fact]
        public void NewGameOverASaveAsksFirst()
        {
            WriteSave();
            Assert.Contains("main-menu-continue: Continue" + Environment.NewLine, Start());

            string screen = Run("click main-menu-new-game");
            Assert.Contains("confirm-dialog-title: Start a new run?", screen);
            Assert.DoesNotContain("confirm-dialog", Run("click confirm-dialog-reject"));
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
            Assert.True(_host.Execute(command));
            return TakeOutput();
        }

        private string TakeOutput()
        {
            string output = _output.ToString();
            _output.GetStringBuilder().Clear();
            return output;
        }

        /// <summary>A room-entry checkpoint in the first room of a route through the catalog's scenes.</summary>
        private void WriteSave()
        {
            var route = new RunRoute(7u, new[]
            {
                new RunRouteEntry(new SceneId("village.start"), SceneLocationId.None, RunRouteEntryKind.Start),
                new RunRouteEntry(new SceneId("forest.room-a"), SceneLocationId.Location01, RunRouteEntryKind.Room),
                new RunRouteEntry(new SceneId("forest.boss"), SceneLocationId.Location01, RunRouteEntryKind.Boss)
            });
            var document = new RunSaveDocument(
                new SceneId("forest.room-a"), Guid.NewGuid(), 1, DateTime.UtcNow, RunSaveResumeState.RoomEntry, new RunPlayerSaveDocument(70f), route, 1);
            string payload = new NewtonsoftRunSaveSerializer().Serialize(document).Value;
            Engine.Wait(new FileRunSaveStore(Path.Combine(_data, "Raid", "Saves")).WriteAsync(payload, CancellationToken.None));
        }
    }
}
