/*
 * Lets a scene object open the meta menu when the player interacts with it. A composition step
 * calls Bind with the menu service and may call ValidateConfiguration to check scene membership,
 * enabled state and collider setup. Interaction is offered only while bound and while the menu is
 * closed; the interaction itself opens the menu. Unbind returns the object to the unbound state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Raid.Gameplay.Unity.Interaction;
using Raid.Gameplay.Unity.Runtime;
using Raid.UI.MetaProgression;

namespace Raid.Composition.Gameplay.MetaProgression
{
    [DisallowMultipleComponent]
    public sealed class MetaAltarInteractable2D : PlayerInteractable2D
    {
        private IMetaMenuService? _menuService;
        private bool _isBound;

        public void Bind(IMetaMenuService menuService)
        {
            // A second Bind throws even when it passes the same service, so Unbind must run before
            // rebinding.
            if (_isBound)
            {
                throw new InvalidOperationException(
                    "MetaAltarInteractable2D уже связан с Meta Menu."
                );
            }

            // The null check runs before _isBound is set, so a failed Bind leaves the object
            // unbound.
            _menuService = menuService
                ?? throw new ArgumentNullException(nameof(menuService));
            _isBound = true;
        }

        public void Unbind()
        {
            _menuService = null;
            _isBound = false;
        }

        /// <summary>
        /// The checks run in a fixed order and throw on the first failure.
        /// </summary>
        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException(
                    "Ожидаемая Unity-сцена должна быть валидной.",
                    nameof(expectedScene)
                );
            }

            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "MetaAltarInteractable2D должен принадлежать ожидаемой Unity-сцене."
                );
            }

            if (!enabled)
            {
                throw new InvalidOperationException(
                    "MetaAltarInteractable2D должен быть включён."
                );
            }

            if (!gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    "MetaAltarInteractable2D должен быть активен по умолчанию."
                );
            }

            // Passing true also returns colliders on inactive children; the loop then keeps only
            // colliders that are enabled and active in the hierarchy.
            Collider2D[] colliders = GetComponentsInChildren<Collider2D>(true);
            var hasActiveCollider = false;

            for (var index = 0; index < colliders.Length; index++)
            {
                Collider2D collider = colliders[index];

                // The null comparison uses Unity's object equality, so destroyed colliders are
                // skipped.
                if (
                    collider != null
                    && collider.enabled
                    && collider.gameObject.activeInHierarchy
                )
                {
                    hasActiveCollider = true;
                    break;
                }
            }

            if (!hasActiveCollider)
            {
                throw new InvalidOperationException(
                    "MetaAltarInteractable2D не содержит активный Collider2D."
                );
            }

            ValidateInteractionPromptConfiguration();
        }

        protected override bool EvaluateCanInteract(
            PlayerRuntime playerRuntime
        )
        {
            // Returning false while the menu is open stops a second interaction from reopening it.
            return _isBound
                && _menuService is not null
                && !_menuService.IsOpen;
        }

        protected override Task OnInteractAsync(
            PlayerRuntime playerRuntime,
            CancellationToken cancellationToken
        )
        {
            if (!_isBound || _menuService is null)
            {
                throw new InvalidOperationException(
                    "MetaAltarInteractable2D не был связан с Meta Menu."
                );
            }

            // The caller's token is passed on, and the returned task is the menu service's own
            // task.
            return _menuService.OpenAsync(cancellationToken);
        }
    }
}
