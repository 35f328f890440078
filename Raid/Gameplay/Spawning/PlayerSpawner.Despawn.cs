using System;
using System.Collections.Generic;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Unity.Presentation;
using Raid.Gameplay.Unity.Runtime;

namespace Raid.Gameplay.Spawning
{
    public sealed partial class PlayerSpawner
    {
        /// <summary>
        /// Удаляет созданного игрока из runtime bindings и SceneWorld и уничтожает его экземпляр.
        /// </summary>
        public void Despawn()
        {
            EnsureInitialized();

            if (_runtime == null)
            {
                throw new InvalidOperationException(
                    $"PlayerSpawner '{name}' ещё не создал игрока.");
            }

            PlayerRuntime runtime = _runtime;
            EntityId playerId = runtime.EntityId;

            // Unbound before the world removal; if the world no longer holds this player, the
            // binding is restored so the player stays whole and Despawn can be retried.
            _runtimeBindings.UnbindPlayer(playerId);
            if (_world.RemovePlayer(playerId).IsFailure)
            {
                var removalException = new InvalidOperationException(
                    $"SceneWorld не содержит игрока PlayerSpawner '{name}'.");
                Exception restoreException = TryRestoreBinding(runtime);
                if (restoreException != null)
                {
                    throw new AggregateException(
                        "Ошибка удаления Player Runtime сопровождалась ошибкой восстановления binding.",
                        removalException,
                        restoreException);
                }

                throw removalException;
            }

            // The player has left the simulation: the spawner lets go of it before the instance
            // teardown, so a failed teardown still allows a new spawn.
            EntityPresentationRoot presentationRoot = _presentationRoot;
            _runtime = null;
            _presentationRoot = null;

            Exception cleanupException = RollbackSpawn(
                runtime,
                presentationRoot,
                playerId,
                isWorldCreated: false,
                isBindingRegistered: false,
                isPresentationInitialized: presentationRoot != null);
            if (cleanupException != null)
            {
                throw cleanupException;
            }
        }

        /// <summary>
        /// Undoes the finished spawn steps in reverse order and destroys the instance; every step
        /// runs even if an earlier one fails. Returns null on success, otherwise the failure.
        /// </summary>
        private Exception RollbackSpawn(
            PlayerRuntime runtime,
            EntityPresentationRoot presentationRoot,
            EntityId playerId,
            bool isWorldCreated,
            bool isBindingRegistered,
            bool isPresentationInitialized)
        {
            var failures = new List<Exception>();

            if (isPresentationInitialized)
            {
                TryRollbackStep(presentationRoot.ResetForReuse, failures);
            }

            if (isBindingRegistered)
            {
                TryRollbackStep(() => _runtimeBindings.UnbindPlayer(playerId), failures);
            }

            if (isWorldCreated)
            {
                TryRollbackStep(
                    () =>
                    {
                        if (_world.RemovePlayer(playerId).IsFailure)
                        {
                            throw new InvalidOperationException(
                                $"Rollback PlayerSpawner '{name}' не нашёл игрока в SceneWorld.");
                        }
                    },
                    failures);
            }

            TryRollbackStep(() => DestroyInstance(runtime), failures);

            if (failures.Count == 0)
            {
                return null;
            }

            return failures.Count == 1
                ? failures[0]
                : new AggregateException("Rollback Player Runtime завершился с ошибками.", failures);
        }
    }
}
