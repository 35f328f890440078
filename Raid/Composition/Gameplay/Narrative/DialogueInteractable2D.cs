/*
 * Lets one NPC open one or more dialogues through the player interaction system once it is bound
 * to a scene dialogue controller. Bind validates the serialized ID strings, converts them to
 * DialogueId values and has the controller check the set; only then does it store both. Unbind
 * clears them again. While bound, both the interactability check and the interaction itself are
 * delegated to the controller with the compiled IDs. ValidateConfiguration is a separate authoring
 * check of scene, activity, ID list and colliders.
 */
using Raid.Core.Narrative;
using Raid.Gameplay.Unity.Interaction;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Composition.Gameplay.Narrative
{
    /// <summary>
    /// Authoritative-interaction одного NPC, открывающая один или несколько диалогов.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DialogueInteractable2D : PlayerInteractable2D
    {
        /// <summary>
        /// Authored ID strings, checked and converted only when Bind or ValidateConfiguration runs.
        /// Edits made after Bind have no effect until the next Bind, because interactions use the
        /// compiled copy.
        /// </summary>
        [Header("Dialogue")]
        [SerializeField]
        private string[] _dialogueIds = Array.Empty<string>();

        /// <summary>
        /// Passed unchanged to the controller's OpenAsync on every interaction.
        /// </summary>
        [SerializeField]
        private bool _showChoiceForSingleDialogue;

        private DialogueSceneController? _controller;
        /// <summary>
        /// IDs compiled at Bind time; empty whenever the component is unbound.
        /// </summary>
        private DialogueId[] _runtimeDialogueIds = Array.Empty<DialogueId>();
        private bool _isBound;

        /// <summary>
        /// Связывает interaction-точку с текущим контроллером сцены.
        /// </summary>
        /// <param name="controller">Контроллер диалогов текущей сцены.</param>
        public void Bind(DialogueSceneController controller)
        {
            // A second Bind without an Unbind in between is rejected, even with the same
            // controller.
            if (_isBound)
            {
                throw new InvalidOperationException(
                    "DialogueInteractable2D уже связан с Dialogue controller.");
            }

            DialogueSceneController safeController = controller ??
                throw new ArgumentNullException(nameof(controller));

            // Compiling and controller validation both run before any field is written, so if
            // either throws the component stays unbound and its previous state is untouched.
            DialogueId[] compiledIds = CompileDialogueIds();
            safeController.ValidateDialogueSet(compiledIds);

            _controller = safeController;
            _runtimeDialogueIds = compiledIds;
            _isBound = true;
        }

        /// <summary>
        /// Разрывает связь с контроллером диалогов.
        /// </summary>
        public void Unbind()
        {
            // Focus is dropped before the controller reference goes away. Unbind also works on a
            // component that was never bound.
            SetInteractionFocused(false);
            _controller = null;
            _runtimeDialogueIds = Array.Empty<DialogueId>();
            _isBound = false;
        }

        /// <summary>
        /// Проверяет авторинговую связь с текущим Dialogue controller.
        /// </summary>
        /// <param name="expectedScene">Gameplay-сцена, которой обязан принадлежать agent.</param>
        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException(
                    "Ожидаемая Unity-сцена должна быть валидной.",
                    nameof(expectedScene));
            }

            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "DialogueInteractable2D должен принадлежать ожидаемой Unity-сцене.");
            }

            if (!enabled)
            {
                throw new InvalidOperationException(
                    "DialogueInteractable2D должен быть включён.");
            }

            if (!gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    "DialogueInteractable2D должен быть активен по умолчанию.");
            }

            ValidateDialogueIds();

            // The search includes inactive children, so each collider is checked for its own
            // enabled flag and hierarchy activity. One usable collider anywhere under this object
            // is enough.
            Collider2D[] colliders = GetComponentsInChildren<Collider2D>(true);
            bool hasEnabledCollider = false;

            for (int index = 0; index < colliders.Length; index++)
            {
                Collider2D collider = colliders[index];

                if (collider == null)
                {
                    continue;
                }

                if (!collider.enabled || !collider.gameObject.activeInHierarchy)
                {
                    continue;
                }

                hasEnabledCollider = true;
                break;
            }

            if (!hasEnabledCollider)
            {
                throw new InvalidOperationException(
                    "DialogueInteractable2D не содержит активный Collider2D.");
            }

            ValidateInteractionPromptConfiguration();
        }

        protected override bool EvaluateCanInteract(
            Raid.Gameplay.Unity.Runtime.PlayerRuntime playerRuntime)
        {
            // An unbound component is never interactable; otherwise the controller decides
            // availability for the compiled ID set.
            return _isBound &&
                _controller is not null &&
                _controller.HasAvailableDialogue(_runtimeDialogueIds);
        }

        protected override Task OnInteractAsync(
            Raid.Gameplay.Unity.Runtime.PlayerRuntime playerRuntime,
            CancellationToken cancellationToken)
        {
            // This method is not async, so the exception reaches the caller directly instead of
            // being returned as a faulted task.
            if (!_isBound || _controller is null)
            {
                throw new InvalidOperationException(
                    "DialogueInteractable2D не был связан с Dialogue controller.");
            }

            return _controller.OpenAsync(
                _runtimeDialogueIds,
                _showChoiceForSingleDialogue,
                cancellationToken);
        }

        private DialogueId[] CompileDialogueIds()
        {
            ValidateDialogueIds();

            DialogueId[] ids = new DialogueId[_dialogueIds.Length];

            for (int index = 0; index < _dialogueIds.Length; index++)
            {
                ids[index] = new DialogueId(_dialogueIds[index]);
            }

            return ids;
        }

        /// <summary>
        /// Throws on a null or empty list, on any blank entry (reporting its index) and on the
        /// first duplicate; the array itself is not modified.
        /// </summary>
        private void ValidateDialogueIds()
        {
            if (_dialogueIds == null || _dialogueIds.Length == 0)
            {
                throw new InvalidOperationException(
                    "DialogueInteractable2D должен содержать хотя бы один Dialogue Id.");
            }

            // Uniqueness compares trimmed strings ordinally, so " intro" and "intro" count as
            // duplicates while "Intro" and "intro" do not.
            var uniqueIds = new HashSet<string>(StringComparer.Ordinal);

            for (int index = 0; index < _dialogueIds.Length; index++)
            {
                string rawId = _dialogueIds[index];

                if (string.IsNullOrWhiteSpace(rawId))
                {
                    throw new InvalidOperationException(
                        "DialogueInteractable2D содержит пустой Dialogue Id " +
                        $"по индексу {index}.");
                }

                string trimmedId = rawId.Trim();

                if (!uniqueIds.Add(trimmedId))
                {
                    throw new InvalidOperationException(
                        "DialogueInteractable2D содержит повторяющийся Dialogue Id " +
                        $"'{trimmedId}'.");
                }
            }
        }
    }
}
