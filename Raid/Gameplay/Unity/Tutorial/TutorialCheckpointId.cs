/*
 * Tutorial checkpoint ids: None is zero, and each other id marks the end of one tutorial step.
 */
namespace Raid.Gameplay.Unity.Tutorial
{
    public enum TutorialCheckpointId
    {
        None = 0,
        MovementEnd = 1,
        JumpEnd = 2,
        DashEnd = 3,
        PlatformDropEnd = 4
    }
}
