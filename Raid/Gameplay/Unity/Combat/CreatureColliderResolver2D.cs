/*
 * Turns a Unity collider into the gameplay entity id and faction of a registered player or enemy,
 * reading the runtime component from the collider's attached Rigidbody2D. A PlayerRuntime on the
 * body takes priority, and the enemy path is tried only when the body has none. Each branch checks
 * the component against GameplayRuntimeBindings before it reports success. Every false result
 * leaves the outputs at the default id and the Neutral faction.
 */
using System;
using UnityEngine;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Runtime;

namespace Raid.Gameplay.Unity.Combat
{
    /// <summary>
    /// Разрешает Unity-коллайдер в зарегистрированного игрока или врага.
    /// </summary>
    public sealed class CreatureColliderResolver2D
    {
        private readonly GameplayRuntimeBindings _runtimeBindings;

        public CreatureColliderResolver2D(GameplayRuntimeBindings runtimeBindings)
        {
            _runtimeBindings = runtimeBindings ??
                throw new ArgumentNullException(nameof(runtimeBindings));
        }

        public bool TryResolve(
            Collider2D collider,
            out Raid.Gameplay.Entities.EntityId entityId,
            out CreatureFaction faction)
        {
            entityId = default;
            faction = CreatureFaction.Neutral;

            if (collider == null)
            {
                return false;
            }

            Rigidbody2D attachedRigidbody = collider.attachedRigidbody;

            if (attachedRigidbody == null)
            {
                return false;
            }

            // If the body carries a PlayerRuntime, the player branch alone decides the result,
            // even when it fails; an EnemyRuntime on the same body is then not consulted.
            if (attachedRigidbody.TryGetComponent(
                    out PlayerRuntime playerRuntime))
            {
                return TryResolvePlayer(
                    playerRuntime,
                    out entityId,
                    out faction);
            }

            if (!attachedRigidbody.TryGetComponent(
                    out EnemyRuntime enemyRuntime))
            {
                return false;
            }

            return TryResolveEnemy(
                enemyRuntime,
                out entityId,
                out faction);
        }

        private bool TryResolvePlayer(
            PlayerRuntime runtime,
            out Raid.Gameplay.Entities.EntityId entityId,
            out CreatureFaction faction)
        {
            entityId = default;
            faction = CreatureFaction.Neutral;

            if (runtime == null ||
                !runtime.IsInitialized ||
                !_runtimeBindings.HasPlayer)
            {
                return false;
            }

            // Only the single player instance held by the bindings counts; a different,
            // unregistered PlayerRuntime returns false instead of throwing.
            if (!ReferenceEquals(_runtimeBindings.Player, runtime))
            {
                return false;
            }

            entityId = runtime.EntityId;
            faction = CreatureFaction.Player;
            return true;
        }

        private bool TryResolveEnemy(
            EnemyRuntime runtime,
            out Raid.Gameplay.Entities.EntityId entityId,
            out CreatureFaction faction)
        {
            entityId = default;
            faction = CreatureFaction.Neutral;

            if (runtime == null || !runtime.IsInitialized)
            {
                return false;
            }

            Raid.Gameplay.Entities.EntityId runtimeEntityId = runtime.EntityId;

            // An initialized enemy that is missing from the bindings is just a miss. One
            // registered under its id but as a different instance is inconsistent state and
            // throws.
            if (!_runtimeBindings.TryGetEnemy(runtimeEntityId, out EnemyRuntime boundRuntime))
            {
                return false;
            }

            if (!ReferenceEquals(boundRuntime, runtime))
            {
                throw new InvalidOperationException(
                    "Runtime bindings содержит другой EnemyRuntime для найденного EntityId.");
            }

            entityId = runtimeEntityId;
            faction = CreatureFaction.Enemy;
            return true;
        }
    }
}
