/*
 * Builds a lookup from card id to presentation data (the icon plus title and description
 * localization keys) out of a catalog asset. Construction fails fast on a null entry or a repeated
 * id. Get returns the definition for an id and throws if the catalog never contained that id.
 */
namespace Raid.UI.MetaProgression
{
    using System;
    using System.Collections.Generic;
    using Raid.Content.Gameplay.MetaProgression;
    using Raid.Core.MetaProgression;

    public sealed class MetaCardPresentationCatalog
    {
        private readonly Dictionary<MetaCardId, MetaCardPresentationDefinition> _definitions;

        public MetaCardPresentationCatalog(MetaCardCatalogSO source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Capacity equals the entry count, because each entry adds exactly one key or the
            // constructor throws.
            _definitions = new Dictionary<
                MetaCardId,
                MetaCardPresentationDefinition>(source.Cards.Count);

            for (int index = 0; index < source.Cards.Count; index++)
            {
                MetaCardDefinitionSO card = source.Cards[index];

                if (card == null)
                {
                    throw new InvalidOperationException(
                        "Meta Card Catalog содержит пустую карточку.");
                }

                MetaCardId cardId = new(card.CardId);
                MetaCardPresentationDefinition definition = new(
                    cardId,
                    card.Icon,
                    card.TitleLocalizationKey,
                    card.DescriptionLocalizationKey);

                // TryAdd rejects a second entry with the same id instead of overwriting the first
                // one.
                if (!_definitions.TryAdd(cardId, definition))
                {
                    throw new InvalidOperationException(
                        $"Presentation Meta-карточки '{cardId}' " +
                        "зарегистрирован повторно.");
                }
            }
        }

        public MetaCardPresentationDefinition Get(MetaCardId cardId)
        {
            if (!_definitions.TryGetValue(cardId, out MetaCardPresentationDefinition definition))
            {
                // An unknown id throws instead of returning a default definition.
                throw new KeyNotFoundException(
                    $"Presentation Meta-карточки '{cardId}' отсутствует.");
            }

            return definition;
        }
    }
}
