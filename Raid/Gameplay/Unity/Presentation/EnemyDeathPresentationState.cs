/*
 * Tracks an enemy death presentation as idle, playing or completed.
 */
namespace Raid.Gameplay.Unity.Presentation
{
    public enum EnemyDeathPresentationState
    {
        Idle = 0,
        Playing = 1,
        Completed = 2
    }
}
