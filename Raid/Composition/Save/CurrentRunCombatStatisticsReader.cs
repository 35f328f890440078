/*
 * Reads the current run's combat statistics by delegating to
 * RunScopeHost.TryCaptureCurrentCombatStatistics. Both the return value and the out document come
 * straight from the host, with no extra checks here.
 */
using System;
using Raid.Application.Save;
using Raid.Composition.Lifetime;

namespace Raid.Composition.Save
{
    public sealed class CurrentRunCombatStatisticsReader :
        ICurrentRunCombatStatisticsReader
    {
        private readonly RunScopeHost _runScopeHost;

        public CurrentRunCombatStatisticsReader(
            RunScopeHost runScopeHost)
        {
            _runScopeHost = runScopeHost
                ?? throw new ArgumentNullException(nameof(runScopeHost));
        }

        public bool TryCapture(
            out RunCombatStatisticsSaveDocument statistics)
        {
            return _runScopeHost.TryCaptureCurrentCombatStatistics(
                out statistics);
        }
    }
}
