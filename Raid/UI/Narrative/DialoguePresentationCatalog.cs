/*
 * Builds a read-only lookup of dialogue presentation data from an authored catalog asset. The
 * constructor converts each authored dialogue into a definition holding per-line portraits,
 * portrait focus, typing speed and debug text, then indexes it by DialogueId. Get and TryGet both
 * read that one dictionary: Get throws for an uninitialized or unknown id, while TryGet returns
 * false. Each definition keeps its own copy of the line array. Each line struct rejects an
 * undefined focus and a typing speed that is not finite and positive.
 */
using System;
using System.Collections.Generic;
using Raid.Content.Gameplay.Narrative;
using Raid.Core.Narrative;
using UnityEngine;

namespace Raid.UI.Narrative
{
    /// <summary>
    /// Готовит визуальные данные для диалогов из Content SO.
    /// Не содержит ссылок на Session, Flow или Application runtime state.
    /// </summary>
    public sealed class DialoguePresentationCatalog
    {
        /// <summary>
        /// Filled once in the constructor and only read afterwards; keys are built from each
        /// authored dialogue's Id.
        /// </summary>
        private readonly Dictionary<DialogueId, DialoguePresentationDefinition> _definitions;

        public DialoguePresentationCatalog(DialogueCatalogSO source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Validation is called before Dialogues is read and before any conversion starts.
            source.ValidateConfiguration();

            var authoredDialogues = source.Dialogues;
            // Capacity equals the number of authored dialogues, since each one adds at most one
            // entry.
            _definitions = new Dictionary<DialogueId, DialoguePresentationDefinition>(
                authoredDialogues.Length);

            for (var dialogueIndex = 0; dialogueIndex < authoredDialogues.Length; dialogueIndex++)
            {
                var authoredDialogue = authoredDialogues[dialogueIndex];
                var dialogueId = new DialogueId(authoredDialogue.Id);
                var definition = CreateDefinition(dialogueId, authoredDialogue);

                // A second dialogue with an equal id is rejected, and the exception aborts
                // construction, so no partly filled catalog is returned.
                if (!_definitions.TryAdd(dialogueId, definition))
                {
                    throw new InvalidOperationException(
                        $"Presentation диалога '{dialogueId}' зарегистрирован повторно.");
                }
            }
        }

        public DialoguePresentationDefinition Get(DialogueId dialogueId)
        {
            // An uninitialized id is checked first so that it gives an ArgumentException rather
            // than a KeyNotFoundException. This separates a caller error from missing content.
            if (!dialogueId.IsInitialized)
            {
                throw new ArgumentException(
                    "Dialogue Id должен быть инициализирован.",
                    nameof(dialogueId));
            }

            if (!TryGet(dialogueId, out var definition))
            {
                throw new KeyNotFoundException(
                    $"Presentation диалога '{dialogueId}' отсутствует.");
            }

            return definition;
        }

        public bool TryGet(
            DialogueId dialogueId,
            out DialoguePresentationDefinition definition)
        {
            // Returns false before the lookup and sets definition to null.
            if (!dialogueId.IsInitialized)
            {
                definition = null;
                return false;
            }

            return _definitions.TryGetValue(dialogueId, out definition);
        }

        private static DialoguePresentationDefinition CreateDefinition(
            DialogueId dialogueId,
            DialogueDefinitionSO source)
        {
            var authoredLines = source.Lines;
            // Line i of the result comes from authored line i, so indices match. An authored
            // dialogue with zero lines makes the DialoguePresentationDefinition constructor throw.
            var lines = new DialogueLinePresentationDefinition[authoredLines.Length];

            for (var lineIndex = 0; lineIndex < authoredLines.Length; lineIndex++)
            {
                var line = authoredLines[lineIndex];

                // The struct constructor validates focus and speed, so a bad authored value throws
                // here, while the catalog is being built.
                lines[lineIndex] = new DialogueLinePresentationDefinition(
                    line.LeftPortrait,
                    line.RightPortrait,
                    ConvertFocus(line.Focus),
                    line.CharactersPerSecond,
                    line.DebugTextPreview);
            }

            return new DialoguePresentationDefinition(
                dialogueId,
                source.DebugTitlePreview,
                lines);
        }

