/*
 * Identifiers of the stats that meta progression modifiers can adjust.
 */
namespace Raid.Gameplay.MetaProgression;

public enum MetaProgressionModifierId
{
    /// <summary>
    /// Values start at zero, so default(MetaProgressionModifierId) is MaxHealth rather than a
    /// neutral value.
    /// </summary>
    MaxHealth = 0,
    RangedDamage = 1,
    RangedHealthCost = 2,
    LaserDamage = 3,
    LaserHealthCost = 4,
    InvulnerabilityDuration = 5,
    DodgeChance = 6,
    SkillCapacity = 7,
    BloodGain = 8,
    BloodCapacity = 9,
    LaserBloodCost = 10,
    DashCooldown = 11,
    MovementSpeed = 12,
    BloodGuardCost = 13
}
