using UnityEngine;

namespace Raid.Content.Gameplay.Effects
{
    /// <summary>
    /// Enumerates the generic creature stats affected by timed Creature Effects.
    /// </summary>
    public enum CreatureStatIdAuthoring
    {
        /// <summary>
        /// The integer values are explicit, so serialized assets keep their meaning; reordering or
        /// renumbering members would remap stored data.
        /// </summary>
        MaxHealth = 0,
        GeneralDamageMultiplier = 1,
        MeleeDamageMultiplier = 2,
        RangedDamageMultiplier = 3,
        InvulnerabilityDuration = 4,
        KnockbackResistance = 5,
        HitReactionResistance = 6,
        MovementSpeedMultiplier = 7,
        DashDistanceMultiplier = 8,
        DodgeChance = 9,
        ExtraBloodCrystalDropsOnKill = 10,
        KillShieldDuration = 11
    }
}
