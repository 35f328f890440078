/*
 * Lists failures of run session operations, covering the busy state, missing runs, save read,
 * write and delete errors, scene transitions, route state and meta settlement.
 */
namespace Raid.Application.Save
{
    public enum RunSessionOperationFailure
    {
        Busy = 1,
        NoCurrentRun = 2,
        ActiveSceneUnavailable = 3,
        SaveNotFound = 4,
        InvalidSave = 5,
        SaveReadFailed = 6,
        SaveWriteFailed = 7,
        SaveDeleteFailed = 8,
        SceneTransitionFailed = 9,
        InvalidRouteState = 10,
        MetaSettlementFailed = 11
    }
}
