/*
 * Defines the canonical keys for a card's numeric parameters as shared static readonly instances.
 * A card definition stores each key at most once, and RunCardDefinition.TryGetParameter looks a
 * value up by one of these keys, returning false and 0 when the card lacks it. Which keys a card
 * carries depends on its definition data.
 */
namespace Raid.Gameplay.RunProgression
{
    /// <summary>
    /// Канонические параметры Run-карточек.
    /// </summary>
    public static class RunCardParameterIds
    {
        public static readonly RunCardParameterId Chance = new("chance");
        public static readonly RunCardParameterId DamageMultiplier = new("damage_multiplier");
        public static readonly RunCardParameterId DistanceMultiplier = new("distance_multiplier");
        public static readonly RunCardParameterId DamageBonusPerAttack =
            new("damage_bonus_per_attack");
        public static readonly RunCardParameterId Damage = new("damage");
        public static readonly RunCardParameterId Duration = new("duration");
        public static readonly RunCardParameterId DamageTakenBonus =
            new("damage_taken_bonus");
        public static readonly RunCardParameterId Radius = new("radius");
        public static readonly RunCardParameterId FuseDuration = new("fuse_duration");
        public static readonly RunCardParameterId KnockbackVelocity =
            new("knockback_velocity");
        public static readonly RunCardParameterId RewardMultiplier =
            new("reward_multiplier");
        public static readonly RunCardParameterId BloodGain = new("blood_gain");
        public static readonly RunCardParameterId BloodGainOnKill =
            new("blood_gain_on_kill");
    }
}
