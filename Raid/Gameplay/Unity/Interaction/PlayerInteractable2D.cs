/*
 * Base class for objects the player can interact with. It shows or hides a prompt object and an
 * optional outline as focus changes, and filters interaction requests before passing them to the
 * subclass's OnInteractAsync. Subclasses add their own conditions through EvaluateCanInteract and
 * react to focus through OnInteractionFocusChanged. Awake and OnDisable both reset focus to false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;

namespace Raid.Gameplay.Unity.Interaction
{
    public abstract class PlayerInteractable2D : MonoBehaviour
    {
        [Header("Interaction Prompt")]
        [SerializeField] private GameObject _interactionPromptRoot;

        [Header("Interaction Focus")]
        [SerializeField] private InteractionOutlinePresentation2D _interactionOutline;

        private InteractionPromptTextMotion _interactionPromptTextMotion;

        /// <summary>
        /// Reached only through InteractAsync, after the player is non-null, the token is not
        /// cancelled and CanInteract has passed.
        /// </summary>
        protected abstract Task OnInteractAsync(PlayerRuntime playerRuntime, CancellationToken cancellationToken);

        /// <summary>
        /// Returns false for a null player or when this component is not active and enabled.
        /// Otherwise the subclass decides.
        /// </summary>
        public bool CanInteract(PlayerRuntime playerRuntime)
        {
            if (playerRuntime == null || !isActiveAndEnabled)
            {
                return false;
            }

            return EvaluateCanInteract(playerRuntime);
        }

        /// <summary>
        /// Focus is forced to false unless this component is active and enabled. Returns true only
        /// when this call turned the prompt on and a text motion component was found under it.
        /// Turning the prompt off, or leaving it unchanged, returns false.
        /// </summary>
        public bool SetInteractionFocused(bool isFocused)
        {
            bool nextFocusedState = isFocused && isActiveAndEnabled;
            bool promptStateChanged = false;

            if (_interactionPromptRoot != null && _interactionPromptRoot.activeSelf != nextFocusedState)
            {
                promptStateChanged = nextFocusedState;
                _interactionPromptRoot.SetActive(nextFocusedState);
            }

            // Passed on every call, even when the state hasn't changed.
            _interactionOutline?.SetFocused(nextFocusedState);

            OnInteractionFocusChanged(nextFocusedState);
            return promptStateChanged && _interactionPromptTextMotion != null;
        }

        /// <summary>
        /// Throws for a null player or a cancelled token. When the object can't be used right now,
        /// it returns an already completed task without calling the subclass.
        /// </summary>
        public Task InteractAsync(PlayerRuntime playerRuntime, CancellationToken cancellationToken)
        {
            if (playerRuntime == null)
            {
                throw new ArgumentNullException(nameof(playerRuntime));
            }

            cancellationToken.ThrowIfCancellationRequested();

            if (!CanInteract(playerRuntime))
            {
                return Task.CompletedTask;
            }

            return OnInteractAsync(playerRuntime, cancellationToken);
        }

        /// <summary>
        /// Requires a prompt root that is a strict descendant of this object, then checks the
        /// optional outline against this root. The equality check is needed because IsChildOf also
        /// returns true for the transform itself.
        /// </summary>
        protected void ValidateInteractionPromptConfiguration()
        {
            if (_interactionPromptRoot == null)
            {
                throw new InvalidOperationException(
                    $"{GetType().Name} не содержит Interaction Prompt Root.");
            }

            if (_interactionPromptRoot == gameObject)
            {
                throw new InvalidOperationException(
                    "Interaction Prompt Root не должен совпадать с корневым GameObject interactable.");
            }

            if (!_interactionPromptRoot.transform.IsChildOf(transform))
            {
                throw new InvalidOperationException(
                    "Interaction Prompt Root должен находиться в дочерней иерархии interactable.");
            }

            _interactionOutline?.ValidateConfiguration(transform);
        }

        protected virtual void OnInteractionFocusChanged(bool isFocused)
        {
        }

        protected virtual bool EvaluateCanInteract(PlayerRuntime playerRuntime)
        {
            return true;
        }

        protected virtual void Awake()
        {
            if (_interactionPromptRoot != null)
            {
                // Searches inactive children too, since the prompt starts hidden.
                _interactionPromptTextMotion =
                    _interactionPromptRoot.GetComponentInChildren<InteractionPromptTextMotion>(true);
            }

            // Hides the prompt and outline at start. This may set up the outline before its own
            // Awake runs.
            SetInteractionFocused(false);
        }

        /// <summary>
        /// Hides the prompt and outline whenever this component or its object is disabled.
        /// </summary>
        protected virtual void OnDisable()
        {
            SetInteractionFocused(false);
        }
    }
}
