using System;
using Raid.Core.MetaProgression;
using UnityEngine;

namespace Raid.UI.MetaProgression
{
    /// <summary>
    /// Presentation definition for a meta card.
    /// Contains the id, Unity Sprite icon and Localization keys for a card UI entry.
    /// </summary>
    public readonly struct MetaCardPresentationDefinition
    {
        /// <summary>
        /// Initializes a new presentation definition.
        /// </summary>
        /// <param name="id">Initialized meta card identifier. It cannot be empty.</param>
        /// <param name="icon">Card icon.</param>
        /// <param name="titleLocalizationKey">Localization title key.</param>
        /// <param name="descriptionLocalizationKey">Localization description key.</param>
        public MetaCardPresentationDefinition(
            MetaCardId id,
            Sprite icon,
            string titleLocalizationKey,
            string descriptionLocalizationKey)
        {
            // Rejecting an uninitialized id here means every constructed definition carries a
            // usable card id.
            if (!id.IsInitialized)
            {
                throw new ArgumentException(
                    "Meta Card Id должен быть инициализирован.",
                    nameof(id));
            }

            Id = id;
            Icon = icon;
            // Null becomes an empty string and surrounding whitespace is dropped, so callers can
            // look the key up without null checks or stray spaces.
            TitleLocalizationKey = titleLocalizationKey?.Trim() ?? string.Empty;
            // Same normalization as the title key: "  card.desc " is stored as "card.desc".
            DescriptionLocalizationKey = descriptionLocalizationKey?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Stable card identifier.
        /// </summary>
        public MetaCardId Id { get; }

        /// <summary>
        /// Unity Sprite card icon.
        /// </summary>
        public Sprite Icon { get; }

        /// <summary>
        /// Localization key title.
        /// </summary>
        public string TitleLocalizationKey { get; }

        /// <summary>
        /// Localization key description.
        /// </summary>
        public string DescriptionLocalizationKey { get; }
    }
}