        /// <summary>
        /// Maps each authoring enum member by name instead of casting its number. Any authoring
        /// value not listed here reaches default and throws.
        /// </summary>
        private static DialoguePortraitFocus ConvertFocus(DialoguePortraitFocusAuthoring focus)
        {
            switch (focus)
            {
                case DialoguePortraitFocusAuthoring.None:
                    return DialoguePortraitFocus.None;

                case DialoguePortraitFocusAuthoring.Left:
                    return DialoguePortraitFocus.Left;

                case DialoguePortraitFocusAuthoring.Right:
                    return DialoguePortraitFocus.Right;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(focus),
                        focus,
                        "Portrait Focus не поддерживается.");
            }
        }
    }

    /// <summary>
    /// Presentation snapshot одного диалога.
    /// Массив реплик хранится по индексу Narrative Sequence.
    /// </summary>
    public sealed class DialoguePresentationDefinition
    {
        private readonly DialogueLinePresentationDefinition[] _lines;

        public DialoguePresentationDefinition(
            DialogueId id,
            string debugTitlePreview,
            DialogueLinePresentationDefinition[] lines)
        {
            if (!id.IsInitialized)
            {
                throw new ArgumentException(
                    "Dialogue Id должен быть инициализирован.",
                    nameof(id));
            }

            if (lines == null || lines.Length == 0)
            {
                throw new ArgumentException(
                    "Presentation диалога должен содержать хотя бы одну реплику.",
                    nameof(lines));
            }

            Id = id;
            // A null title becomes an empty string, and surrounding whitespace is trimmed.
            DebugTitlePreview = debugTitlePreview?.Trim() ?? string.Empty;
            // The array is copied, so changes the caller makes to its own array after construction
            // do not affect this dialogue.
            _lines = CloneLines(lines);
        }

        public DialogueId Id { get; }
        public string DebugTitlePreview { get; }
        public int LineCount => _lines.Length;

        public DialogueLinePresentationDefinition GetLineAt(int index)
        {
            // The unsigned cast makes a negative index huge, for example -1 becomes 4294967295.
            // One comparison therefore rejects both negative indices and indices at or past
            // LineCount.
            if ((uint)index >= (uint)_lines.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _lines[index];
        }

        private static DialogueLinePresentationDefinition[] CloneLines(
            DialogueLinePresentationDefinition[] source)
        {
            var result = new DialogueLinePresentationDefinition[source.Length];
            Array.Copy(source, result, source.Length);
            return result;
        }
    }

    /// <summary>
    /// Data for a single line. Either portrait may be null, which the Has properties report.
    /// </summary>
    public readonly struct DialogueLinePresentationDefinition
    {
        public DialogueLinePresentationDefinition(
            Sprite leftPortrait,
            Sprite rightPortrait,
            DialoguePortraitFocus focus,
            float charactersPerSecond,
            string debugTextPreview)
        {
            // Rejects a value cast from an integer that matches no declared DialoguePortraitFocus
            // member.
            if (!Enum.IsDefined(typeof(DialoguePortraitFocus), focus))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(focus),
                    focus,
                    "Portrait Focus не поддерживается.");
            }

            // The NaN check is needed because NaN <= 0f is false, so the last comparison would let
            // NaN through.
            if (float.IsNaN(charactersPerSecond) ||
                float.IsInfinity(charactersPerSecond) ||
                charactersPerSecond <= 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(charactersPerSecond),
                    "Characters Per Second должен быть конечным положительным числом.");
            }

            LeftPortrait = leftPortrait;
            RightPortrait = rightPortrait;
            Focus = focus;
            CharactersPerSecond = charactersPerSecond;
            DebugTextPreview = debugTextPreview?.Trim() ?? string.Empty;
        }

        public Sprite LeftPortrait { get; }
        public Sprite RightPortrait { get; }
        public DialoguePortraitFocus Focus { get; }
        public float CharactersPerSecond { get; }
        public string DebugTextPreview { get; }
        /// <summary>
        /// Sprite is a UnityEngine.Object, so this uses Unity's overloaded comparison. A destroyed
        /// sprite also counts as absent.
        /// </summary>
        public bool HasLeftPortrait => LeftPortrait != null;
        public bool HasRightPortrait => RightPortrait != null;
    }
}
