/*
 * Checks room exits and run endings in a running gameplay scene. PlaceMeleeEnemyAtTheStart is the
 * Extend hook that puts one melee enemy in the start scene. Hit submits a 500-damage hit through
 * the runtime input sink, which kills its target in both tests. The first test checks that the
 * exit stays shut while the enemy lives and then leads to route entry 1. The second checks the
 * death screen and its return to the main menu, then clears a new run to the boss room and checks
 * the run-complete screen.
 */
using System;
using Raid.Application.Run;
using Raid.Application.SceneFlow;
using Raid.Composition.Scene;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Unity.Runtime;
using Raid.Unity.SceneFlow;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Tests.Scenes
{
    /// <summary>Leaving a room through its exit, and the ends of a run: the player's death and the boss room cleared.</summary>
    [Collection(EngineCollection.Name)]
    public sealed class RoomExitAndRunEndTests
    {
        [Fact]
        public void RoomExitOpensOnceTheRoomIsClearAndLeadsToTheRoutesNextScene()
        {
            using var kit = new GameplaySceneKit();
            // Must be set before StartNewRun, because the hook acts while the start scene loads.
            kit.Extend = PlaceMeleeEnemyAtTheStart;
            kit.StartNewRun();
            // One frame passes before the runtime bindings' enemy list is read.
            Engine.Frame();
            var coordinator = kit.App.Resolve<AppRunCoordinator>();
            SceneRefs start = kit.Refs;
            EnemyRuntime enemy = kit.Orchestrator.RuntimeBindings.Enemies[0];

            // The player stands in the exit while the enemy lives.
            GameplaySceneKit.Send(start.Room.Exits[0].Exit, "OnTriggerEnter2D", kit.Player.GetComponent<Collider2D>());
            // Ten frames give a wrongly opened exit time to start a transition, which the asserts
            // below would then catch.
            for (int i = 0; i < 10; i++)
            {
                Engine.Frame();
            }

            // No transition started (it would hold the coordinator) or done.
            Assert.False(coordinator.IsBusy);
            // The same SceneRefs instance proves that the start scene was not replaced.
            Assert.Same(start, kit.Refs);
            Assert.Equal(0, kit.Route.CurrentIndex);
            Assert.Equal("ENEMIES 1", kit.App.Find<Label>("gameplay-hud-enemy-count").text);
            Assert.Equal("THE EXIT OPENS WHEN THE ROOM IS CLEAR", kit.App.Find<Label>("gameplay-hud-exit-status").text);

            // The player kills the only enemy. The wait ends only when new scene refs exist and
            // the coordinator is back in Run, so a transition has finished.
            Hit(kit, kit.Player.EntityId, CreatureFaction.Player, enemy.EntityId);
            Engine.RunUntil(() => kit.Refs != start && coordinator.State == AppRunState.Run);

            RunRouteState route = kit.Route;
            Assert.Equal(1, route.CurrentIndex);
            // The catalog maps the loaded scene's path back to its id, which must be the route's
            // second entry.
            Assert.Equal(route.Route.Entries[1].SceneId, kit.App.Resolve<SceneCatalogSO>().GetRequiredSceneId(kit.Refs.gameObject.scene.path));
            Assert.Empty(kit.App.Logs);
        }

        [Fact]
        public void DeathShowsTheRunStatisticsAndReturnsToTheMainMenuAndLeavingTheBossRoomCompletesTheRun()
        {
            using var kit = new GameplaySceneKit();
            kit.Extend = PlaceMeleeEnemyAtTheStart;
            kit.StartNewRun();
            Engine.Frame();

            // The enemy's 500-damage hit kills the player.
            Hit(kit, kit.Orchestrator.RuntimeBindings.Enemies[0].EntityId, CreatureFaction.Enemy, kit.Player.EntityId);
            Engine.RunUntil(() => kit.App.IsShown("player-death"));

            Assert.Equal("You died", kit.App.Find<Label>("player-death-title").text);
            Assert.Equal("Statistics", kit.App.Find<Label>("player-death-statistics-title").text);
            Assert.Equal("Damage dealt: 0", kit.App.Find<Label>("player-death-damage-dealt").text);
            // The hit was 500, yet the test expects 100 taken, so the tally records less than the
            // raw hit amount.
            Assert.Equal("Damage taken: 100", kit.App.Find<Label>("player-death-damage-taken").text);
            Assert.Equal("Enemies defeated: 0", kit.App.Find<Label>("player-death-total-defeated").text);
            Assert.Equal("Main menu", kit.App.Find<Button>("player-death-main-menu").text);
            kit.App.Click("player-death-main-menu");
            var coordinator = kit.App.Resolve<AppRunCoordinator>();
            // Waits for the coordinator to be in Host and idle before checking the menus.
            Engine.RunUntil(() => coordinator.State == AppRunState.Host && !coordinator.IsBusy);
            Assert.True(kit.App.IsShown("main-menu"));
            Assert.False(kit.App.IsShown("player-death"));

            // A new run: its first room cleared, then its two regular rooms, their rewards left
            // untaken, to the boss room.
            kit.StartNewRun();
            Engine.Frame();
            // The start room must be cleared before its exit opens. The three ExitRoom calls then
            // pass through the start room and both regular rooms.
            Hit(kit, kit.Player.EntityId, CreatureFaction.Player, kit.Orchestrator.RuntimeBindings.Enemies[0].EntityId);
            kit.ExitRoom();
            kit.ExitRoom();
            kit.ExitRoom();
            Assert.Equal(new SceneId("forest.boss"), kit.Route.Current.SceneId);
            // Entering the boss room's exit ends the run instead of loading another scene.
            GameplaySceneKit.Send(kit.Refs.Room.Exits[0].Exit, "OnTriggerEnter2D", kit.Player.GetComponent<Collider2D>());
            // The screen opens busy and is ready once the run's result is saved.
            Engine.RunUntil(() => kit.App.IsShown("player-death") && kit.App.Find<Button>("player-death-restart").enabledInHierarchy);

            Assert.Equal("Run complete", kit.App.Find<Label>("player-death-title").text);
            Assert.Equal("The run is complete.", kit.App.Find<Label>("player-death-message").text);
            Assert.Equal("New run", kit.App.Find<Button>("player-death-restart").text);
            // These figures cover only the second run: one 500-damage kill shows as 100 dealt and
            // one enemy defeated. The first run's 100 taken is gone.
            Assert.Equal("Damage dealt: 100", kit.App.Find<Label>("player-death-damage-dealt").text);
            Assert.Equal("Damage taken: 0", kit.App.Find<Label>("player-death-damage-taken").text);
            Assert.Equal("Enemies defeated: 1", kit.App.Find<Label>("player-death-total-defeated").text);
            Assert.Equal("x 1", kit.App.Find<Label>("player-death-melee-count").text);
            Assert.Empty(kit.App.Logs);
        }

        /// <summary>A melee enemy in the route's first scene.</summary>
        private static void PlaceMeleeEnemyAtTheStart(string path, SceneRefs refs)
        {
            // Only the start scene's path adds the enemy, so scenes loaded later keep their own
            // layout.
            if (path == "Assets/Scenes/Village/Start.unity")
            {
                GameplaySceneKit.MeleeEnemySpawner(refs, refs.transform.parent);
            }
        }

        /// <summary>A hit of 500 damage on a creature, submitted to the running scene's world as a weapon submits its hits.</summary>
        private static void Hit(GameplaySceneKit kit, EntityId source, CreatureFaction faction, EntityId target)
        {
            // Both the source and the faction come from the caller, so the same helper serves the
            // player's hits and the enemy's hits. The second float is 0.
            kit.Orchestrator.RuntimeInputs.SubmitHitObservation(new CreatureHitObservation(
                new CreatureAttackPayload(new CreatureAttackId(Guid.NewGuid()), source, faction, 500f, 0f),
                target,
                new CreatureHitDirection2D(1f, 0f)));
        }
    }
}
