/*
 * Holds the player's interaction search settings, which are origin, radius and layer mask, and
 * checks them against a PlayerRuntime. It does no searching itself; callers read OriginPosition,
 * Radius and InteractionLayerMask.
 */
using System;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;

namespace Raid.Gameplay.Unity.Interaction
{
    [DisallowMultipleComponent]
    public sealed class PlayerInteractionSensor2D : MonoBehaviour
    {
        [SerializeField, Min(0.01f)] private float _radius = 1.25f;
        [SerializeField] private Transform _origin;
        [SerializeField] private LayerMask _interactionLayerMask;

        /// <summary>
        /// Uses this object's transform when no origin is set, and drops Z.
        /// </summary>
        public Vector2 OriginPosition => (Vector2)(_origin != null ? _origin : transform).position;
        public float Radius => _radius;
        public LayerMask InteractionLayerMask => _interactionLayerMask;

        /// <summary>
        /// Throws at the first broken rule. The sensor must be on the same object as PlayerRuntime
        /// and enabled, with a positive radius, a non-empty mask, and an origin that is unset, this
        /// transform, or one of its descendants.
        /// </summary>
        public void ValidateConfiguration(PlayerRuntime playerRuntime)
        {
            if (playerRuntime == null)
            {
                throw new ArgumentNullException(nameof(playerRuntime));
            }

            if (gameObject != playerRuntime.gameObject)
            {
                throw new InvalidOperationException(
                    "PlayerInteractionSensor2D должен находиться на том же GameObject, что и PlayerRuntime.");
            }

            if (!enabled)
            {
                throw new InvalidOperationException("PlayerInteractionSensor2D должен быть включён.");
            }

            if (_radius <= 0f)
            {
                throw new InvalidOperationException("Interaction Radius должен быть больше нуля.");
            }

            // A mask value of 0 selects no layers, so a search with it could find nothing.
            if (_interactionLayerMask.value == 0)
            {
                throw new InvalidOperationException("Interaction Layer Mask не должен быть пустым.");
            }

            if (_origin != null && _origin != transform && !_origin.IsChildOf(transform))
            {
                throw new InvalidOperationException(
                    "Interaction Origin должен быть Player transform или его дочерним Transform.");
            }
        }
    }
}
