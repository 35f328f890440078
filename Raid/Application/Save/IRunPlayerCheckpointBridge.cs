namespace Raid.Application.Save
{
    /// <summary>
    /// Captures and restores the current run's player lifecycle snapshot in memory.
    /// </summary>
    public interface IRunPlayerCheckpointBridge
    {
        /// <summary>
        /// Pairs with Restore when a checkpoint is loaded.
        /// </summary>
        RunPlayerSaveDocument Capture();

        void Restore(RunPlayerSaveDocument document);
    }
}
