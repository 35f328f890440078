namespace Raid.Application.SceneFlow
{
    /// <summary>
    /// Fixed parent scope required by gameplay/content scenes.
    /// </summary>
    public enum RunSceneParent
    {
        None = 0,
        CandidateRun = 1,
        CurrentRun = 2
    }
}
