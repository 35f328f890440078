/*
 * Validates and stores one dialogue: its id, title key, end behaviour, an optional completion
 * interaction, the interactions it requires and its ordered lines. All checks run in the
 * constructor, which throws before any property is set, so any instance that exists has passed
 * them. The requirement and line arrays are copied into private arrays. They are exposed only
 * through counts and bounds-checked index getters, so callers cannot change them after
 * construction.
 */
using System;
using System.Collections.Generic;
using Raid.Core.Narrative;

namespace Raid.Gameplay.Narrative
{
    // Immutable-модель намеренно не читает manifest и не отображает UI.
    public sealed class DialogueDefinition
    {
        private readonly NarrativeInteractionId[] _requiredInteractionIds;
        private readonly DialogueLineDefinition[] _lines;

        public DialogueDefinition(
            DialogueId id,
            string titleLocalizationKey,
            DialogueEndBehaviour endBehaviour,
            bool hideAfterCompletion,
            NarrativeInteractionId completionInteractionId,
            NarrativeInteractionId[] requiredInteractionIds,
            DialogueLineDefinition[] lines)
        {
            if (!id.IsInitialized)
            {
                throw new ArgumentException(
                    "Dialogue Id должен быть инициализирован.",
                    nameof(id));
            }

            if (string.IsNullOrWhiteSpace(titleLocalizationKey))
            {
                throw new ArgumentException(
                    "Localization key заголовка dialogue не должен быть пустым.",
                    nameof(titleLocalizationKey));
            }

            // Enum.IsDefined rejects integers cast to DialogueEndBehaviour that match no named
            // member.
            if (!Enum.IsDefined(typeof(DialogueEndBehaviour), endBehaviour))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(endBehaviour),
                    endBehaviour,
                    "Dialogue end behaviour не поддерживается.");
            }

            // Hiding after completion is accepted only together with an initialized completion
            // interaction id; without hiding, the id may stay uninitialized, and
            // HasCompletionInteraction then reports false.
            if (hideAfterCompletion
                && !completionInteractionId.IsInitialized)
            {
                throw new ArgumentException(
                    "Скрываемый после завершения dialogue должен иметь Completion Interaction Id.",
                    nameof(completionInteractionId));
            }

            if (lines == null || lines.Length == 0)
            {
                throw new ArgumentException(
                    "Dialogue должен содержать хотя бы одну реплику.",
                    nameof(lines));
            }

            Id = id;
            // The key is trimmed, so "  intro_title " is stored as "intro_title".
            TitleLocalizationKey = titleLocalizationKey.Trim();
            EndBehaviour = endBehaviour;
            HideAfterCompletion = hideAfterCompletion;
            CompletionInteractionId = completionInteractionId;
            _requiredInteractionIds = CopyRequirements(
                requiredInteractionIds,
                completionInteractionId);
            _lines = CloneLines(lines);
        }

        public DialogueId Id { get; }

        public string TitleLocalizationKey { get; }

        public DialogueEndBehaviour EndBehaviour { get; }

        public bool HideAfterCompletion { get; }

        public NarrativeInteractionId CompletionInteractionId { get; }

        public bool HasCompletionInteraction =>
            CompletionInteractionId.IsInitialized;

        public int RequiredInteractionCount => _requiredInteractionIds.Length;

        public int LineCount => _lines.Length;

        /// <summary>
        /// The unsigned cast turns a negative index into a large value, so one comparison rejects
        /// both ends: with three requirements, -1 becomes 4294967295 and 3 equals the length, and
        /// both throw.
        /// </summary>
        public NarrativeInteractionId GetRequiredInteractionAt(int index)
        {
            if ((uint)index >= (uint)_requiredInteractionIds.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _requiredInteractionIds[index];
        }

        public DialogueLineDefinition GetLineAt(int index)
        {
            if ((uint)index >= (uint)_lines.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _lines[index];
        }

        private static NarrativeInteractionId[] CopyRequirements(
            NarrativeInteractionId[] source,
            NarrativeInteractionId completionInteractionId)
        {
            // A null or empty list yields an empty array, so a dialogue with no requirements
            // reports a count of zero instead of failing.
            if (source == null || source.Length == 0)
            {
                return Array.Empty<NarrativeInteractionId>();
            }

            var result = new NarrativeInteractionId[source.Length];
            var identities = new HashSet<NarrativeInteractionId>();

            for (int index = 0; index < source.Length; index++)
            {
                NarrativeInteractionId interactionId = source[index];

                if (!interactionId.IsInitialized)
                {
                    throw new ArgumentException(
                        "Required Interaction Id должен быть инициализирован.",
                        nameof(source));
                }

                // A dialogue cannot list its own completion interaction among the interactions it
                // requires.
                if (interactionId == completionInteractionId)
                {
                    throw new ArgumentException(
                        "Completion Interaction Id не должен одновременно " +
                        "быть requirement этого dialogue.",
                        nameof(source));
                }

                // HashSet.Add returns false for an id already seen, which rejects a list such as
                // [A, B, A] at its third entry.
                if (!identities.Add(interactionId))
                {
                    throw new ArgumentException(
                        $"Required Interaction Id '{interactionId}' " +
                        "указан повторно.",
                        nameof(source));
                }

                result[index] = interactionId;
            }

            return result;
        }

        /// <summary>
        /// DialogueLineDefinition is a struct, so Array.Copy copies each line's value; replacing an
        /// element of the caller's array afterwards does not change this dialogue.
        /// </summary>
        private static DialogueLineDefinition[] CloneLines(
            DialogueLineDefinition[] source)
        {
            var result = new DialogueLineDefinition[source.Length];
            Array.Copy(source, result, source.Length);
            return result;
        }
    }
}
