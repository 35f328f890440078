/*
 * AI modes of a ranged enemy, the same set as the melee modes.
 */
namespace Raid.Gameplay.Enemies.Ranged;

public enum EnemyRangedAiMode
{
    None = 0,
    HomeIdle = 1,
    Patrolling = 2,
    PatrolIdle = 3,
    ReturningHome = 4,
    Engaged = 5
}
