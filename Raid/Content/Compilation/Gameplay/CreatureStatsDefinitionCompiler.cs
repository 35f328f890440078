/*
 * Copies the seven fields of a creature stats settings object, in constructor order, into a new
 * CreatureStatsDefinition. The null check is the only validation this method performs, and its
 * ArgumentNullException is not wrapped here.
 */
using System;
using Raid.Gameplay.Stats;
using Raid.Content.Gameplay.Definitions;

namespace Raid.Content.Compilation.Gameplay
{
    public static class CreatureStatsDefinitionCompiler
    {
        public static CreatureStatsDefinition Compile(
            CreatureStatsSettings source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            return new CreatureStatsDefinition(
                source.MaxHealth,
                source.GeneralDamageMultiplier,
                source.MeleeDamageMultiplier,
                source.RangedDamageMultiplier,
                source.InvulnerabilityDuration,
                source.KnockbackResistance,
                source.HitReactionResistance
            );
        }
    }
}
