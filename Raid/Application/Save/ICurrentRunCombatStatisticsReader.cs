namespace Raid.Application.Save
{
    /// <summary>
    /// Reads the statistics state of the current in-memory run.
    /// </summary>
    public interface ICurrentRunCombatStatisticsReader
    {
        /// <summary>
        /// Returns false when no in-memory run exists.
        /// </summary>
        bool TryCapture(out RunCombatStatisticsSaveDocument statistics);
    }
}
