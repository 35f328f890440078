/*
 * Turns an authored Run card catalog asset into a RunCardCatalog. Cards are compiled one by one in
 * list order and then combined with offer settings: the offer count, the laser-and-ranged flag and
 * the reward room ordinals. Each card carries its id, a translated type, a selection weight, a
 * stat modifier set, parameters and effect ids parsed from GUID text. Content errors surface as
 * InvalidOperationException naming the catalog or card, with the original ArgumentException as the
 * inner exception; only a null asset throws ArgumentNullException.
 */
using System;
using Raid.Content.Gameplay.RunProgression;
using Raid.Content.Gameplay.Effects;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Effects;

namespace Raid.Content.Compilation.Gameplay
{
    /// <summary>
    /// Компилятор authoring-каталога Run-карточек в runtime-модель.
    ///
    /// Держит зависимость content-слоя от gameplay без обратной ссылки из gameplay.
    /// </summary>
    public static class RunCardCatalogCompiler
    {
        /// <summary>
        /// Компилирует карточки в порядке авторского каталога.
        /// </summary>
        public static RunCardCatalog Compile(RunCardCatalogSO source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            var sourceCards = source.Cards;
            // Same length and order as the authored list, so the asset's card order is preserved.
            var cards = new RunCardDefinition[sourceCards.Count];

            for (var index = 0; index < sourceCards.Count; index++)
            {
                var sourceCard = sourceCards[index];
                // Stops at the first empty slot and reports its index; no catalog is built from a
                // partly filled array.
                if (sourceCard == null)
                {
                    throw new InvalidOperationException(
                        $"Run Card Catalog '{source.name}' содержит null-карточку " +
                        $"с индексом {index}.");
                }

                // A failure inside CompileCard is already an InvalidOperationException, which this
                // loop does not catch, so it propagates before any catalog is built.
                cards[index] = CompileCard(sourceCard);
            }

            // Offer settings are compiled inside the try, so an ArgumentException from the
            // RunCardOfferSettings constructor is wrapped with the catalog name just like one from
            // RunCardCatalog.
            try
            {
                return new RunCardCatalog(cards, CompileOfferSettings(source));
            }
            catch (ArgumentException exception)
            {
                throw new InvalidOperationException(
                    $"Не удалось скомпилировать Run Card Catalog '{source.name}'.",
                    exception);
            }
        }

        /// <summary>
        /// Copies the three offer fields unchanged; RewardRoomOrdinals is passed on exactly as the
        /// asset returns it.
        /// </summary>
        private static RunCardOfferSettings CompileOfferSettings(RunCardCatalogSO source)
        {
            return new RunCardOfferSettings(
                source.OfferCardCount,
                source.EnsureLaserAndRangedWhileEmpty,
                source.RewardRoomOrdinals);
        }

        /// <summary>
        /// The try covers the id, every conversion helper and the RunCardDefinition constructor.
        /// Any ArgumentException or subclass raised by them, such as an unknown enum value or a bad
        /// effect id, becomes an InvalidOperationException naming this card.
        /// </summary>
        private static RunCardDefinition CompileCard(RunCardDefinitionSO source)
        {
            try
            {
                return new RunCardDefinition(
                    new RunCardId(source.CardId),
                    CompileType(source.Type),
                    source.SelectionWeight,
                    CompileStatModifiers(source),
                    CompileParameters(source),
                    CompileEffectIds(source));
            }
            catch (ArgumentException exception)
            {
                throw new InvalidOperationException(
                    $"Не удалось скомпилировать Run-карточку '{source.name}'.",
                    exception);
            }
        }

