/*
 * Branches that meta progression cards are grouped into.
 */
namespace Raid.Gameplay.MetaProgression;

public enum MetaCardBranch
{
    Health = 0,
    Ranged = 1,
    Laser = 2,
    SkillCapacity = 3,
    Utility = 4
}
