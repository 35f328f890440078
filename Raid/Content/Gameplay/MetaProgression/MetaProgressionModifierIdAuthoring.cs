/*
 * Lists the durable Meta Progression modifier identifiers as an enum with explicit integer values
 * from 0 to 13.
 */
namespace Raid.Content.Gameplay.MetaProgression
{
    /// <summary>
    /// Identifies durable Meta Progression modifiers.
    /// </summary>
    public enum MetaProgressionModifierIdAuthoring
    {
        /// <summary>
        /// Stored or compared numeric values keep their meaning only while these numbers stay
        /// unchanged.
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
}
