/*
 * Selects whether creature damage follows standard handling or is unavoidable.
 */
namespace Raid.Gameplay.Combat;

public enum CreatureDamagePolicy
{
    Standard = 0,
    Unavoidable = 1
}
