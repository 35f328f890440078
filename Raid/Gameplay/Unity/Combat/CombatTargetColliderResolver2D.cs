/*
 * Maps a 2D collider to the combat target registered for its attached Rigidbody2D, using the
 * shared GameplayRuntimeBindings lookups. A null collider, a collider with no body, no binding, or
 * an uninitialized target gives false. A target whose body or entity id leads back to something
 * else throws, so on every hit the body table and the entity table are checked against each other.
 */
using System;
using UnityEngine;
using Raid.Gameplay.Unity.Binding;

namespace Raid.Gameplay.Unity.Combat
{
    /// <summary>
    /// Разрешает Unity-collider в зарегистрированный combat target.
    /// </summary>
    public sealed class CombatTargetColliderResolver2D
    {
        private readonly GameplayRuntimeBindings _runtimeBindings;

        public CombatTargetColliderResolver2D(
            GameplayRuntimeBindings runtimeBindings)
        {
            _runtimeBindings = runtimeBindings ??
                throw new ArgumentNullException(nameof(runtimeBindings));
        }

        public bool TryResolve(
            Collider2D collider,
            out ICombatTargetRuntime2D target)
        {
            target = null;

            if (collider == null)
            {
                return false;
            }

            Rigidbody2D attachedRigidbody = collider.attachedRigidbody;

            if (attachedRigidbody == null)
            {
                return false;
            }

            if (!_runtimeBindings.TryGetCombatTarget(
                    attachedRigidbody,
                    out target))
            {
                return false;
            }

            // A binding that exists but holds null or a target that is not yet initialized counts
            // as a miss, and the out value is reset to null.
            if (target is null || !target.IsInitialized)
            {
                target = null;
                return false;
            }

            if (!ReferenceEquals(target.Rigidbody, attachedRigidbody))
            {
                throw new InvalidOperationException(
                    "Combat target runtime связан с несогласованным Rigidbody2D.");
            }

            // This is the check in the other direction: looking the target up again by its
            // EntityId must return the very same instance, or the bindings disagree.
            if (!_runtimeBindings.TryGetCombatTarget(
                    target.EntityId,
                    out ICombatTargetRuntime2D entityTarget) ||
                !ReferenceEquals(target, entityTarget))
            {
                throw new InvalidOperationException(
                    "Combat target runtime связан с несогласованным EntityId.");
            }

            return true;
        }
    }
}
