/*
 * Turns a route definition and a seed into a RunRoute. The route begins with one Start or Tutorial
 * entry; then, for each location in list order, it gets the rooms returned by
 * RunRouteLocationSelector, followed by the location's boss if it has one. The random state
 * returned by each selection is fed into the next one, and the final RunRoute constructor checks
 * the whole list again.
 */
using System.Collections.Generic;

namespace Raid.Application.SceneFlow
{
    /// <summary>Строит маршрут текущей попытки без использования Boss-сцены как обычной комнаты.</summary>
    public static class RunRouteBuilder
    {
        public static RunRoute Build(
            RunRouteDefinition definition,
            uint seed,
            bool includeTutorial = false)
        {
            if (definition == null)
                throw new System.ArgumentNullException(nameof(definition));
            // A tutorial start needs the tutorial ids from the definition; without them there is
            // no tutorial scene to put first.
            if (includeTutorial && !definition.HasTutorial)
            {
                throw new System.InvalidOperationException(
                    "Нельзя использовать Tutorial как старт Run без его authored-конфигурации.");
            }

            var entries = new List<RunRouteEntry>();
            if (includeTutorial)
            {
                entries.Add(new RunRouteEntry(
                    definition.TutorialSceneId.Value,
                    SceneLocationId.None,
                    RunRouteEntryKind.Tutorial));
            }
            else
            {
                entries.Add(new RunRouteEntry(
                    definition.StartSceneId,
                    SceneLocationId.None,
                    RunRouteEntryKind.Start));
            }

            // The state returned by each Select call seeds the next location, so the locations
            // draw from one running sequence instead of each restarting from the seed; the
            // original seed is stored on the route.
            uint randomState = seed;
            for (var index = 0; index < definition.Locations.Count; index++)
            {
                RunRouteLocationDefinition location = definition.Locations[index];
                RunRouteLocationSelection selection = RunRouteLocationSelector.Select(location, randomState);
                randomState = selection.RandomState;

                for (var roomIndex = 0; roomIndex < selection.SceneIds.Count; roomIndex++)
                {
                    entries.Add(new RunRouteEntry(
                        selection.SceneIds[roomIndex],
                        location.Location,
                        RunRouteEntryKind.Room));
                }

                // When a boss exists, it is appended after the location's selected rooms and
                // becomes that location's last entry.
                if (location.BossSceneId is SceneId bossSceneId)
                {
                    entries.Add(new RunRouteEntry(
                        bossSceneId,
                        location.Location,
                        RunRouteEntryKind.Boss));
                }
            }

            return new RunRoute(seed, entries);
        }
    }
}
