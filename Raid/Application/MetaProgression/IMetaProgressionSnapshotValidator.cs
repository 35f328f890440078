namespace Raid.Application.MetaProgression
{
    /// <summary>
    /// Validates a decoded meta progression record.
    /// </summary>
    public interface IMetaProgressionSnapshotValidator
    {
        /// <summary>
        /// Runs on already decoded data; decoding errors are reported elsewhere.
        /// </summary>
        bool IsValid(MetaProgressionSnapshot snapshot);
    }
}
