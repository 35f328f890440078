/*
 * Tells whether a transition completed fully or committed despite a cleanup failure.
 */
namespace Raid.Application.SceneFlow
{
    public enum SceneTransitionCompletion
    {
        None = 0,
        Completed = 1,
        CommittedWithCleanupFailure = 2
    }
}
