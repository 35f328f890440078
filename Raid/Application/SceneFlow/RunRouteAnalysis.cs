/*
 * Immutable result of RunRouteAnalyzer. It holds the target number of distinct routes, how many
 * were confirmed, whether the target was reached, and a breakdown per location. The locations are
 * copied into a read-only array that rejects null items.
 */
using System.Collections.Generic;

namespace Raid.Application.SceneFlow
{
    /// <summary>Итог проверки количества уникальных маршрутов конфигурации.</summary>
    public sealed class RunRouteAnalysis
    {
        private readonly IReadOnlyList<RunRouteLocationAnalysis> _locations;

        public RunRouteAnalysis(
            int targetRouteCount,
            int confirmedRouteCount,
            bool targetReached,
            IReadOnlyList<RunRouteLocationAnalysis> locations)
        {
            // The target must be at least 2, the same lower bound RunRouteDefinition enforces, so
            // the analyzer can pass the definition's value straight through; the confirmed count
            // must be positive.
            if (targetRouteCount < 2)
                throw new System.ArgumentOutOfRangeException(nameof(targetRouteCount));
            if (confirmedRouteCount <= 0)
                throw new System.ArgumentOutOfRangeException(nameof(confirmedRouteCount));
            if (locations == null)
                throw new System.ArgumentNullException(nameof(locations));

            var copy = new RunRouteLocationAnalysis[locations.Count];
            for (var index = 0; index < locations.Count; index++)
            {
                copy[index] = locations[index] ?? throw new System.ArgumentException(
                    "Анализ содержит пустой результат локации.",
                    nameof(locations));
            }

            TargetRouteCount = targetRouteCount;
            ConfirmedRouteCount = confirmedRouteCount;
            TargetReached = targetReached;
            _locations = System.Array.AsReadOnly(copy);
        }

        public int TargetRouteCount { get; }
        public int ConfirmedRouteCount { get; }
        public bool TargetReached { get; }
        /// <summary>
        /// In the analyzer's results this is true only when every location was searched in full, so
        /// ConfirmedRouteCount is the exact total; when the target was reached, counting stopped
        /// early and the confirmed count equals the target.
        /// </summary>
        public bool HasExactRouteCount => !TargetReached;
        public IReadOnlyList<RunRouteLocationAnalysis> Locations => _locations;
    }
}
