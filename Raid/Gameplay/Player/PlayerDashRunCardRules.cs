/*
 * Reads the card equipped in the player's Dash slot and turns its catalog parameters into dash
 * attack data. The result is a damage attack, a zero-damage attack that applies a weakness effect,
 * or an explosive gift snapshot, plus the blood crystal gain for direct dash hits. Each public
 * method looks up the slot on its own, checks the card id, fetches the definition from the catalog
 * and validates every parameter it uses. A misconfigured card throws InvalidOperationException,
 * and uninitialized caller ids or stats throw ArgumentException. The outcomes do not overlap: the
 * explosive card yields false from TryCreateAttack, and only that card can yield a gift.
 */
using System;
using Raid.Gameplay.BloodCrystals;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Explosions;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Player
{
    /// <summary>
    /// RunCard-интеграция атаки dash на сущность игрока. Карты читаются только по
    /// явным Dash-слотам, параметры резолвятся в чистые срезы; геймплейные иерархии
    /// не мутируются.
    /// </summary>
    public sealed class PlayerDashRunCardRules
    {
        /// <summary>
        /// Fixed effect id shared by every weakness effect built here, so all of them carry the
        /// same id.
        /// </summary>
        private static readonly CreatureEffectId WeaknessEffectId =
            new CreatureEffectId(
                new Guid("8f30b907-80fb-43e0-95a3-62c2e021b19f"));

        /// <summary>
        /// The Dash slot is read from this state on every call rather than cached here.
        /// </summary>
        private readonly PlayerRunProgressionState _progressionState;
        private readonly RunCardCatalog _cardCatalog;

        /// <summary>Создает правила dash для одного состояния игрока и каталога карт.</summary>
        public PlayerDashRunCardRules(
            PlayerRunProgressionState progressionState,
            RunCardCatalog cardCatalog)
        {
            _progressionState =
                progressionState ?? throw new ArgumentNullException(nameof(progressionState));
            _cardCatalog =
                cardCatalog ?? throw new ArgumentNullException(nameof(cardCatalog));
        }

        /// <summary>
        /// Создает attack для экипированной карты Dash. DashDamage дает урон,
        /// DashWeakness — атаку нулевого урона с эффектом слабости. Без карты и для
        /// прочих карт возвращается false; Explosive отдает срез в
        /// <see cref="TryCreateExplosiveGift"/>.
        /// </summary>
        public bool TryCreateAttack(
            CreatureAttackId attackId,
            EntityId sourceEntityId,
            CreatureEffectiveStats effectiveStats,
            out CreatureAttackPayload attack)
        {
            // Inputs are validated before the slot lookup, so bad ids throw even when no card is
            // equipped.
            EnsureInput(attackId, sourceEntityId, effectiveStats);

            if (!_progressionState.TryGetCard(RunCardSlot.Dash, out RunCardId cardId))
            {
                attack = default;
                return false;
            }

            // Any card in the slot is looked up before its id is compared. Ids other than
            // DashDamage and DashWeakness, including the explosive card, then return false.
            RunCardDefinition card = _cardCatalog.Get(cardId);
            if (cardId == RunCardIds.DashDamage)
            {
                attack = CreateDamageAttack(attackId, sourceEntityId, effectiveStats, card);
                return true;
            }

            if (cardId == RunCardIds.DashWeakness)
            {
                attack = CreateWeaknessAttack(attackId, sourceEntityId, card);
                return true;
            }

            attack = default;
            return false;
        }

        /// <summary>
        /// Пытается создать взрывной подарок из экипированной explosive-gift карты
        /// Dash. Шанс резолвится детерминированно по id атаки dash.
        /// </summary>
        public bool TryCreateExplosiveGift(
            CreatureAttackId dashAttackId,
            EntityId sourceEntityId,
            CreatureEffectiveStats effectiveStats,
            out PlayerDashExplosiveGiftSnapshot explosiveGift)
        {
            EnsureInput(dashAttackId, sourceEntityId, effectiveStats);

            if (!_progressionState.TryGetCard(RunCardSlot.Dash, out RunCardId cardId) ||
                cardId != RunCardIds.DashExplosiveGift)
            {
                explosiveGift = default;
                return false;
            }

            RunCardDefinition card = _cardCatalog.Get(cardId);
            // Chance must lie in [0, 1]. The gift is made only when the roll drawn from the dash
            // attack id and card id is below it; chance 0.25 with a roll of 0.3 gives no gift.
            float chance = GetRequiredParameter(card, RunCardParameterIds.Chance);
            EnsureUnitInterval(chance, card, RunCardParameterIds.Chance);
            if (RunChanceResolver.Resolve01(dashAttackId, cardId) >= chance)
            {
                explosiveGift = default;
                return false;
            }

            // The remaining parameters are read and validated only after a successful roll.
            float damage = GetRequiredParameter(card, RunCardParameterIds.Damage);
            float radius = GetRequiredParameter(card, RunCardParameterIds.Radius);
            float fuseDuration = GetRequiredParameter(card, RunCardParameterIds.FuseDuration);
            float knockback =
                GetRequiredParameter(card, RunCardParameterIds.KnockbackVelocity);
            EnsureNonNegativeFinite(damage, card, RunCardParameterIds.Damage);
            EnsurePositiveFinite(radius, card, RunCardParameterIds.Radius);
            EnsurePositiveFinite(fuseDuration, card, RunCardParameterIds.FuseDuration);
            EnsureNonNegativeFinite(
                knockback,
                card,
                RunCardParameterIds.KnockbackVelocity);

            // Damage is scaled by the general damage multiplier: 20 with a multiplier of 1.5 gives
            // 30. The product is checked again because it can still come out NaN or infinite, for
            // example from overflow.
            float scaledDamage = damage * effectiveStats.GeneralDamageMultiplier;
            if (float.IsNaN(scaledDamage) || float.IsInfinity(scaledDamage))
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{card.Id}' " +
                    "сформировала некорректный explosive gift damage.");
            }

            // The area attack reuses the dash attack id with its channel switched to
            // ExplosionArea, tying the explosion to the dash that produced it. Knockback comes
            // from the card, whereas the contact damage attack uses none.
            var areaAttack = new CreatureAttackPayload(
                dashAttackId.WithChannel(CreatureAttackChannel.ExplosionArea),
                sourceEntityId,
                CreatureFaction.Player,
                scaledDamage,
                baseKnockbackVelocity: knockback,
                bloodCrystalDrop: default,
                damagePolicy: CreatureDamagePolicy.Standard);
            explosiveGift = new PlayerDashExplosiveGiftSnapshot(
                areaAttack,
                new ExplosiveAreaHitDefinition(radius),
                fuseDuration);
            return true;
        }

        private static CreatureAttackPayload CreateDamageAttack(
            CreatureAttackId attackId,
            EntityId sourceEntityId,
            CreatureEffectiveStats effectiveStats,
            RunCardDefinition card)
        {
            // Damage 0 passes validation and yields a zero-damage attack.
            float damage = GetRequiredParameter(card, RunCardParameterIds.Damage);
            EnsureNonNegativeFinite(damage, card, RunCardParameterIds.Damage);
            // Same scaling as the gift. Example: 8 with a multiplier of 2 gives 16.
            float exactDamage = damage * effectiveStats.GeneralDamageMultiplier;
            if (float.IsNaN(exactDamage) || float.IsInfinity(exactDamage))
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{card.Id}' " +
                    "сформировала некорректный dash damage.");
            }

            return new CreatureAttackPayload(
                attackId,
                sourceEntityId,
                CreatureFaction.Player,
                exactDamage,
                baseKnockbackVelocity: 0f,
                bloodCrystalDrop: default,
                damagePolicy: CreatureDamagePolicy.Standard);
        }

        private static CreatureAttackPayload CreateWeaknessAttack(
            CreatureAttackId attackId,
            EntityId sourceEntityId,
            RunCardDefinition card)
        {
            float duration = GetRequiredParameter(card, RunCardParameterIds.Duration);
            float damageTakenBonus =
                GetRequiredParameter(card, RunCardParameterIds.DamageTakenBonus);
            // Duration must be positive, while a bonus of 0 passes validation.
            EnsurePositiveFinite(duration, card, RunCardParameterIds.Duration);
            EnsureNonNegativeFinite(
                damageTakenBonus,
                card,
                RunCardParameterIds.DamageTakenBonus);

            // One effect definition is built per attack. It refreshes duration when stacked,
            // allows at most one stack, resets on scene change and carries a single PercentAdd
            // modifier on DamageTakenMultiplier with the card's bonus.
            var effect = new CreatureEffectDefinition(
                WeaknessEffectId,
                duration,
                CreatureEffectStackingPolicy.RefreshDuration,
                maximumStacks: 1,
                CreatureEffectPersistencePolicy.ResetOnSceneChange,
                new[]
                {
                    new CreatureStatModifier(
                        CreatureStatId.DamageTakenMultiplier,
                        CreatureStatModifierMode.PercentAdd,
                        damageTakenBonus),
                });

            // The attack deals no damage and no knockback; its only payload is the applied effect.
            return new CreatureAttackPayload(
                attackId,
                sourceEntityId,
                CreatureFaction.Player,
                outgoingDamage: 0f,
                baseKnockbackVelocity: 0f,
                bloodCrystalDrop: default,
                damagePolicy: CreatureDamagePolicy.Standard,
                appliedEffect: effect);
        }

        private static float GetRequiredParameter(
            RunCardDefinition card,
            RunCardParameterId parameterId)
        {
            // A missing parameter is a configuration error, so this throws rather than falling
            // back to a default.
            if (!card.TryGetParameter(parameterId, out float value))
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{card.Id}' " +
                    $"не содержит обязательный параметр '{parameterId}'.");
            }

            return value;
        }

        /// <summary>
        /// Shared input guard. These are caller errors and throw ArgumentException, unlike the card
        /// checks below, which throw InvalidOperationException.
        /// </summary>
        private static void EnsureInput(
            CreatureAttackId attackId,
            EntityId sourceEntityId,
            CreatureEffectiveStats effectiveStats)
        {
            if (!attackId.IsInitialized)
            {
                throw new ArgumentException(
                    "Attack Id должен быть инициализирован.",
                    nameof(attackId));
            }

            if (!sourceEntityId.IsInitialized)
            {
                throw new ArgumentException(
                    "Source Entity Id должен быть инициализирован.",
                    nameof(sourceEntityId));
            }

            if (!effectiveStats.IsInitialized)
            {
                throw new ArgumentException(
                    "Effective stats должны быть инициализированы.",
                    nameof(effectiveStats));
            }
        }

        /// <summary>
        /// Both ends are accepted, so chance 0 and chance 1 are valid values.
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
                    $"Run-карточка '{card.Id}' содержит некорректный параметр " +
                    $"'{parameterId}'.");
            }
        }

        /// <summary>
        /// Used for duration, radius and fuse time, where zero is rejected as well as NaN, infinity
        /// and negatives.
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
                    $"Run-карточка '{card.Id}' содержит некорректный параметр " +
                    $"'{parameterId}'.");
            }
        }

        /// <summary>
        /// Used for damage, knockback and the weakness bonus, where zero is allowed.
        /// </summary>
        private static void EnsureNonNegativeFinite(
            float value,
            RunCardDefinition card,
            RunCardParameterId parameterId)
        {
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value < 0f)
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{card.Id}' содержит некорректный параметр " +
                    $"'{parameterId}'.");
            }
        }

        /// <summary>
        /// Возвращает число кристаллов крови, которое нужно выдать за одну цель после
        /// подтвержденного прямого попадания dash с экипированной картой DashDamage.
        /// </summary>
        /// <returns>
        /// Положительное целое значение параметра BloodGain для DashDamage; 0 иначе.
        /// </returns>
        public int ResolveDirectBloodGainPerTarget()
        {
            // Only the DashDamage card grants blood; an empty slot or any other card returns 0
            // without reading the catalog.
            if (!_progressionState.TryGetCard(
                    RunCardSlot.Dash,
                    out RunCardId cardId) ||
                cardId != RunCardIds.DashDamage)
            {
                return 0;
            }

            RunCardDefinition card = _cardCatalog.Get(cardId);
            // BloodGain is required on DashDamage, so a missing or invalid value throws rather
            // than returning 0.
            return ResolvePositiveIntegerParameter(
                GetRequiredParameter(card, RunCardParameterIds.BloodGain),
                card,
                RunCardParameterIds.BloodGain);
        }

        // Дельта крови — положительное целое число, хранящееся в float. Дробное,
        // отрицательное или выходящее за пределы int значение — ошибка конфигурации
        // карты.
        private static int ResolvePositiveIntegerParameter(
            float value,
            RunCardDefinition card,
            RunCardParameterId parameterId)
        {
            // Example: 3.0 returns 3, while 2.5 fails the truncation comparison and 0 fails the
            // positivity test.
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value <= 0f ||
                value > int.MaxValue ||
                value != (float)Math.Truncate(value))
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{card.Id}' " +
                    "содержит некорректный целочисленный " +
                    $"параметр '{parameterId}'.");
            }

            return (int)value;
        }
    }
}
