/*
 * Possible results of resolving one hit against a creature.
 */
namespace Raid.Gameplay.Combat;

public enum CreatureHitOutcome
{
    Applied = 0,
    Duplicate = 1,
    WrongTarget = 2,
    Friendly = 3,
    DeadTarget = 4,
    Invulnerable = 5,
    NoDamage = 6,
    Dodged = 7
}
