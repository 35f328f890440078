/*
 * Builds a lookup from dialogue ids to their definitions once, at construction, and afterwards
 * only reads it. The constructor rejects a null or empty array, null entries and repeated ids, so
 * a finished catalog holds each id at most once. Get throws for an uninitialized or unknown id,
 * while TryGet reports both cases as false with a null definition.
 */
using System;
using System.Collections.Generic;
using Raid.Core.Narrative;

namespace Raid.Gameplay.Narrative
{
    // Каталог разыменовывает только инициализированный DialogueId и
    // не изменяет persisted-состояние.
    public sealed class DialogueCatalog
    {
        /// <summary>
        /// Holds the definition instances the caller passed in, but not the array itself, so later
        /// changes to that array do not reach the catalog.
        /// </summary>
        private readonly Dictionary<DialogueId, DialogueDefinition> _definitions;

        public DialogueCatalog(DialogueDefinition[] definitions)
        {
            if (definitions == null || definitions.Length == 0)
            {
                throw new ArgumentException(
                    "Dialogue catalog должен содержать хотя бы одно определение.",
                    nameof(definitions));
            }

            // The dictionary is sized to the input length, which is the final count when no id
            // repeats.
            _definitions = new Dictionary<DialogueId, DialogueDefinition>(
                definitions.Length);

            for (int index = 0; index < definitions.Length; index++)
            {
                DialogueDefinition definition = definitions[index];

                if (definition == null)
                {
                    throw new ArgumentException(
                        "Dialogue catalog не должен содержать null-определения.",
                        nameof(definitions));
                }

                // TryAdd returns false for a repeated Id and leaves the first entry in place; the
                // constructor then throws, so no catalog is produced.
                if (!_definitions.TryAdd(definition.Id, definition))
                {
                    throw new ArgumentException(
                        $"Dialogue Id '{definition.Id}' " +
                        "указан повторно.",
                        nameof(definitions));
                }
            }
        }

        public DialogueDefinition Get(DialogueId id)
        {
            if (!id.IsInitialized)
            {
                throw new ArgumentException(
                    "Dialogue Id должен быть инициализирован.",
                    nameof(id));
            }

            if (!TryGet(id, out DialogueDefinition definition))
            {
                throw new KeyNotFoundException(
                    $"Dialogue '{id}' отсутствует " +
                    "в catalog.");
            }

            return definition;
        }

        public bool TryGet(DialogueId id, out DialogueDefinition definition)
        {
            // Uninitialized ids are answered before the lookup; DialogueDefinition never accepts
            // such an id, so none can be stored.
            if (!id.IsInitialized)
            {
                definition = null;
                return false;
            }

            return _definitions.TryGetValue(id, out definition);
        }
    }
}
