/*
 * Stat identifiers, and the three modes a stat modifier can take.
 */
namespace Raid.Gameplay.Stats
{
    /// <summary>
    /// Fourteen stat ids numbered 0 to 13 in declaration order, so MaxHealth is the default value.
    /// </summary>
    public enum CreatureStatId
    {
        MaxHealth,
        GeneralDamageMultiplier,
        MeleeDamageMultiplier,
        RangedDamageMultiplier,
        InvulnerabilityDuration,
        KnockbackResistance,
        HitReactionResistance,
        MovementSpeedMultiplier,
        DashDistanceMultiplier,
        DamageTakenMultiplier,
        RangedDamageTakenMultiplier,
        DodgeChance,
        ExtraBloodCrystalDropsOnKill,
        KillShieldDuration
    }

    public enum CreatureStatModifierMode
    {
        Flat,
        PercentAdd,
        Multiplier
    }
}
