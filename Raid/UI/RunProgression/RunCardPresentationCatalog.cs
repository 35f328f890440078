/*
 * Builds a lookup from run card ids to presentation data once, from the authored catalog, so UI
 * code can turn an id into a sprite and localization keys. The constructor walks every authored
 * card, wraps it in a RunCardPresentationDefinition, and rejects null entries and repeated ids.
 * Get then only reads the dictionary and throws when an id has no entry.
 */
using System;
using System.Collections.Generic;
using Raid.Content.Gameplay.RunProgression;
using Raid.Gameplay.RunProgression;
using UnityEngine;

namespace Raid.UI.RunProgression;

/// <summary>
/// Статический presentation-индекс дефиниций для authoritative Run Card Id,
/// построенный из authored каталога карточек. <see cref="RunCardPresentationDefinition"/>
/// остается презентационным view-model.
/// </summary>
public sealed class RunCardPresentationCatalog
{
    /// <summary>
    /// Filled only in the constructor and never changed afterwards.
    /// </summary>
    private readonly Dictionary<RunCardId, RunCardPresentationDefinition> _definitions;

    public RunCardPresentationCatalog(RunCardCatalogSO source)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // The capacity is set to the card count, so filling the dictionary never needs to grow it.
        _definitions = new Dictionary<RunCardId, RunCardPresentationDefinition>(
            source.Cards.Count);
        for (int i = 0; i < source.Cards.Count; i++)
        {
            RunCardDefinitionSO card = source.Cards[i];
            if (card == null)
            {
                throw new InvalidOperationException(
                    "Run Card Catalog содержит пустую карточку.");
            }

            var id = new RunCardId(
                card.CardId);
            var definition = new RunCardPresentationDefinition(
                id,
                card.Sprite,
                card.TitleLocalizationKey,
                card.DescriptionLocalizationKey);
            // TryAdd returns false when the id is already present, so two cards with the same
            // CardId stop construction instead of one silently replacing the other.
            if (!_definitions.TryAdd(id, definition))
            {
                throw new InvalidOperationException(
                    $"Presentation карточки '{id}' зарегистрирован повторно.");
            }
        }
    }

    public RunCardPresentationDefinition Get(
        RunCardId cardId)
    {
        if (_definitions.TryGetValue(cardId, out RunCardPresentationDefinition definition))
        {
            return definition;
        }

        // A missing id is treated as an error rather than returning a default value, and the
        // KeyNotFoundException names the id.
        throw new KeyNotFoundException(
            $"Presentation карточки '{cardId}' отсутствует.");
    }
}

/// <summary>
/// UI-DTO одной authored карточки: Card Id, sprite и ключи локализации.
/// </summary>
public readonly struct RunCardPresentationDefinition
{
    public RunCardPresentationDefinition(
        RunCardId id,
        Sprite? sprite,
        string titleLocalizationKey,
        string descriptionLocalizationKey)
    {
        if (!id.IsInitialized)
        {
            throw new ArgumentException(
                "Card Id должен быть инициализирован.",
                nameof(id));
        }

        Id = id;
        Sprite = sprite;
        // Keys are trimmed, and null becomes an empty string. For example, " card.title " is
        // stored as "card.title", and a missing key is stored as "".
        TitleLocalizationKey = titleLocalizationKey?.Trim() ?? string.Empty;
        DescriptionLocalizationKey = descriptionLocalizationKey?.Trim() ?? string.Empty;
    }

    public RunCardId Id { get; }

    public Sprite? Sprite { get; }

    public string TitleLocalizationKey { get; }

    public string DescriptionLocalizationKey { get; }
}