        /// <summary>
        /// Maps case by case, so the two enums' numeric values need not match; a type with no case
        /// throws ArgumentOutOfRangeException, which CompileCard wraps.
        /// </summary>
        private static RunCardType CompileType(RunCardTypeAuthoring type)
        {
            return type switch
            {
                RunCardTypeAuthoring.Laser => RunCardType.Laser,
                RunCardTypeAuthoring.Ranged => RunCardType.Ranged,
                RunCardTypeAuthoring.Dash => RunCardType.Dash,
                RunCardTypeAuthoring.Utility => RunCardType.Utility,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(type),
                    type,
                    "Авторский тип Run-карточки не поддерживается.")
            };
        }

        /// <summary>
        /// An empty authoring list yields CreatureStatModifierSet.Empty. Otherwise each entry keeps
        /// its position and value while its stat id and mode are translated.
        /// </summary>
        private static Raid.Gameplay.Stats.CreatureStatModifierSet CompileStatModifiers(RunCardDefinitionSO source)
        {
            var sourceModifiers = source.StatModifiers;
            if (sourceModifiers.Count == 0)
            {
                return Raid.Gameplay.Stats.CreatureStatModifierSet.Empty;
            }

            var modifiers = new Raid.Gameplay.Stats.CreatureStatModifier[sourceModifiers.Count];
            for (var index = 0; index < sourceModifiers.Count; index++)
            {
                var sourceModifier = sourceModifiers[index];
                if (sourceModifier == null)
                {
                    // Thrown as an ArgumentException so that CompileCard's catch wraps it together
                    // with the other card-level errors.
                    throw new ArgumentException(
                        $"Run-карточка '{source.name}' содержит null-модификатор " +
                        $"с индексом {index}.",
                        nameof(source));
                }

                modifiers[index] = new Raid.Gameplay.Stats.CreatureStatModifier(
                    CompileStatId(sourceModifier.StatId),
                    CompileModifierMode(sourceModifier.Mode),
                    sourceModifier.Value);
            }

            return new Raid.Gameplay.Stats.CreatureStatModifierSet(modifiers);
        }

        /// <summary>
        /// Returns Array.Empty when there are no parameters; each parameter id string goes into
        /// RunCardParameterId unchanged, in authored order.
        /// </summary>
        private static RunCardParameter[] CompileParameters(RunCardDefinitionSO source)
        {
            var sourceParameters = source.Parameters;
            if (sourceParameters.Count == 0)
            {
                return Array.Empty<RunCardParameter>();
            }

            var parameters = new RunCardParameter[sourceParameters.Count];
            for (var index = 0; index < sourceParameters.Count; index++)
            {
                var sourceParameter = sourceParameters[index];
                if (sourceParameter == null)
                {
                    throw new ArgumentException(
                        $"Run-карточка '{source.name}' содержит null-параметр " +
                        $"с индексом {index}.",
                        nameof(source));
                }

                parameters[index] = new RunCardParameter(
                    new RunCardParameterId(sourceParameter.ParameterId),
                    sourceParameter.Value);
            }

            return parameters;
        }

