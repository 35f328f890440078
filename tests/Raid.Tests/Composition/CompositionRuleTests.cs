/*
 * Checks the app's input and lifetime rules on the real app scene. Cancel opens the pause menu
 * only inside a run that nothing else has frozen. Restart asks for confirmation first. The meta
 * menu opens only in a run. The run scope host lets only one candidate and one retired generation
 * exist at a time. Each test builds a fresh CompositionTestKit, presses an input, then advances
 * the engine before it asserts, because input takes effect only when a frame runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Raid.Application.Freeze;
using Raid.Application.Run;
using Raid.Composition.Lifetime;
using Raid.UI.MetaProgression;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

namespace Raid.Tests.Composition
{
    [Collection(EngineCollection.Name)]
    public sealed class CompositionRuleTests
    {
        [Fact]
        public void EscapePausesOnlyARunningUnfrozenRunAndASecondEscapeResumes()
        {
            using var kit = new CompositionTestKit();
            // The kit starts in the host state with no run entered, so this Cancel must leave the
            // pause menu hidden.
            InputDriver.Press("UI/Cancel");
            Engine.Frame();
            Assert.False(kit.IsShown("pause-menu"));

            kit.EnterRun();
            // Holding a ModalUi freeze lease makes the run count as frozen, so Cancel is ignored.
            // The using block releases the lease before the next press, and that press must then
            // pause.
            using (kit.Resolve<IGameFreeze>().Acquire(GameFreezeReason.ModalUi))
            {
                InputDriver.Press("UI/Cancel");
                Engine.Frame();
                Assert.False(kit.IsShown("pause-menu"));
            }

            InputDriver.Press("UI/Cancel");
            Engine.Frame();
            Assert.True(kit.IsShown("pause-menu"));
            // A second Cancel closes the pause menu, and closing it must also release the freeze
            // the pause took.
            InputDriver.Press("UI/Cancel");
            Engine.Frame();
            Assert.False(kit.IsShown("pause-menu"));
            Assert.False(kit.Resolve<IGameFreeze>().IsFrozen);
        }

        [Fact]
        public void RestartFromThePauseMenuAsksFirstAndOnYesRestartsTheRunFromItsFirstScene()
        {
            using var kit = new CompositionTestKit();
            kit.EnterRun();
            var loaded = new List<string>();
            // The handler is attached to a static event after EnterRun, so it records only loads
            // caused by the restart, in the order they happen.
            SceneManager.sceneLoaded += (scene, _) => loaded.Add(scene.path);
            InputDriver.Press("UI/Cancel");
            Engine.Frame();

            // Restart reuses the player-death panel as its confirmation. Its main-menu button acts
            // as the refusal here: the panel closes and the pause menu stays open.
            kit.Click("pause-menu-restart");
            Engine.Frame();
            Assert.True(kit.IsShown("player-death"));
            kit.Click("player-death-main-menu");
            Engine.RunUntil(() => !kit.IsShown("player-death"));
            Assert.True(kit.IsShown("pause-menu"));

            kit.Click("pause-menu-restart");
            Engine.Frame();
            kit.Click("player-death-restart");
            // The restart loads scenes asynchronously, so the test runs frames until the first
            // load is reported. That load must be the route's first scene, because the fresh save
            // folder has no completed tutorial.
            Engine.RunUntil(() => loaded.Count > 0);
            Assert.False(kit.IsShown("pause-menu"));
            Assert.Equal(CompositionTestKit.FirstScenePath, loaded[0]);
        }

        [Fact]
        public void TheMetaMenuOpensOnlyInARun()
        {
            using var kit = new CompositionTestKit();
            var menu = kit.Resolve<IMetaMenuService>();
            // Outside a run, OpenAsync completes with false.
            Assert.False(Engine.Wait(menu.OpenAsync(CancellationToken.None)));

            kit.EnterRun();
            Assert.True(Engine.Wait(menu.OpenAsync(CancellationToken.None)));
            // A second OpenAsync after a successful one also yields false, so the menu cannot be
            // opened twice over.
            Assert.False(Engine.Wait(menu.OpenAsync(CancellationToken.None)));
        }

        [Fact]
        public void TheRunScopeHostHoldsOneCandidateAndOneRetiredGenerationAtATime()
        {
            using var kit = new CompositionTestKit();
            var host = kit.Resolve<RunScopeHost>();
            // Committing with no candidate throws.
            Assert.Throws<InvalidOperationException>(() => host.CommitCandidate());

            RunLifetimeScope discarded = host.CreateCandidate();
            // A pending candidate blocks creating another one.
            Assert.Throws<InvalidOperationException>(() => host.CreateCandidate());
            host.DiscardCandidate();
            // Discarding a candidate terminates its scope.
            Assert.True(discarded.IsTerminated);

            host.CreateCandidate();
            host.CommitCandidate();
            host.CreateCandidate();
            host.CommitCandidate();
            // After two commits, the first generation is retired and the second is current. While
            // a retired generation remains, no new candidate may be made.
            Assert.Throws<InvalidOperationException>(() => host.CreateCandidate());
            // Terminating the retired generation frees the slot, so the next CreateCandidate
            // succeeds.
            host.TerminateRetired();
            host.CreateCandidate();
        }
    }
}
