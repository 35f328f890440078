/*
 * Reasons a meta card unlock, activation, or deactivation can fail.
 */
namespace Raid.Gameplay.MetaProgression;

public enum MetaCardLoadoutFailure
{
    /// <summary>
    /// None is the zero value and therefore the default of this enum.
    /// </summary>
    None = 0,
    UnknownCard = 1,
    DuplicateCard = 2,
    AlreadyUnlocked = 3,
    PrerequisiteLocked = 4,
    InsufficientExperience = 5,
    NotUnlocked = 6,
    AlreadyActive = 7,
    NotActive = 8,
    PrerequisiteInactive = 9,
    InsufficientSkillCapacity = 10,
    DependentCardActive = 11,
    PermanentCard = 12,
    ActiveCardLocked = 13,
    CapacityCardInactive = 14
}
