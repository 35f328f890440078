/*
 * Converts an authored dialogue catalog asset into the runtime DialogueCatalog. Compile runs the
 * asset's own check, then compiles each entry through CompileDialogue, which builds its ids, lines
 * and end behaviour with the helpers below. Constructor errors are rewrapped as
 * InvalidOperationException carrying the catalog name or the entry index and asset name, so
 * failures point back to the authored source.
 */
using System;
using Raid.Content.Gameplay.Narrative;
using Raid.Core.Narrative;
using Raid.Gameplay.Narrative;

namespace Raid.Content.Compilation.Gameplay.Narrative
{
    public static class DialogueCatalogCompiler
    {
        public static DialogueCatalog Compile(DialogueCatalogSO source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // Runs before any entry is read, so asset-level problems are reported before entry
            // errors.
            source.ValidateConfiguration();
            DialogueDefinitionSO[] sourceDialogues = source.Dialogues;
            DialogueDefinition[] dialogues = new DialogueDefinition[sourceDialogues.Length];

            // Output keeps source order, and each entry gets its own position for error messages:
            // the third entry reports index 2.
            for (int index = 0; index < sourceDialogues.Length; index++)
                dialogues[index] = CompileDialogue(sourceDialogues[index], index);

            try
            {
                // Only ArgumentException from the catalog constructor is rewrapped with the
                // catalog name; any other exception passes through unchanged.
                return new DialogueCatalog(dialogues);
            }
            catch (ArgumentException exception)
            {
                throw new InvalidOperationException(
                    $"Dialogue Catalog '{source.name}' не удалось скомпилировать.",
                    exception);
            }
        }

        private static DialogueDefinition CompileDialogue(
            DialogueDefinitionSO source,
            int dialogueIndex)
        {
            // Thrown outside the try, so a null entry reaches the caller without the entry index.
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            try
            {
                DialogueId id = new DialogueId(source.Id);
                NarrativeInteractionId[] requiredInteractionIds = CompileInteractionIds(
                    source.RequiredInteractionIds);
                NarrativeInteractionId completionInteractionId = CompileOptionalInteractionId(
                    source.CompletionInteractionId);
                DialogueLineDefinition[] lines = CompileLines(source.Lines);

                return new DialogueDefinition(
                    id,
                    source.TitleLocalizationKey,
                    ConvertEndBehaviour(source.EndBehaviour),
                    source.HideAfterCompletion,
                    completionInteractionId,
                    requiredInteractionIds,
                    lines);
            }
            catch (Exception exception) when (
                exception is ArgumentException ||
                exception is InvalidOperationException
            )
            {
                // Also covers the ArgumentOutOfRangeException from ConvertEndBehaviour, since it
                // derives from ArgumentException.
                throw new InvalidOperationException(
                    $"Dialogue Catalog entry {dialogueIndex} ('{source.name}') " +
                    "не удалось скомпилировать.",
                    exception);
            }
        }

        private static NarrativeInteractionId[] CompileInteractionIds(string[] source)
        {
            // Null and empty lists both give the shared empty array.
            if (source == null || source.Length == 0)
                return Array.Empty<NarrativeInteractionId>();

            NarrativeInteractionId[] ids = new NarrativeInteractionId[source.Length];

            for (int index = 0; index < source.Length; index++)
                ids[index] = new NarrativeInteractionId(source[index]);

            return ids;
        }

        private static NarrativeInteractionId CompileOptionalInteractionId(string source)
        {
            // Null, empty or whitespace-only text yields default, meaning no completion
            // interaction; any other text goes to the id constructor as written.
            return string.IsNullOrWhiteSpace(source)
                ? default
                : new NarrativeInteractionId(source);
        }

        private static DialogueLineDefinition[] CompileLines(
            DialogueDefinitionSO.LineAuthoring[] source)
        {
            // Lines map one-to-one by index, with text and speaker keys passed through unchanged.
            DialogueLineDefinition[] lines = new DialogueLineDefinition[source.Length];

            for (int index = 0; index < source.Length; index++)
            {
                DialogueDefinitionSO.LineAuthoring line = source[index];
                lines[index] = new DialogueLineDefinition(
                    line.TextLocalizationKey,
                    line.SpeakerLocalizationKey);
            }

            return lines;
        }

        private static DialogueEndBehaviour ConvertEndBehaviour(
            DialogueEndBehaviourAuthoring endBehaviour)
        {
            // Only the two listed authoring values map; any other value, such as an integer cast
            // to the enum, throws here and is then rewrapped by CompileDialogue.
            switch (endBehaviour)
            {
                case DialogueEndBehaviourAuthoring.Close:
                    return DialogueEndBehaviour.Close;
                case DialogueEndBehaviourAuthoring.ReturnToChoiceList:
                    return DialogueEndBehaviour.ReturnToChoiceList;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(endBehaviour),
                        endBehaviour,
                        "Authoring End Behaviour не поддерживается.");
            }
        }
    }
}