        /// <summary>
        /// Converts effect references into CreatureEffectId values in authored order; an empty list
        /// yields Array.Empty.
        /// </summary>
        private static CreatureEffectId[] CompileEffectIds(RunCardDefinitionSO source)
        {
            var sourceEffects = source.Effects;
            if (sourceEffects.Count == 0)
            {
                return Array.Empty<CreatureEffectId>();
            }

            var result = new CreatureEffectId[sourceEffects.Count];

            for (var index = 0; index < sourceEffects.Count; index++)
            {
                var sourceEffect = sourceEffects[index];

                if (sourceEffect == null)
                {
                    throw new ArgumentException(
                        $"Run-карточка '{source.name}' содержит null-эффект " +
                        $"с индексом {index}.",
                        nameof(source));
                }

                // The effect's id text must parse as a GUID and must not equal Guid.Empty; text
                // such as "abc" fails the parse. The message names the effect asset, not the id
                // text.
                if (!Guid.TryParse(sourceEffect.EffectId, out var effectId) ||
                    effectId == Guid.Empty)
                {
                    throw new ArgumentException(
                        $"Run-карточка '{source.name}' ссылается на эффект " +
                        $"'{sourceEffect.name}' с некорректным Effect Id.",
                        nameof(source));
                }

                // Each valid GUID is wrapped unchanged; repeated effect ids within a card are not
                // checked here.
                result[index] = new CreatureEffectId(effectId);
            }

            return result;
        }
        /// <summary>
        /// Maps the twelve authored stat ids case by case; an authored stat with no entry fails the
        /// card instead of falling back to a default.
        /// </summary>
        private static Raid.Gameplay.Stats.CreatureStatId CompileStatId(CreatureStatIdAuthoring statId)
        {
            return statId switch
            {
                CreatureStatIdAuthoring.MaxHealth =>
                    Raid.Gameplay.Stats.CreatureStatId.MaxHealth,
                CreatureStatIdAuthoring.MovementSpeedMultiplier =>
                    Raid.Gameplay.Stats.CreatureStatId.MovementSpeedMultiplier,
                CreatureStatIdAuthoring.GeneralDamageMultiplier =>
                    Raid.Gameplay.Stats.CreatureStatId.GeneralDamageMultiplier,
                CreatureStatIdAuthoring.MeleeDamageMultiplier =>
                    Raid.Gameplay.Stats.CreatureStatId.MeleeDamageMultiplier,
                CreatureStatIdAuthoring.RangedDamageMultiplier =>
                    Raid.Gameplay.Stats.CreatureStatId.RangedDamageMultiplier,
                CreatureStatIdAuthoring.InvulnerabilityDuration =>
                    Raid.Gameplay.Stats.CreatureStatId.InvulnerabilityDuration,
                CreatureStatIdAuthoring.KnockbackResistance =>
                    Raid.Gameplay.Stats.CreatureStatId.KnockbackResistance,
                CreatureStatIdAuthoring.DashDistanceMultiplier =>
                    Raid.Gameplay.Stats.CreatureStatId.DashDistanceMultiplier,
                CreatureStatIdAuthoring.HitReactionResistance =>
                    Raid.Gameplay.Stats.CreatureStatId.HitReactionResistance,
                CreatureStatIdAuthoring.DodgeChance =>
                    Raid.Gameplay.Stats.CreatureStatId.DodgeChance,
                CreatureStatIdAuthoring.ExtraBloodCrystalDropsOnKill =>
                    Raid.Gameplay.Stats.CreatureStatId.ExtraBloodCrystalDropsOnKill,
                CreatureStatIdAuthoring.KillShieldDuration =>
                    Raid.Gameplay.Stats.CreatureStatId.KillShieldDuration,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(statId),
                    statId,
                    "Авторский stat id Run-карточки не поддерживается.")
            };
        }

        /// <summary>
        /// Maps the three modes, Flat, Multiplier and PercentAdd, each to the runtime mode of the
        /// same name; any other value throws ArgumentOutOfRangeException.
        /// </summary>
        private static Raid.Gameplay.Stats.CreatureStatModifierMode CompileModifierMode(
            Raid.Content.Gameplay.Effects.CreatureStatModifierModeAuthoring mode)
        {
            return mode switch
            {
                Raid.Content.Gameplay.Effects.CreatureStatModifierModeAuthoring.Flat =>
                    Raid.Gameplay.Stats.CreatureStatModifierMode.Flat,
                Raid.Content.Gameplay.Effects.CreatureStatModifierModeAuthoring.Multiplier =>
                    Raid.Gameplay.Stats.CreatureStatModifierMode.Multiplier,
                Raid.Content.Gameplay.Effects.CreatureStatModifierModeAuthoring.PercentAdd =>
                    Raid.Gameplay.Stats.CreatureStatModifierMode.PercentAdd,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(mode),
                    mode,
                    "Авторский режим модификатора Run-карточки не поддерживается.")
            };
        }
    }
}
