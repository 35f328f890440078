namespace Raid.Application.SceneFlow
{
    /// <summary>
    /// SceneFlow stages in transition order.
    /// </summary>
    public enum SceneTransitionStage
    {
        None = 0,
        PreparingTransition = 1,
        LoadingScene = 2,
        PreparingScene = 3,
        ActivatingScene = 4,
        ReturningToMainMenu = 5
    }
}
