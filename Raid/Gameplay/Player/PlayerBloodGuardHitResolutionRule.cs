using System;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Effects;
using Raid.Gameplay.MetaProgression;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Player
{
    /// <summary>
    /// Кровавая защита игрока: смертельное попадание вместо смерти списывает стаки Blood, оставляет
    /// игроку минимум здоровья и начинает обычную неуязвимость.
    /// </summary>
    internal sealed class PlayerBloodGuardHitResolutionRule : ICreatureHitResolutionRule
    {
        /// <summary>
        /// Health left after a protected hit; the laser keeps the same floor when it spends health.
        /// </summary>
        private const float ProtectedHealth = 1f;

        private readonly PlayerWeaponMetaProgressionRules _metaProgressionRules;
        private readonly CreatureEffectId _bloodEffectId;

        public PlayerBloodGuardHitResolutionRule(
            PlayerWeaponMetaProgressionRules metaProgressionRules,
            CreatureEffectId bloodEffectId)
        {
            _metaProgressionRules = metaProgressionRules
                ?? throw new ArgumentNullException(nameof(metaProgressionRules));
            if (!bloodEffectId.IsInitialized)
                throw new ArgumentException("Blood effect id должен быть инициализирован.", nameof(bloodEffectId));

            _bloodEffectId = bloodEffectId;
        }

        /// <summary>
        /// Applies only to a lethal hit while meta progression grants a positive guard cost and the
        /// player holds at least that many Blood stacks; the cost is read on every hit, so a new
        /// loadout takes effect at once.
        /// </summary>
        public bool TryResolve(
            CreatureHitResolution source,
            CreatureEffectCollection effects,
            CreatureEffectiveStats effectiveStats,
            out CreatureHitResolution result)
        {
            result = source;
            int cost = _metaProgressionRules.ResolveBloodGuardCost();
            if (!source.WasApplied || !source.DidDie || cost <= 0
                || effects.GetStackCount(_bloodEffectId) < cost)
            {
                return false;
            }

            effects.ConsumeStacks(_bloodEffectId, cost);
            CreatureCombatState protectedState = source.PreviousCombatState
                .SetCurrentHealth(
                    Math.Min(ProtectedHealth, source.PreviousCombatState.CurrentHealth),
                    effectiveStats.MaxHealth)
                .BeginInvulnerability(effectiveStats.InvulnerabilityDuration);
            result = source.WithLethalProtection(protectedState);
            return true;
        }
    }
}
