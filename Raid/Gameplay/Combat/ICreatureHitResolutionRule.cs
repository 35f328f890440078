/*
 * Contract for a rule that tries to produce a new hit resolution from a source one, given the
 * target's effects and effective stats.
 */
using Raid.Gameplay.Effects;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Combat;

public interface ICreatureHitResolutionRule
{
    bool TryResolve(
        CreatureHitResolution source,
        CreatureEffectCollection effects,
        CreatureEffectiveStats effectiveStats,
        out CreatureHitResolution result);
}
