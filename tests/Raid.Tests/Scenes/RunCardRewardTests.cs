/*
 * Checks the run-card reward in the route's regular rooms and the run overview.
 * ContinueAtFirstRoom writes a run save set in room A and continues it through the coordinator.
 * The player therefore starts in the first regular room with a chosen card and a fixed seed.
 * OpenReward interacts with the room's reward trigger, and Choices waits until the offer's buttons
 * take clicks. Take clicks a card and waits for the selection to close. Progression reads the
 * run's progression state from RunScopeHost, which must be in a run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Raid.Application.Localization;
using Raid.Application.Run;
using Raid.Application.Save;
using Raid.Application.SceneFlow;
using Raid.Composition.Lifetime;
using Raid.Gameplay.RunProgression;
using Raid.UI.RunProgression;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace Raid.Tests.Scenes
{
    /// <summary>The run-card reward of the route's regular rooms and the run overview that shows the cards taken.</summary>
    [Collection(EngineCollection.Name)]
    public sealed class RunCardRewardTests
    {
        /// <summary>A route seed whose first offer, rerolled, holds the extra-choice card.</summary>
        private const uint Seed = 19u;

        /// <summary>
        /// With seed 19 and the reroll card held, the first offer shows 3 cards and the reroll
        /// shows 3 new ones, among them Extra Choice. Taking Extra Choice makes the next room's
        /// offer 4 cards.
        /// </summary>
        [Fact]
        public void TheRerollCardRerollsAnOfferOnceAndTheExtraChoiceTakenAddsACardToTheNextOffer()
        {
            using var kit = new GameplaySceneKit();
            ContinueAtFirstRoom(kit, Seed, RunCardIds.UtilityReroll);

            List<string> first = OpenReward(kit).Select(Title).ToList();
            Assert.Equal(3, first.Count);
            kit.App.Click("run-card-selection-reroll");
            List<Button> rerolled = Choices(kit);
            Assert.Equal(3, rerolled.Count);
            // No title may repeat from the first offer. The reroll button hides after one use.
            Assert.Empty(rerolled.Select(Title).Intersect(first));
            Assert.False(kit.App.IsShown("run-card-selection-reroll"));

            Take(kit, rerolled.Single(card => Title(card) == "Extra Choice"));
            PlayerRunProgressionState progression = Progression(kit);
            Assert.True(progression.HasCard(RunCardIds.UtilityExtraChoice));
            // Taking a card counts one completed reward in addition to adding the card.
            Assert.Equal(1, progression.CompletedRewardCount);

            kit.ExitRoom();
            // 3 base choices plus 1 from Extra Choice make 4.
            Assert.Equal(4, OpenReward(kit).Count);
            Assert.Empty(kit.App.Logs);
        }

        [Fact]
        public void TheRunOverviewOpensOnItsInputShowingTheCardTakenAndClosesOnItAgainOrOnCancel()
        {
            using var kit = new GameplaySceneKit();
            kit.StartNewRun();
            // A new run is not seeded, so the taken card is found by search below rather than
            // named.
            kit.ExitRoom();
            Take(kit, OpenReward(kit)[0]);
            RunCardCatalog cards = kit.App.Resolve<RunCardCatalog>();
            // Scans the catalog by index for held cards. Single fails if none or more than one is
            // held.
            RunCardId taken = Enumerable.Range(0, cards.Count).Select(index => cards.GetAt(index).Id).Single(Progression(kit).HasCard);
            // The title comes from the "Content" table through the card's presentation key, so it
            // matches the text the overview shows.
            string title = kit.App.Resolve<ILocalization>().Get(
                "Content", kit.App.Resolve<RunCardPresentationCatalog>().Get(taken).TitleLocalizationKey, null);

            // Press returns true here, and the same input opens and closes the overview below, and
            // Cancel also closes it.
            Assert.True(InputDriver.Press("UI/RunOverview"));
            Assert.True(kit.App.IsShown("run-overview"));
            Assert.Contains(title, kit.App.Find<VisualElement>("run-overview-run-list").Query<Label>().ToList().Select(label => label.text));
            InputDriver.Press("UI/RunOverview");
            Assert.False(kit.App.IsShown("run-overview"));
            InputDriver.Press("UI/RunOverview");
            Assert.True(kit.App.IsShown("run-overview"));
            InputDriver.Press("UI/Cancel");
            Assert.False(kit.App.IsShown("run-overview"));
            Assert.Empty(kit.App.Logs);
        }

        /// <summary>
        /// Continues from the checkpoint the program saves on entering the route's first regular
        /// room (start, room A, room B, boss), with the given seed and the player holding the card.
        /// </summary>
        private static void ContinueAtFirstRoom(GameplaySceneKit kit, uint seed, RunCardId card)
        {
            // Four entries: start, room A, room B and boss. The seed fixes the offers the rooms
            // generate.
            var route = new RunRoute(seed, new[]
            {
                new RunRouteEntry(new SceneId("village.start"), SceneLocationId.None, RunRouteEntryKind.Start),
                new RunRouteEntry(new SceneId("forest.room-a"), SceneLocationId.Location01, RunRouteEntryKind.Room),
                new RunRouteEntry(new SceneId("forest.room-b"), SceneLocationId.Location01, RunRouteEntryKind.Room),
                new RunRouteEntry(new SceneId("forest.boss"), SceneLocationId.Location01, RunRouteEntryKind.Boss),
            });
            // The given card sits in the fourth of six slots.
            string[] cards = { string.Empty, string.Empty, string.Empty, card.Value, string.Empty, string.Empty };
            var player = new RunPlayerSaveDocument(
                100f, 0, cards, Array.Empty<RunPlayerStatModifierSaveDocument>(), Array.Empty<RunPlayerEffectSaveDocument>());
            // The save points at room A (route entry 1) with the RoomEntry resume state, which
            // matches the checkpoint taken on entering that room.
            var save = new RunSaveDocument(
                route.Entries[1].SceneId, Guid.NewGuid(), 1, DateTime.UtcNow, RunSaveResumeState.RoomEntry,
                player, 0L, RunCombatStatisticsSaveDocument.Empty, route, 1);
            // The save must succeed before ContinueAsync, which starts the run from the stored
            // document.
            Assert.True(Engine.Wait(kit.App.Resolve<RunSaveRepository>().SaveAsync(save, CancellationToken.None)).IsSuccess);
            Assert.True(Engine.Wait(kit.App.Resolve<AppRunCoordinator>().ContinueAsync(CancellationToken.None)).IsSuccess);
            // One frame passes after continuing, before the reward trigger is used.
            Engine.Frame();
        }

        /// <summary>Interacts with the room's reward trigger as the interaction service does; returns the offer's cards once they take clicks.</summary>
        private static List<Button> OpenReward(GameplaySceneKit kit)
        {
            // Wait only covers the interaction call. Choices then waits for the offer itself.
            Engine.Wait(kit.Refs.RunCardRewardTrigger.InteractAsync(kit.Player, CancellationToken.None));
            return Choices(kit);
        }

        /// <summary>The card buttons of the offer shown, once revealed and clickable.</summary>
        private static List<Button> Choices(GameplaySceneKit kit)
        {
            VisualElement choices = kit.App.Find<VisualElement>("run-card-selection-choices");
            // Advances frames until at least one card button exists and all of them are enabled.
            // Before that the offer is still being revealed and ignores clicks.
            Engine.RunUntil(() =>
            {
                List<Button> shown = choices.Query<Button>("run-card-choice-button").ToList();
                return shown.Count > 0 && shown.All(button => button.enabledInHierarchy);
            });
            Assert.True(kit.App.IsShown("run-card-selection-choices"));
            // Queries the buttons again so the returned list is the one on screen now.
            return choices.Query<Button>("run-card-choice-button").ToList();
        }

        private static string Title(Button card)
        {
            return card.Q<Label>("run-card-choice-title").text;
        }

        /// <summary>Clicks the card as a player would and waits until the selection closes.</summary>
        private static void Take(GameplaySceneKit kit, Button card)
        {
            Assert.True(kit.App.IsShown("run-card-selection"));
            // After the click the test waits until the selection panel is gone, so any later check
            // sees the card applied.
            card.SendEvent(ClickEvent.GetPooled());
            Engine.RunUntil(() => !kit.App.IsShown("run-card-selection"));
        }

        private static PlayerRunProgressionState Progression(GameplaySceneKit kit)
        {
            // The lookup must succeed, which holds only while a run scope exists.
            Assert.True(kit.App.Resolve<RunScopeHost>().TryGetCurrentPlayerRunProgressionState(out PlayerRunProgressionState state));
            return state;
        }
    }
}
