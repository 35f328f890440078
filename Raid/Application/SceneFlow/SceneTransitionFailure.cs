/*
 * Lists scene transition failures, from the busy state and overlay errors through load, bootstrap
 * and commit to rollback and cleanup.
 */
namespace Raid.Application.SceneFlow
{
    public enum SceneTransitionFailure
    {
        None = 0,
        Busy = 1,
        Cancelled = 2,
        SourceUnavailable = 3,
        OverlayFailed = 4,
        TargetLoadFailed = 5,
        TargetBootstrapFailed = 6,
        CommitFailed = 7,
        RollbackFailed = 8,
        HostUnavailable = 9,
        PreviousCleanupFailed = 10
    }
}
