/*
 * Kinds of enemy simulation behaviour an enemy can be composed with.
 */
namespace Raid.Gameplay.Enemies.Composition;

public enum EnemySimulationKind
{
    Melee = 0,
    Ranged = 1,
    Thrower = 2,
    Bomber = 3,
    Summoner = 4
}
