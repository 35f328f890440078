/*
 * Turns the card held in the player's ranged run-card slot into on-hit behaviour: either a
 * creature effect to apply to the target, or a follow-up after a projectile impact (an area
 * explosion or a bounce). Both public methods read the ranged slot from the progression state and
 * fetch the card definition from the card catalog. Fire and freeze cards resolve through the
 * effect catalog. Explosive and bounce cards compare a roll, derived from the attack id and card
 * id, against the card's chance parameter. With no card, or a card of another kind, the result is
 * null or a default follow-up, while malformed card data throws InvalidOperationException.
 */
using Raid.Gameplay.BloodCrystals;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Explosions;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.RunProgression;
using System;

namespace Raid.Gameplay.Weapons.PlayerRanged
{
    public sealed class PlayerRangedRunCardRules
    {
        private readonly PlayerRunProgressionState _progressionState;
        private readonly RunCardCatalog _cardCatalog;
        private readonly CreatureEffectCatalog _effectCatalog;

        /// <summary>
        /// All three dependencies are rejected when null, so later methods use them without checks.
        /// </summary>
        public PlayerRangedRunCardRules(
            PlayerRunProgressionState progressionState,
            RunCardCatalog cardCatalog,
            CreatureEffectCatalog effectCatalog)
        {
            _progressionState = progressionState
                ?? throw new ArgumentNullException(nameof(progressionState));
            _cardCatalog = cardCatalog
                ?? throw new ArgumentNullException(nameof(cardCatalog));
            _effectCatalog = effectCatalog
                ?? throw new ArgumentNullException(nameof(effectCatalog));
        }

        /// <summary>
        /// Returns null rather than throwing when nothing applies, so callers treat null as "no
        /// effect on this hit".
        /// </summary>
        public CreatureEffectDefinition ResolveAppliedEffect()
        {
            if (!_progressionState.TryGetCard(RunCardSlot.Ranged, out var cardId))
                return null;
            if (cardId != RunCardIds.RangedFire &&
                cardId != RunCardIds.RangedFreeze)
                return null;

            var card = _cardCatalog.Get(cardId);
            // A ranged hit applies a single definition, so any other count is treated as a data
            // error; this also makes the index 0 read below valid.
            if (card.EffectCount != 1)
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{cardId}' должна " +
                    "содержать ровно один effect для ranged-попадания.");
            }

