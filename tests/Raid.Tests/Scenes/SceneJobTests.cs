/*
 * Enters a gameplay scene built in code through the app's new-run path and checks one frame later
 * that the coordinator is in Run. It also checks that the player spawned, the HUD shows no
 * enemies, and the run save holds the start scene.
 */
using System.Threading;
using Raid.Application.Run;
using Raid.Application.Save;
using Raid.Application.SceneFlow;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace Raid.Tests.Scenes
{
    /// <summary>The in-scene jobs on a gameplay scene built in code, entered through the app's new-run path.</summary>
    [Collection(EngineCollection.Name)]
    public sealed class SceneJobTests
    {
        [Fact]
        public void EnteringARoomSpawnsThePlayerShowsTheHudAndSavesTheEntryCheckpoint()
        {
            using var kit = new GameplaySceneKit();
            kit.StartNewRun();
            Engine.Frame();

            Assert.Equal(AppRunState.Run, kit.App.Resolve<AppRunCoordinator>().State);
            Assert.True(kit.Refs.GameplaySpawn.PlayerSpawner.HasSpawnedPlayer);
            Assert.True(kit.App.IsShown("gameplay-hud"));
            Assert.Equal("ENEMIES 0", kit.App.Find<Label>("gameplay-hud-enemy-count").text);
            // Loads the stored run save through the repository, so the check covers the checkpoint
            // written on entering the room, not in-memory state.
            RunSaveDocument saved = Engine.Wait(kit.App.Resolve<RunSaveRepository>().LoadAsync(CancellationToken.None)).Value.Document;
            Assert.Equal(new SceneId("village.start"), saved.SceneId);
            Assert.Empty(kit.App.Logs);
        }
    }
}
