using System;
using System.Collections.Generic;

namespace Raid.Composition.Gameplay.Spawning
{
    public sealed partial class EnemySpawnOrchestrator
    {
        /// <summary>
        /// Idempotent. Despawns every owned enemy, drops the pending queues and destroys the
        /// runtime pool; every step runs and the failures are thrown together at the end.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            _isInitialized = false;
            var cleanupFailures = new List<Exception>();
            DisposeActiveEnemies(cleanupFailures);
            _pendingSpawns.Clear();
            _pendingDespawns.Clear();
            _pendingDespawnIds.Clear();
            _registeredSpawners.Clear();
            if (_runtimePool != null)
                TryCleanupStep(_runtimePool.Dispose, cleanupFailures);

            _runtimePool = null;
            _playerRuntime = null;
            if (cleanupFailures.Count > 0)
            {
                throw new AggregateException(
                    "Teardown enemy spawn завершился с ошибками.",
                    cleanupFailures);
            }
        }
    }
}