            var effectId = card.GetEffectIdAt(0);
            // A dangling effect id throws instead of returning null, so broken data is not
            // mistaken for "no effect".
            if (!_effectCatalog.TryGet(effectId, out var definition))
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{cardId}' " +
                    $"ссылается на effect '{effectId}', " +
                    "который отсутствует в Creature Effect Catalog.");
            }

            return definition;
        }

        public ProjectileImpactFollowUp ResolveImpactFollowUp(
            CreatureAttackPayload attack)
        {
            // The payload is validated before the card lookup, so an invalid attack throws even
            // when no ranged card is held.
            EnsurePlayerRangedAttack(attack);

            if (!_progressionState.TryGetCard(
                    RunCardSlot.Ranged,
                    out var cardId))
                return default(ProjectileImpactFollowUp);

            if (cardId == RunCardIds.RangedExplosive)
            {
                return ResolveExplosion(
                    attack,
                    _cardCatalog.Get(cardId));
            }

            if (cardId == RunCardIds.RangedBounce)
            {
                return ResolveBounce(
                    attack,
                    _cardCatalog.Get(cardId));
            }

            // Fire, freeze and any other ranged card reach here and produce no impact follow-up.
            return default(ProjectileImpactFollowUp);
        }

        private static ProjectileImpactFollowUp ResolveExplosion(
            CreatureAttackPayload attack,
            RunCardDefinition card)
        {
            // All three parameters are fetched before any is validated, so a missing parameter is
            // reported ahead of an out-of-range one.
            var chance = GetRequiredParameter(
                card,
                RunCardParameterIds.Chance);
            var multiplier = GetRequiredParameter(
                card,
                RunCardParameterIds.DamageMultiplier);
            var radius = GetRequiredParameter(
                card,
                RunCardParameterIds.Radius);

            EnsureUnitInterval(
                chance,
                card,
                RunCardParameterIds.Chance);
            EnsurePositiveFinite(
                multiplier,
                card,
                RunCardParameterIds.DamageMultiplier);
            EnsurePositiveFinite(
                radius,
                card,
                RunCardParameterIds.Radius);

            // The explosion triggers only when the roll is below chance; with chance 0.25, a roll
            // of 0.3 returns no follow-up, and chance 0 never triggers.
            if (RunChanceResolver.Resolve01(attack.AttackId, card.Id) >= chance)
                return default(ProjectileImpactFollowUp);

            // For example, 40 outgoing damage with multiplier 1.5 gives 60. The product of two
            // finite values can still overflow to infinity, hence the check below.
            var explosionDamage =
                attack.OutgoingDamage * multiplier;
            if (float.IsNaN(explosionDamage) ||
                float.IsInfinity(explosionDamage))
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{card.Id}' " +
                    "сформировала некорректный explosion damage.");
            }

            // The explosion reuses the projectile's attack id on the ExplosionArea channel and
            // copies source, faction, knockback, crit flag, hit stun and damage policy, but
            // carries a default blood crystal snapshot.
            var explosionAttack = new CreatureAttackPayload(
                attack.AttackId.WithChannel(
                    CreatureAttackChannel.ExplosionArea),
                attack.SourceEntityId,
                attack.SourceFaction,
                explosionDamage,
                attack.BaseKnockbackVelocity,
                attack.IsCritical,
                attack.HitStunDuration,
                default(BloodCrystalDropSnapshot),
                attack.DamagePolicy,
                null);

            return ProjectileImpactFollowUp.CreateExplosion(
                explosionAttack,
                new ExplosiveAreaHitDefinition(radius));
        }

        private static ProjectileImpactFollowUp ResolveBounce(
            CreatureAttackPayload attack,
            RunCardDefinition card)
        {
            var chance = GetRequiredParameter(
                card,
                RunCardParameterIds.Chance);
            EnsureUnitInterval(
                chance,
                card,
                RunCardParameterIds.Chance);

            // Same threshold as the explosion; written as a negation so a NaN roll also counts as
            // a miss.
            if (!(RunChanceResolver.Resolve01(attack.AttackId, card.Id) < chance))
                return default(ProjectileImpactFollowUp);

            return ProjectileImpactFollowUp.CreateBounce();
        }

        /// <summary>
        /// Missing parameters throw instead of defaulting to zero, which would silently disable a
        /// card.
        /// </summary>
        private static float GetRequiredParameter(
            RunCardDefinition card,
            RunCardParameterId parameterId)
        {
            if (!card.TryGetParameter(parameterId, out var value))
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{card.Id}' " +
                    $"не содержит обязательный " +
                    $"параметр '{parameterId}'.");
            }

            return value;
        }

        private static void EnsurePlayerRangedAttack(
            CreatureAttackPayload attack)
        {
            // Only initialized payloads from a player-faction source entity with no intended
            // target pass; anything else throws ArgumentException.
            if (!attack.IsInitialized ||
                !attack.HasSourceEntity ||
                attack.SourceFaction != CreatureFaction.Player ||
                attack.HasIntendedTarget)
            {
                throw new ArgumentException(
                    "Ranged follow-up требует player " +
                    "faction-hit attack.",
                    nameof(attack));
            }
        }

        /// <summary>
        /// Both ends are inclusive, so chances of exactly 0 and 1 are accepted.
        /// </summary>
        private static void EnsureUnitInterval(
            float value,
            RunCardDefinition card,
            RunCardParameterId parameterId)
        {
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value < 0f ||
                value > 1f)
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{card.Id}' " +
                    $"содержит некорректный параметр " +
                    $"'{parameterId}'.");
            }
        }

        /// <summary>
        /// Zero is rejected along with negatives, so a multiplier or radius of 0 throws.
        /// </summary>
        private static void EnsurePositiveFinite(
            float value,
            RunCardDefinition card,
            RunCardParameterId parameterId)
        {
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value <= 0f)
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{card.Id}' " +
                    $"содержит некорректный параметр " +
                    $"'{parameterId}'.");
            }
        }
    }
}
