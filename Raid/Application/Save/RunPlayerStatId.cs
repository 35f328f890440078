namespace Raid.Application.Save
{
    /// <summary>
    /// Invariant identifiers of player effect values accepted by the persisted contract.
    /// </summary>
    public enum RunPlayerStatId
    {
        MaxHealth = 1,
        GeneralDamageMultiplier = 2,
        MeleeDamageMultiplier = 3,
        RangedDamageMultiplier = 4,
        InvulnerabilityDuration = 5,
        KnockbackResistance = 6,
        HitReactionResistance = 7,
        MovementSpeedMultiplier = 8,
        DashDistanceMultiplier = 9,
        DodgeChance = 10,
        ExtraBloodCrystalDropsOnKill = 11,
        KillShieldDuration = 12
    }
}
