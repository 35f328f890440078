/*
 * Lists why a checkpoint is saved; values start at 1, so 0 names no member.
 */
namespace Raid.Application.Save
{
    public enum RunCheckpointSaveReason
    {
        SceneRequest = 1,
        DeveloperTools = 2,
        PlayerDeath = 3,
        DeveloperToolsDeathPending = 4,
        RunCompleted = 5
    }
}
