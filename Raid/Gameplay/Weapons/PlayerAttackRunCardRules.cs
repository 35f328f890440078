/*
 * Works out how the player's active run cards change an attack: critical hits on shots, laser
 * range, laser tick damage, the unlimited-burst flag, the laser mark effect and Blood on kill.
 * Each method asks the progression state which cards are held and looks up the card's definition
 * in the catalog. It then reads the required float parameters, checks them and returns the changed
 * value. A missing or invalid card parameter throws InvalidOperationException, and bad caller
 * input throws ArgumentOutOfRangeException. The only state that changes is the cached laser mark
 * descriptor, and the laser methods read only the card in the Laser slot.
 */
using System;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Effects;
using Raid.Gameplay.MetaProgression;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Weapons
{
    /// <summary>
    /// Ограниченный resolver эффектов обычных run-карточек игрока.
    /// Он не зависит от Unity и не наносит урон.
    /// </summary>
    public sealed class PlayerAttackRunCardRules
    {
        /// <summary>
        /// Every mark descriptor this class builds carries this one id, so a descriptor rebuilt
        /// after a parameter change still names the same effect.
        /// </summary>
        private static readonly CreatureEffectId LaserMarkEffectId =
            new CreatureEffectId(new System.Guid("5f3bc13a-5c61-43df-91aa-905dad240ce5"));

        /// <summary>
        /// The progression state is queried on every call rather than copied, so a card gained or
        /// lost mid-run affects the next resolve.
        /// </summary>
        private readonly PlayerRunProgressionState _progressionState;
        private readonly RunCardCatalog _cardCatalog;
        private readonly PlayerWeaponMetaProgressionRules _weaponMetaProgressionRules;
        private CreatureEffectDefinition _cachedLaserMarkEffect;
        /// <summary>
        /// -1 lies outside both checked ranges (duration &gt; 0, bonus &gt;= 0), so it can never
        /// equal a fresh parameter; the null check on the descriptor also covers the first call.
        /// </summary>
        private float _cachedLaserMarkDuration = -1f;
        private float _cachedLaserMarkDamageTakenBonus = -1f;

        /// <param name="progressionState">Текущая run-колода.</param>
        /// <param name="cardCatalog">Каталог runtime-описаний.</param>
        /// <param name="weaponMetaProgressionRules">Resolver постоянного развития оружия.</param>
        public PlayerAttackRunCardRules(
            PlayerRunProgressionState progressionState,
            RunCardCatalog cardCatalog,
            PlayerWeaponMetaProgressionRules weaponMetaProgressionRules)
        {
            _progressionState = progressionState ?? throw new ArgumentNullException(nameof(progressionState));
            _cardCatalog = cardCatalog ?? throw new ArgumentNullException(nameof(cardCatalog));
            _weaponMetaProgressionRules = weaponMetaProgressionRules
                ?? throw new ArgumentNullException(nameof(weaponMetaProgressionRules));
        }

        internal PlayerWeaponMetaProgressionRules WeaponMetaProgressionRules => _weaponMetaProgressionRules;

        /// <summary>
        /// Разрешает урон одного выстрела без побочных эффектов.
        /// </summary>
        /// <param name="attackId">Идентификатор attack для детерминированного chance.</param>
        /// <param name="outgoingDamage">Базовый урон после gameplay-правил оружия.</param>
        public PlayerAttackRunCardResolution Resolve(CreatureAttackId attackId, float outgoingDamage)
        {
            // Input is checked before any card lookup, so invalid damage throws even when no
            // critical card is held.
            EnsureOutgoingDamage(outgoingDamage);

            // Without the UtilityCritical card, damage passes through unchanged and is marked
            // non-critical.
            if (!_progressionState.HasCard(RunCardIds.UtilityCritical))
            {
                return CreateNormal(outgoingDamage);
            }

            RunCardDefinition card = _cardCatalog.Get(RunCardIds.UtilityCritical);
            // Both parameters must exist and be valid before the roll, so a misconfigured card
            // throws even on shots that would not have been critical.
            float chance = GetRequiredParameter(card, RunCardParameterIds.Chance);
            float damageMultiplier = GetRequiredParameter(card, RunCardParameterIds.DamageMultiplier);

            EnsureChance(chance, card.Id);
            EnsurePositiveFinite(damageMultiplier, card.Id, RunCardParameterIds.DamageMultiplier);

            // The roll is derived from the attack id and the card id, per the attackId parameter's
            // deterministic-chance note.
            float roll = RunChanceResolver.Resolve01(attackId, card.Id);
            // A critical hit needs roll < chance: with chance 0.25, a roll of 0.1 is critical and
            // a roll of 0.25 is not.
            if (roll >= chance)
            {
                return CreateNormal(outgoingDamage);
            }

            // For example, 40 damage with multiplier 2.5 gives 100; a very large finite product
            // can overflow float to infinity, which the next check rejects.
            float criticalDamage = outgoingDamage * damageMultiplier;
            if (float.IsNaN(criticalDamage) || float.IsInfinity(criticalDamage))
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{card.Id}' сформировала неконечный critical damage.");
            }

            // Both factors are non-negative, so the struct's own non-negative check passes here.
            return new PlayerAttackRunCardResolution(criticalDamage, true);
        }

        /// <summary>
        /// Разрешает максимальную дальность луча лазера для текущего выстрела.
        /// </summary>
        /// <param name="baseMaxDistance">Базовая дальность оружия до run-карточек.</param>
        public float ResolveLaserMaxDistance(float baseMaxDistance)
        {
            // Range must be strictly positive, unlike damage, which may be zero.
            EnsurePositiveFinite(baseMaxDistance, nameof(baseMaxDistance));

            if (!TryGetActiveLaserCard(out RunCardId cardId, out RunCardDefinition card))
            {
                return baseMaxDistance;
            }

            // Any other laser card leaves range unchanged; only LaserLongRange scales it.
            if (cardId != RunCardIds.LaserLongRange)
            {
                return baseMaxDistance;
            }

            float multiplier = GetRequiredParameter(card, RunCardParameterIds.DistanceMultiplier);
            EnsurePositiveFinite(multiplier, card.Id, RunCardParameterIds.DistanceMultiplier);

            // For example, range 20 with multiplier 1.5 gives 30. The string overload reports
            // overflow as ArgumentOutOfRangeException named "maxDistance" rather than as a card
            // error.
            float modifiedDistance = baseMaxDistance * multiplier;
            EnsurePositiveFinite(modifiedDistance, "maxDistance");
            return modifiedDistance;
        }

        /// <summary>
        /// Разрешает урон одного периодического тика лазера.
        /// </summary>
        /// <param name="baseDamagePerTick">Базовый урон тика до run-карточек.</param>
        public float ResolveLaserDamagePerTick(float baseDamagePerTick)
        {
            // Zero tick damage is allowed and stays zero after any multiplier.
            EnsureOutgoingDamage(baseDamagePerTick);

            if (!TryGetActiveLaserCard(out RunCardId cardId, out RunCardDefinition card))
            {
                return baseDamagePerTick;
            }

            // Only LaserLastBreath multiplies tick damage; the same card also makes
            // IsLaserBurstUnlimited return true.
            if (cardId != RunCardIds.LaserLastBreath)
            {
                return baseDamagePerTick;
            }

            float multiplier = GetRequiredParameter(card, RunCardParameterIds.DamageMultiplier);
            EnsurePositiveFinite(multiplier, card.Id, RunCardParameterIds.DamageMultiplier);

            // This guards against float overflow when a large base value is multiplied.
            float modifiedDamage = baseDamagePerTick * multiplier;
            if (float.IsNaN(modifiedDamage) || float.IsInfinity(modifiedDamage))
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{card.Id}' сформировала неконечный Laser damage.");
            }

            return modifiedDamage;
        }

        /// <summary>
        /// Проверяет, отменяет ли активная Laser-карточка лимит горячего луча.
        /// </summary>
        public bool IsLaserBurstUnlimited()
            => _progressionState.TryGetCard(RunCardSlot.Laser, out RunCardId cardId)
               && cardId == RunCardIds.LaserLastBreath;

        /// <summary>
        /// Разрешает эффект, который будет приложен к первой живой цели лазера.
        /// </summary>
        /// <returns>
        /// <see langword="null"/>, если активная Laser-карточка не применяет
        /// эффекты непосредственно к существам.
        /// </returns>
        public CreatureEffectDefinition ResolveLaserAppliedEffect()
        {
            // Any laser card other than LaserMark, or an empty Laser slot, yields null, and
            // callers must treat that as "apply nothing".
            if (!TryGetActiveLaserCard(out RunCardId cardId, out RunCardDefinition card)
                || cardId != RunCardIds.LaserMark)
            {
                return null;
            }

            float duration = GetRequiredParameter(card, RunCardParameterIds.Duration);
            float damageTakenBonus = GetRequiredParameter(card, RunCardParameterIds.DamageTakenBonus);
            // Duration must be positive, but the bonus may be 0, which builds a mark with a 0
            // percent modifier.
            EnsurePositiveFinite(duration, card.Id, RunCardParameterIds.Duration);
            EnsureNonNegativeFinite(damageTakenBonus, card.Id, RunCardParameterIds.DamageTakenBonus);

            // Кешируем неподвижный дескриптор, пока активная карточка и её
            // параметры остаются неизменными.
            if (_cachedLaserMarkEffect != null
                && _cachedLaserMarkDuration.Equals(duration)
                && _cachedLaserMarkDamageTakenBonus.Equals(damageTakenBonus))
            {
                // Returns the same instance on repeated calls, so callers get reference-equal
                // descriptors until duration or bonus changes. The comparison is exact, which is
                // sound because NaN was rejected above.
                return _cachedLaserMarkEffect;
            }

            // Marks refresh instead of stacking, because maximumStacks is 1, and they are cleared on
            // scene change. The bonus is applied as a percent added to ranged damage taken.
            _cachedLaserMarkEffect = new CreatureEffectDefinition(
                LaserMarkEffectId,
                duration,
                CreatureEffectStackingPolicy.RefreshDuration,
                maximumStacks: 1,
                persistencePolicy: CreatureEffectPersistencePolicy.ResetOnSceneChange,
                modifiers: new[]
                {
                    new CreatureStatModifier(
                        CreatureStatId.RangedDamageTakenMultiplier,
                        CreatureStatModifierMode.PercentAdd,
                        damageTakenBonus)
                });
            // Stored only after the new descriptor is built, so the key always describes the
            // cached instance; changing duration from 3 to 4, for example, builds a new
            // descriptor.
            _cachedLaserMarkDuration = duration;
            _cachedLaserMarkDamageTakenBonus = damageTakenBonus;

            return _cachedLaserMarkEffect;
        }

        /// <summary>
        /// Разрешает Blood, который будет начислен после подтверждённого убийства.
        /// </summary>
        /// <returns>Количество красного Blood; <c>0</c>, если карточка не активна.</returns>
        public int ResolveBloodGainOnKill()
        {
            // Without UtilityExecution, no Blood is granted on kill.
            if (!_progressionState.HasCard(RunCardIds.UtilityExecution))
            {
                return 0;
            }

            RunCardDefinition card = _cardCatalog.Get(RunCardIds.UtilityExecution);
            float value = GetRequiredParameter(card, RunCardParameterIds.BloodGainOnKill);
            // The catalog stores the amount as a float, so it must be a whole positive number
            // before it becomes an int.
            return ResolvePositiveIntegerParameter(
                value,
                card.Id,
                RunCardParameterIds.BloodGainOnKill);
        }

        private static int ResolvePositiveIntegerParameter(
            float value,
            RunCardId cardId,
            RunCardParameterId parameterId)
        {
            // For example, 5.0 returns 5, while 2.5, 0 and negative values all throw.
            if (float.IsNaN(value)
                || float.IsInfinity(value)
                || value <= 0f
                || value > int.MaxValue
                || value != (float)Math.Truncate(value))
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{cardId}' содержит некорректный целочисленный " +
                    $"параметр '{parameterId}'.");
            }

            return (int)value;
        }

        /// <summary>
        /// Returns the definition of whatever card fills the Laser slot; each caller then checks
        /// the id to decide whether that card affects it.
        /// </summary>
        private bool TryGetActiveLaserCard(out RunCardId cardId, out RunCardDefinition card)
        {
            if (!_progressionState.TryGetCard(RunCardSlot.Laser, out cardId))
            {
                card = null;
                return false;
            }

            card = _cardCatalog.Get(cardId);
            return true;
        }

        private static PlayerAttackRunCardResolution CreateNormal(float outgoingDamage)
            => new PlayerAttackRunCardResolution(outgoingDamage, false);

        /// <summary>
        /// A missing parameter is a card configuration error, so it throws
        /// InvalidOperationException naming both the card and the parameter.
        /// </summary>
        private static float GetRequiredParameter(
            RunCardDefinition card,
            RunCardParameterId parameterId)
        {
            if (!card.TryGetParameter(parameterId, out float value))
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{card.Id}' не содержит обязательный " +
                    $"параметр '{parameterId}'.");
            }

            return value;
        }

        /// <summary>
        /// Both bounds are inclusive: 0 and 1 are accepted, while NaN and infinity are rejected.
        /// </summary>
        private static void EnsureChance(float value, RunCardId cardId)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f || value > 1f)
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{cardId}' содержит chance вне диапазона [0, 1].");
            }
        }

        /// <summary>
        /// This overload is for card parameters and throws InvalidOperationException; the string
        /// overload below is for caller arguments and throws ArgumentOutOfRangeException.
        /// </summary>
        private static void EnsurePositiveFinite(
            float value,
            RunCardId cardId,
            RunCardParameterId parameterId)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f)
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{cardId}' содержит некорректный параметр " +
                    $"'{parameterId}'.");
            }
        }

        /// <summary>
        /// Unlike EnsurePositiveFinite, this allows exactly zero.
        /// </summary>
        private static void EnsureNonNegativeFinite(
            float value,
            RunCardId cardId,
            RunCardParameterId parameterId)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                throw new InvalidOperationException(
                    $"Run-карточка '{cardId}' содержит некорректный параметр " +
                    $"'{parameterId}'.");
            }
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и положительным.");
            }
        }

        /// <summary>
        /// Uses the same rule as the PlayerAttackRunCardResolution constructor (finite, zero
        /// allowed), so bad damage is rejected before any card lookup.
        /// </summary>
        private static void EnsureOutgoingDamage(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    value,
                    "Outgoing damage должен быть конечным и неотрицательным.");
            }
        }
    }
}
