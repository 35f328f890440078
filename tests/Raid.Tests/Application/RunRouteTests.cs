/*
 * Checks that route building, using the fixture's route definition, produces a start scene, one
 * room picked from the location and the boss. A tutorial entry comes first until the shared
 * narrative state records the tutorial as completed. The room pick is expected to repeat for the
 * same seed, and across seeds every room should be picked. A definition offering only one room is
 * refused when the factory is built.
 */
using Raid.Application.Narrative;
using Raid.Application.SceneFlow;
using Raid.Core.Narrative;
using Xunit;

namespace Raid.Tests.Application
{
    public sealed class RunRouteTests
    {
        [Fact]
        public void NewRouteStartsWithTutorialUntilItIsCompletedThenRunsRoomsToTheBoss()
        {
            var narrative = new NarrativeInteractionState();
            var factory = new RunRouteFactory(ApplicationFixture.CreateRouteDefinition(withTutorial: true), narrative);

            // The same factory and narrative state are used for both routes. Completing
            // tutorial.completed between the two calls is what changes the second route's first
            // entry from Tutorial to the start scene.
            RunRoute first = factory.CreateNew();
            narrative.Complete(new NarrativeInteractionId("tutorial.completed"));
            RunRoute next = factory.CreateNew();

            Assert.Equal(RunRouteEntryKind.Tutorial, first.Entries[0].Kind);
            Assert.Equal(ApplicationFixture.Start, next.Entries[0].SceneId);
            Assert.Equal(3, next.Entries.Count);
            Assert.Equal(RunRouteEntryKind.Room, next.Entries[1].Kind);
            Assert.Contains(next.Entries[1].SceneId, new[] { ApplicationFixture.RoomA, ApplicationFixture.RoomB });
            Assert.Equal(ApplicationFixture.Boss, next.Entries[2].SceneId);
        }

        [Fact]
        public void SameSeedBuildsTheSameRouteAndSeedsReachEveryRoom()
        {
            RunRouteDefinition definition = ApplicationFixture.CreateRouteDefinition();
            var seen = new System.Collections.Generic.HashSet<SceneId>();
            // Seeds 1 to 32. Each seed is built twice to check that the room pick repeats, and the
            // set of picked rooms must reach two distinct rooms by the end.
            for (uint seed = 1; seed <= 32; seed++)
            {
                RunRoute route = RunRouteBuilder.Build(definition, seed);
                Assert.Equal(route.Entries[1].SceneId, RunRouteBuilder.Build(definition, seed).Entries[1].SceneId);
                seen.Add(route.Entries[1].SceneId);
            }

            Assert.Equal(2, seen.Count);
        }

        [Fact]
        public void DefinitionWithTooFewDistinctRoutesIsRefused()
        {
            // One location holding a single room allows only one possible route, which the factory
            // constructor rejects.
            var single = new RunRouteDefinition(
                ApplicationFixture.Start,
                new[]
                {
                    new RunRouteLocationDefinition(
                        SceneLocationId.Location01, 1, 1,
                        new[] { new RunRouteRoomDefinition(ApplicationFixture.RoomA, 1, false) })
                });

            Assert.Throws<System.InvalidOperationException>(() => new RunRouteFactory(single));
        }
    }
}
