/*
 * Lists why a run entry checkpoint failed, with None = 0 as the default.
 */
namespace Raid.Application.Run
{
    public enum RunEntryCheckpointFailure
    {
        None = 0,
        Cancelled = 1,
        NoCurrentRun = 2,
        ActiveSceneUnavailable = 3,
        ActiveSceneMismatch = 4,
        Busy = 5,
        SaveFailed = 6
    }
}
