namespace Raid.Application.Save
{
    /// <summary>
    /// Captures and restores the current-run combat statistics value in memory.
    /// </summary>
    public interface IRunCombatStatisticsCheckpointBridge
    {
        /// <summary>
        /// Pairs with Restore when loading a checkpoint.
        /// </summary>
        RunCombatStatisticsSaveDocument Capture();

        void Restore(RunCombatStatisticsSaveDocument document);
    }
}
