/*
 * Defines the canonical card identifiers as shared static readonly instances, grouped by the type
 * named in each key's prefix: Dash, Ranged, Laser and Utility. Each field is created once, before
 * the class is first used. The offer generator checks UtilityExtraChoice to raise the offer size
 * by one.
 */
namespace Raid.Gameplay.RunProgression
{
    /// <summary>
    /// Канонические Run-идентификаторы карточек.
    /// </summary>
    public static class RunCardIds
    {
        public static readonly RunCardId DashDamage = new("dash.damage");
        public static readonly RunCardId DashWeakness = new("dash.weakness");
        public static readonly RunCardId DashExplosiveGift = new("dash.explosive_gift");

        public static readonly RunCardId RangedFire = new("ranged.fire");
        public static readonly RunCardId RangedFreeze = new("ranged.freeze");
        public static readonly RunCardId RangedBounce = new("ranged.bounce");
        public static readonly RunCardId RangedExplosive = new("ranged.explosive");

        public static readonly RunCardId LaserLongRange = new("laser.long_range");
        public static readonly RunCardId LaserLastBreath = new("laser.last_breath");
        public static readonly RunCardId LaserMark = new("laser.mark");

        public static readonly RunCardId UtilityCritical = new("utility.critical");
        public static readonly RunCardId UtilityReroll = new("utility.reroll");
        public static readonly RunCardId UtilityExtraChoice = new("utility.extra_choice");
        public static readonly RunCardId UtilityDodge = new("utility.dodge");
        public static readonly RunCardId UtilityExecution = new("utility.execution");
        public static readonly RunCardId UtilityKillShield = new("utility.kill_shield");
        public static readonly RunCardId UtilityMetaRewardMultiplier = new("utility.meta_reward_multiplier");
    }
}
