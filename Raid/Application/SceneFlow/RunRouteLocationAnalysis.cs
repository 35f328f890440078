/*
 * Record for one location from RunRouteAnalyzer: how many distinct room sets the search was asked
 * for, how many it found, and whether that count is the full total. The location must be a
 * gameplay location rather than None, and both counts must be positive.
 */
namespace Raid.Application.SceneFlow
{
    /// <summary>Результат поиска уникальных наборов комнат одной локации.</summary>
    public sealed class RunRouteLocationAnalysis
    {
        public RunRouteLocationAnalysis(
            SceneLocationId location,
            int searchTargetCount,
            int selectionCount,
            bool isExact)
        {
            if (location == SceneLocationId.None)
                throw new System.ArgumentOutOfRangeException(nameof(location));
            if (searchTargetCount <= 0)
                throw new System.ArgumentOutOfRangeException(nameof(searchTargetCount));
            if (selectionCount <= 0)
                throw new System.ArgumentOutOfRangeException(nameof(selectionCount));

            Location = location;
            SearchTargetCount = searchTargetCount;
            SelectionCount = selectionCount;
            // In the analyzer's results, a false IsExact comes with SelectionCount equal to
            // SearchTargetCount, because the search stopped once it reached that number.
            IsExact = isExact;
        }

        public SceneLocationId Location { get; }
        public int SearchTargetCount { get; }
        public int SelectionCount { get; }
        public bool IsExact { get; }
    }
}
