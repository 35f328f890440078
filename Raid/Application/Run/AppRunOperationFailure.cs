/*
 * Lists outcomes of run operations, with None = 0 as the default. Several members share names with
 * RunSessionOperationFailure but carry different numbers, so converting between them needs an
 * explicit mapping, not a cast.
 */
namespace Raid.Application.Run
{
    public enum AppRunOperationFailure
    {
        None = 0,
        Busy = 1,
        Cancelled = 2,
        HostUnavailable = 3,
        RunAlreadyActive = 4,
        NoCurrentRun = 5,
        SaveNotFound = 6,
        InvalidSave = 7,
        SaveReadFailed = 8,
        SceneTransitionFailed = 9,
        InvalidSceneTarget = 10,
        SceneAlreadyActive = 11,
        SaveWriteFailed = 12,
        MetaProgressionSaveFailed = 13
    }
}
