/*
 * Exercises MainMenuController through UiTestKit by clicking its buttons. New game and continue
 * start a run on the recording scene flow. New game over a save, exit and controls each open a
 * dialog first. The asserts read the flow's requests, the coordinator state and which elements are
 * shown or enabled.
 */
using Raid.Application.Run;
using Raid.Tests.Application;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace Raid.Tests.UI
{
    [Collection(EngineCollection.Name)]
    public sealed class MainMenuTests
    {
        [Fact]
        public void NewGameStartsARunAndHidesTheMenu()
        {
            using var kit = new UiTestKit();
            kit.StartMenu();

            kit.Click("main-menu-new-game");
            // The click only starts the run, so frames are pumped until the coordinator reports
            // Run.
            Engine.RunUntil(() => kit.Coordinator.State == AppRunState.Run);

            Assert.Equal(ApplicationFixture.Start, kit.Flow.Requests[0].TargetSceneId);
            // The menu is hidden through a CSS class, not removed from the tree.
            Assert.True(kit.Find<VisualElement>("main-menu").ClassListContains("main-menu--hidden"));
        }

        [Fact]
        public void ContinueIsOfferedOnlyWithASaveAndEntersTheSavedRoom()
        {
            using (var empty = new UiTestKit())
            {
                empty.StartMenu();
                // With no stored save, the continue button stays disabled after the menu's save
                // check.
                Assert.False(empty.Find<Button>("main-menu-continue").enabledSelf);
            }

            using var kit = new UiTestKit(withSave: true);
            kit.StartMenu();

            kit.Click("main-menu-continue");
            Engine.RunUntil(() => kit.Coordinator.State == AppRunState.Run);

            // The first scene request targets the room stored in the withSave kit's save, not the
            // start scene.
            Assert.Equal(ApplicationFixture.RoomA, kit.Flow.Requests[0].TargetSceneId);
        }

        [Fact]
        public void NewGameOverASaveAsksFirstAndRejectKeepsTheMenu()
        {
            using var kit = new UiTestKit(withSave: true);
            kit.StartMenu();

            kit.Click("main-menu-new-game");
            Assert.True(kit.IsShown("confirm-dialog"));
            kit.Click("confirm-dialog-reject");
            // New Game being enabled again shows that the reject was handled and the menu is
            // usable.
            Engine.RunUntil(() => kit.Find<Button>("main-menu-new-game").enabledSelf);

            Assert.False(kit.IsShown("confirm-dialog"));
            Assert.Empty(kit.Flow.Requests);
            Assert.Equal(AppRunState.Host, kit.Coordinator.State);
        }

        [Fact]
        public void ExitQuitsOnlyAfterConfirmation()
        {
            using var kit = new UiTestKit();
            kit.StartMenu();

            kit.Click("main-menu-exit");
            // One frame lets the exit click open its confirm, and no quit may have been requested
            // yet.
            Engine.Frame();
            Assert.False(Engine.IsQuitRequested);
            kit.Click("confirm-dialog-accept");
            Engine.RunUntil(() => Engine.IsQuitRequested);

            Assert.True(Engine.IsQuitRequested);
        }

        [Fact]
        public void ControlsOpensTheStaticInfoDialogUntilClosed()
        {
            using var kit = new UiTestKit();
            kit.StartMenu();

            kit.Click("main-menu-controls");
            Engine.Frame();
            Assert.True(kit.IsShown("static-info-controls"));
            Assert.False(kit.IsShown("static-info-credits"));
            // Other menu buttons are disabled while static info is open, so settings coming back
            // enabled marks the close as finished.
            Assert.False(kit.Find<Button>("main-menu-settings").enabledSelf);
            kit.Click("static-info-close");
            Engine.RunUntil(() => kit.Find<Button>("main-menu-settings").enabledSelf);

            Assert.False(kit.IsShown("static-info-dialog"));
        }
    }
}
