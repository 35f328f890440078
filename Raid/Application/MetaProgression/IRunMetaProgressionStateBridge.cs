namespace Raid.Application.MetaProgression
{
    /// <summary>
    /// Captures and restores the meta experience portion of the current run checkpoint in memory.
    /// </summary>
    public interface IRunMetaProgressionStateBridge
    {
        /// <summary>
        /// Captured and restored together with the run checkpoint.
        /// </summary>
        long CaptureExperienceEarnedTotal();

        void RestoreExperienceEarnedTotal(long experienceEarnedTotal);
    }
}
