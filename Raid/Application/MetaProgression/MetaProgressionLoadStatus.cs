/*
 * Reports a meta progression load outcome, separating primary from backup and missing from invalid
 * or unreadable data.
 */
namespace Raid.Application.MetaProgression
{
    public enum MetaProgressionLoadStatus
    {
        NotLoaded = 0,
        LoadedPrimary = 1,
        LoadedBackup = 2,
        Missing = 3,
        Invalid = 4,
        ReadFailure = 5,
    }
}
