/*
 * AI modes of a melee enemy, from idle at home to engaged.
 */
namespace Raid.Gameplay.Enemies.Melee;

public enum EnemyMeleeAiMode
{
    None = 0,
    HomeIdle = 1,
    Patrolling = 2,
    PatrolIdle = 3,
    ReturningHome = 4,
    Engaged = 5
}
