/*
 * Lifecycle stages of a creature, from alive through two dead phases.
 */
namespace Raid.Gameplay.Creatures;

public enum CreatureLifecyclePhase
{
    None = 0,
    Alive = 1,
    DeadResolving = 2,
    DeadStable = 3
}
