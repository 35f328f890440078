/*
 * Checks a finished list of route entries and keeps a read-only copy of it along with the seed.
 * The constructor enforces rules that depend on position, which one entry alone cannot check: the
 * first entry is Start or Tutorial, neither kind appears anywhere else, every entry has an
 * initialized scene id and a kind, and Start/Tutorial entries carry no gameplay location while
 * every other entry must have one.
 */
using System.Collections.Generic;

namespace Raid.Application.SceneFlow
{
    /// <summary>Runtime-маршрут текущей попытки исследования.</summary>
    public sealed class RunRoute
    {
        private readonly IReadOnlyList<RunRouteEntry> _entries;

        public RunRoute(uint seed, IReadOnlyList<RunRouteEntry> entries)
        {
            if (entries == null)
                throw new System.ArgumentNullException(nameof(entries));
            if (entries.Count == 0)
                throw new System.ArgumentException("Маршрут должен содержать хотя бы одну сцену.", nameof(entries));

            // Only the first entry's kind is read here; any other position holding Start or
            // Tutorial is caught inside the loop.
            RunRouteEntryKind firstKind = entries[0].Kind;
            if (firstKind != RunRouteEntryKind.Start && firstKind != RunRouteEntryKind.Tutorial)
            {
                throw new System.ArgumentException(
                    "Первым элементом маршрута должна быть Start- или Tutorial-сцена.",
                    nameof(entries));
            }

            // A Tutorial first entry marks a tutorial run, and that decides which opening kind is
            // legal. A route that opens with Tutorial can therefore hold no Start at all.
            bool startRequiresTutorial = firstKind == RunRouteEntryKind.Tutorial;
            var copy = new RunRouteEntry[entries.Count];
            for (var index = 0; index < entries.Count; index++)
            {
                RunRouteEntry entry = entries[index];
                if (!entry.SceneId.IsInitialized)
                {
                    throw new System.ArgumentException(
                        $"Маршрут содержит элемент с неинициализированным SceneId на индексе {index}.",
                        nameof(entries));
                }
                if (entry.Kind == RunRouteEntryKind.None)
                {
                    throw new System.ArgumentException(
                        $"Маршрут содержит элемент без типа на индексе {index}.",
                        nameof(entries));
                }
                switch (entry.Kind)
                {
                    // Example: for entries [Tutorial, Room, Start], index 0 passes, but index 2
                    // hits the Start case because startRequiresTutorial is true.
                    case RunRouteEntryKind.Tutorial when !startRequiresTutorial || index != 0:
                        throw new System.ArgumentException(
                            "Tutorial может существовать только как первый элемент первого Run.",
                            nameof(entries));
                    case RunRouteEntryKind.Start when startRequiresTutorial || index != 0:
                        throw new System.ArgumentException(
                            "Start может существовать только как первый элемент обычного Run.",
                            nameof(entries));
                }

                // Start and Tutorial must have SceneLocationId.None, and Room and Boss must name a
                // location; entries are checked one by one and the first failure throws.
                bool requiresNoGameplayLocation =
                    entry.Kind == RunRouteEntryKind.Start || entry.Kind == RunRouteEntryKind.Tutorial;
                if (requiresNoGameplayLocation && entry.Location != SceneLocationId.None)
                {
                    throw new System.ArgumentException(
                        $"Сцена '{entry.SceneId}' типа " +
                        $"'{entry.Kind}' не должна " +
                        $"принадлежать gameplay-локации.",
                        nameof(entries));
                }
                if (!requiresNoGameplayLocation && entry.Location == SceneLocationId.None)
                {
                    throw new System.ArgumentException(
                        $"Элемент маршрута " +
                        $"'{entry.SceneId}' не содержит " +
                        $"gameplay-локацию.",
                        nameof(entries));
                }

                copy[index] = entry;
            }

            // The entries go into a new array wrapped read-only, so later changes to the caller's
            // list do not change the route.
            _entries = System.Array.AsReadOnly(copy);
            Seed = seed;
        }

        public uint Seed { get; }
        public IReadOnlyList<RunRouteEntry> Entries => _entries;
    }
}
