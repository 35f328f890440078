/*
 * Kinds of commands that can be issued to a creature.
 */
namespace Raid.Gameplay.Creatures;

public enum CreatureCommandType
{
    ApplyEffect = 0,
    ReplaceProgressionModifierSources = 1,
    ResolveHit = 2,
    SetCurrentHealth = 3,
    RestoreHealthToMaximum = 4
}
