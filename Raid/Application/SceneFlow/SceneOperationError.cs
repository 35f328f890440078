/*
 * Lists scene operation errors across the load, bootstrap, activation and unload steps, with None
 * = 0 as the default.
 */
namespace Raid.Application.SceneFlow
{
    public enum SceneOperationError
    {
        None = 0,
        Cancelled = 1,
        ActiveSceneUnavailable = 2,
        InvalidHandle = 3,
        SceneNotFound = 4,
        LoadFailed = 5,
        BootstrapFailed = 6,
        BootstrapTimedOut = 7,
        ActivationFailed = 8,
        UnloadFailed = 9,
        ParentScopeUnavailable = 10
    }
}
