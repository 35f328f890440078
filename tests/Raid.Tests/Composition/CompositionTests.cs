/*
 * Runs the app scene end to end through CompositionTestKit. It checks that startup reaches the
 * main menu without logging anything, and that a new run failing at bootstrap is rolled back to
 * the host state. It also checks that run scopes are created under the app scope and retired in
 * turn, that meta-card unlocks reach the save repository, and that Cancel pauses a run with freeze
 * and music changes. Waits use Engine.RunUntil on an observable condition wherever the work spans
 * several frames.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Raid.Application.Audio;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Application.MetaProgression;
using Raid.Application.Run;
using Raid.Application.SceneFlow;
using Raid.Composition.Lifetime;
using Raid.Core.MetaProgression;
using Raid.UI.MetaProgression;
using Raid.Unity.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using VContainer;
using Xunit;

namespace Raid.Tests.Composition
{
    [Collection(EngineCollection.Name)]
    public sealed class CompositionTests
    {
        [Fact]
        public void TheAppScopeBuildsAndItsStartupsShowTheMainMenu()
        {
            using var kit = new CompositionTestKit();
            // Startup work runs after the scope is built, so the test waits for the new-game
            // button to become enabled rather than for a fixed number of frames.
            Engine.RunUntil(() => kit.Find<Button>("main-menu-new-game").enabledSelf);

            Assert.Equal(AppRunState.Host, kit.Resolve<AppRunCoordinator>().State);
            Assert.True(kit.IsShown("main-menu"));
            // The kit collects every message the engine logs from its creation onward, so an empty
            // list means startup logged nothing.
            Assert.Empty(kit.Logs);
        }

        [Fact]
        public void ANewRunWhoseSceneHasNoSceneScopeFailsAtTheBootstrapBarrierAndReturnsToTheMenu()
        {
            using var kit = new CompositionTestKit();
            var loaded = new List<string>();
            SceneManager.sceneLoaded += (scene, _) => loaded.Add(scene.path);
            var coordinator = kit.Resolve<AppRunCoordinator>();

            // The first scene has no scene scope, so the run fails at the bootstrap barrier. The
            // assertions that follow check that every part of the attempt is undone.
            var result = Engine.Wait(coordinator.StartNewAsync(CancellationToken.None));

            // Exactly one scene load happened, and it was the tutorial scene of a new route.
            Assert.Equal(new[] { CompositionTestKit.FirstScenePath }, loaded);
            Assert.Equal(AppRunOperationFailure.SceneTransitionFailed, result.Error);
            Assert.Equal(AppRunState.Host, coordinator.State);
            Assert.False(kit.Resolve<RunScopeHost>().HasCandidate);
            // Only the app scene remains, so the failed gameplay scene was unloaded again.
            Assert.Equal(1, SceneManager.sceneCount);
            Assert.False(kit.Resolve<IInputGate>().IsBlocked);
            // Music falls back to the menu track, and the input gate is no longer blocked.
            Assert.Equal(AudioTrackType.Menu, kit.Resolve<IAppAudioTrackService>().CurrentMusicType);

            // The failure screen stays up until its return button is pressed, and the return
            // finishes only when the freeze is released, which can take several frames.
            kit.Click("transition-return-button");
            Engine.RunUntil(() => !kit.Resolve<IGameFreeze>().IsFrozen);
            Assert.False(kit.IsShown("transition-content"));
            Assert.True(kit.IsShown("main-menu"));
        }

        [Fact]
        public void TheRunScopeHostCreatesCommitsAndRetiresRunScopesUnderTheAppScope()
        {
            using var kit = new CompositionTestKit();
            var host = kit.Resolve<RunScopeHost>();

            RunLifetimeScope first = host.CreateCandidate();
            // The run scope is a child of the app scope, so resolving the coordinator through it
            // yields the same app-wide instance.
            Assert.Same(kit.Resolve<AppRunCoordinator>(), first.Container.Resolve<AppRunCoordinator>());
            host.CommitCandidate();
            // The checkpoint service is reachable only once a candidate has been committed as
            // current.
            Assert.True(host.TryGetCurrentCheckpointService(out _));

            RunLifetimeScope second = host.CreateCandidate();
            // Each run scope has its own route state, so a new run does not inherit the previous
            // run's route.
            Assert.NotSame(first.Container.Resolve<RunRouteState>(), second.Container.Resolve<RunRouteState>());
            host.CommitCandidate();
            // Committing the second candidate moves the first into the retired slot.
            Assert.True(host.TryGetRetired(out RunLifetimeScope retired) && retired == first);

            host.TerminateRetired();
            Engine.Frame();
            // Termination destroys the first scope at the end of the frame. The engine's object
            // equality then reports the destroyed object as null.
            Assert.True(first == null);
            Assert.True(host.TryGetCurrent(out RunLifetimeScope current) && current == second && second.IsReady);
        }

        [Fact]
        public void TheMetaMenuUnlocksAndActivatesACardThroughTheLoadoutServiceAndSavesIt()
        {
            using var kit = new CompositionTestKit();
            kit.EnterRun();
            Assert.True(Engine.Wait(kit.Resolve<IMetaMenuService>().OpenAsync(CancellationToken.None)));
            var card = new MetaCardId("meta.health.t1");
            var state = kit.Resolve<MetaProgressionState>();
            // The state is restored before any interaction, so the menu works from this value.
            state.Restore(100);
            // The branch lists its tiers from the top down: the first card is the last node.
            Button node = kit.Find<VisualElement>("meta-menu-branch-health-nodes").Children().Last().Q<Button>("meta-card-node-button");
            Button close = kit.Find<Button>("meta-menu-close");

            // A pointer-down on the lowest tier's node unlocks the card. A later click on the same
            // node activates it.
            node.SendEvent(PointerDownEvent.GetPooled(1));
            // Each step runs asynchronously, so the test also waits for the close button to be
            // enabled again before sending the next event.
            Engine.RunUntil(() => state.IsCardUnlocked(card) && close.enabledSelf);
            node.SendEvent(ClickEvent.GetPooled());
            Engine.RunUntil(() => state.IsCardActive(card) && close.enabledSelf);

            // Reloading through the repository shows that the activation was written to the save,
            // not only held in memory.
            var saved = Engine.Wait(kit.Resolve<IMetaProgressionRepository>().LoadAsync(CancellationToken.None)).Snapshot;
            Assert.Equal(card, saved.GetActiveCardAt(0));
        }

        [Fact]
        public void AnUnhandledCancelInARunOpensThePauseMenuAndResumeClosesIt()
        {
            using var kit = new CompositionTestKit();
            kit.EnterRun();
            var freeze = kit.Resolve<IGameFreeze>();
            var music = kit.Resolve<IAppAudioTrackService>();
            // The menu track is set before pausing so the test can check that resume restores it.
            music.Play(AudioTrackType.Menu);

            InputDriver.Press("UI/Cancel");
            Engine.Frame();
            Assert.True(kit.IsShown("pause-menu"));
            Assert.True(freeze.IsFrozen);
            Assert.Equal(AudioTrackType.PauseMenu, music.CurrentMusicType);
            // The title comes from the English string table loaded by the kit.
            Assert.Equal("Paused", kit.Find<Label>("pause-menu-title").text);

            // Resume closes the menu without needing another frame, so the assertions follow the
            // click directly.
            kit.Click("pause-menu-resume");
            Assert.False(kit.IsShown("pause-menu"));
            Assert.False(freeze.IsFrozen);
            Assert.Equal(AudioTrackType.Menu, music.CurrentMusicType);
        }
    }
}
