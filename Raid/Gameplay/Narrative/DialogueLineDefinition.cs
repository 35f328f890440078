/*
 * Holds one dialogue line as a required, trimmed text localization key and an optional speaker
 * key.
 */
using System;

namespace Raid.Gameplay.Narrative
{
    public readonly struct DialogueLineDefinition
    {
        public DialogueLineDefinition(
            string textLocalizationKey,
            string speakerLocalizationKey)
        {
            if (string.IsNullOrWhiteSpace(textLocalizationKey))
            {
                throw new ArgumentException(
                    "Localization key текста реплики не должен быть пустым.",
                    nameof(textLocalizationKey));
            }

            TextLocalizationKey = textLocalizationKey.Trim();
            // A null speaker becomes an empty string, so after this constructor the property is
            // not null and HasSpeaker reports false; " guard " is stored as "guard".
            SpeakerLocalizationKey =
                speakerLocalizationKey?.Trim() ?? string.Empty;
        }

        public string TextLocalizationKey { get; }

        public string SpeakerLocalizationKey { get; }

        public bool HasSpeaker =>
            !string.IsNullOrWhiteSpace(SpeakerLocalizationKey);
    }
}
