/*
 * Turns summed Meta modifiers into Creature stat modifiers. Convert walks the set in order and
 * keeps only the results that TryConvert maps. Ids used by other systems yield false and are
 * dropped, and any id outside both lists throws. Values pass through unchanged; only the target
 * stat and the mode are chosen.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.MetaProgression
{
    /// <summary>
    /// Явный адаптер Meta-набора значений к чистому Creature-stat набору.
    /// Значения остаются в уже разрешённых итоговых единицах; известные
    /// Meta-эффекты, не относящиеся к Creature-статам, пропускаются, а
    /// неизвестные отклоняются.
    /// </summary>
    public static class MetaCreatureStatModifierAdapter
    {
        public static CreatureStatModifierSet Convert(
            MetaProgressionModifierSet modifiers)
        {
            if (modifiers == null)
                throw new ArgumentNullException(nameof(modifiers));
            // An empty input returns the shared Empty set, and so does an input in which nothing
            // maps.
            if (modifiers.Count == 0)
                return CreatureStatModifierSet.Empty;

            var results = new List<CreatureStatModifier>(modifiers.Count);
            for (int i = 0; i < modifiers.Count; i++)
            {
                if (TryConvert(
                        modifiers.GetAt(i),
                        out CreatureStatModifier converted))
                    results.Add(converted);
            }

            return results.Count == 0
                ? CreatureStatModifierSet.Empty
                : new CreatureStatModifierSet(results.ToArray());
        }

        /// <summary>
        /// The five mapped ids and the nine skipped ones are together the fourteen ids that the
        /// MetaProgressionModifier constructor accepts. A new Meta id therefore needs a case here,
        /// or conversion throws.
        /// </summary>
        private static bool TryConvert(
            MetaProgressionModifier modifier,
            out CreatureStatModifier result)
        {
            switch (modifier.Id)
            {
                // MaxHealth, RangedDamage and MovementSpeed become PercentAdd;
                // InvulnerabilityDuration and DodgeChance are applied as Flat amounts.
                case MetaProgressionModifierId.MaxHealth:
                    result = new CreatureStatModifier(
                        CreatureStatId.MaxHealth,
                        CreatureStatModifierMode.PercentAdd,
                        modifier.Value);
                    return true;
                case MetaProgressionModifierId.RangedDamage:
                    result = new CreatureStatModifier(
                        CreatureStatId.RangedDamageMultiplier,
                        CreatureStatModifierMode.PercentAdd,
                        modifier.Value);
                    return true;
                case MetaProgressionModifierId.InvulnerabilityDuration:
                    result = new CreatureStatModifier(
                        CreatureStatId.InvulnerabilityDuration,
                        CreatureStatModifierMode.Flat,
                        modifier.Value);
                    return true;
                case MetaProgressionModifierId.DodgeChance:
                    result = new CreatureStatModifier(
                        CreatureStatId.DodgeChance,
                        CreatureStatModifierMode.Flat,
                        modifier.Value);
                    return true;
                case MetaProgressionModifierId.MovementSpeed:
                    result = new CreatureStatModifier(
                        CreatureStatId.MovementSpeedMultiplier,
                        CreatureStatModifierMode.PercentAdd,
                        modifier.Value);
                    return true;

                // Эти значения уже используются соответствующими отдельными
                // системами и не смешиваются в Creature-статы вручную.
                case MetaProgressionModifierId.RangedHealthCost:
                case MetaProgressionModifierId.LaserDamage:
                case MetaProgressionModifierId.LaserHealthCost:
                case MetaProgressionModifierId.SkillCapacity:
                case MetaProgressionModifierId.BloodGain:
                case MetaProgressionModifierId.BloodCapacity:
                case MetaProgressionModifierId.LaserBloodCost:
                case MetaProgressionModifierId.DashCooldown:
                case MetaProgressionModifierId.BloodGuardCost:
                    // SkillCapacity is read by the loadout rules, and the other eight skipped ids
                    // are read by PlayerWeaponMetaProgressionRules.ReplaceModifiers. result is set
                    // to default only to satisfy the out parameter, and Convert ignores it when
                    // false comes back.
                    result = default;
                    return false;

                default:
                    // An id in neither list throws instead of being dropped without notice.
                    throw new ArgumentOutOfRangeException(
                        nameof(modifier),
                        modifier.Id,
                        "Meta-модификатор не поддерживается.");
            }
        }
    }
}
