using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Narrative
{
    /// <summary>
    /// Authoring list of every dialogue, compiled once at startup into the runtime catalog and
    /// the presentation catalog.
    /// </summary>
    [CreateAssetMenu(
        fileName = "DialogueCatalog",
        menuName = "Raid/Narrative/Dialogue Catalog")]
    public sealed class DialogueCatalogSO : ScriptableObject
    {
        [SerializeField] private DialogueDefinitionSO[] _dialogues = Array.Empty<DialogueDefinitionSO>();

        public DialogueDefinitionSO[] Dialogues => _dialogues;

        /// <summary>
        /// Rejects what the compilers cannot read: a missing list, an empty slot, a dialogue
        /// without a line list or with an empty line slot. Ids and line counts are checked by the
        /// runtime definitions.
        /// </summary>
        public void ValidateConfiguration()
        {
            if (_dialogues == null)
            {
                throw new InvalidOperationException(
                    $"Dialogue Catalog '{name}' не содержит список диалогов.");
            }

            for (int index = 0; index < _dialogues.Length; index++)
            {
                DialogueDefinitionSO dialogue = _dialogues[index];
                if (dialogue == null)
                {
                    throw new InvalidOperationException(
                        $"Dialogue Catalog '{name}' содержит пустой диалог с индексом {index}.");
                }

                if (dialogue.Lines == null || Array.IndexOf(dialogue.Lines, null) >= 0)
                {
                    throw new InvalidOperationException(
                        $"Диалог '{dialogue.name}' не содержит списка реплик или содержит пустую реплику.");
                }
            }
        }
    }
}
