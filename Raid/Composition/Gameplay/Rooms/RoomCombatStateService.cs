using Raid.Gameplay.Creatures;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Runtime;
using System;

namespace Raid.Composition.Gameplay.Rooms
{
    /// <summary>
    /// Синхронно вычисляет количество живых врагов из bindings и authoritative SceneWorld frames.
    /// <para>
    /// Сервис не подписывается на lifecycle runtime-объектов и не имеет фиксированного tick cadence.
    /// Любая отсутствующая или неконсистентная запись рассматривается как ошибка контракта.
    /// </para>
    /// </summary>
    public sealed class RoomCombatStateService
    {
        private readonly SceneWorld _sceneWorld;
        private readonly GameplayRuntimeBindings _runtimeBindings;

        private int _aliveEnemyCount;
        private bool _isInitialized;

        /// <summary>
        /// Создаёт сервис.
        /// </summary>
        public RoomCombatStateService(
            SceneWorld sceneWorld,
            GameplayRuntimeBindings runtimeBindings)
        {
            _sceneWorld = sceneWorld ??
                throw new ArgumentNullException(nameof(sceneWorld));

            _runtimeBindings = runtimeBindings ??
                throw new ArgumentNullException(nameof(runtimeBindings));
        }

        /// <summary>
        /// Пересчитан ли состав комнаты хотя бы один раз.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Количество живых врагов.
        /// </summary>
        public int AliveEnemyCount
        {
            get
            {
                // Reading the count before the first Refresh throws rather than reporting a room
                // as cleared.
                EnsureInitialized();
                return _aliveEnemyCount;
            }
        }

        /// <summary>
        /// Есть ли живые враги.
        /// </summary>
        public bool HasAliveEnemies => AliveEnemyCount > 0;

        /// <summary>
        /// Очищена ли комната по текущему authoritative snapshot.
        /// </summary>
        public bool IsCleared => AliveEnemyCount == 0;

        /// <summary>
        /// Синхронно пересчитывает живых врагов.
        /// Уничтоженный runtime или отсутствующий frame считаются ошибкой.
        /// </summary>
        public void Refresh()
        {
            // The count accumulates locally, and the field changes only if the whole pass
            // succeeds, so a throw keeps the previous value.
            var aliveEnemyCount = 0;

            // With no bound enemies the count is 0 and the room counts as cleared.
            for (int count = _runtimeBindings.EnemyCount, i = 0; i < count; i++)
            {
                EnemyRuntime enemyRuntime = _runtimeBindings.Enemies[i];

                // A null entry in the bindings is treated as a contract error, not as a dead
                // enemy.
                if (enemyRuntime == null)
                    throw new InvalidOperationException(
                        "Runtime bindings содержит уничтоженный Enemy Runtime.");

                if (!_sceneWorld.TryGetEnemySimulationFrame(
                        enemyRuntime.EntityId,
                        out var enemyFrame))
                    throw new InvalidOperationException(
                        $"SceneWorld не содержит authoritative frame врага {enemyRuntime.EntityId}.");

                // An uninitialized frame throws instead of being counted as dead, which would
                // clear the room too early.
                if (!enemyFrame.IsInitialized)
                    throw new InvalidOperationException(
                        $"Simulation frame врага {enemyRuntime.EntityId} не инициализирован.");

                if (enemyFrame.IsAlive)
                    aliveEnemyCount++;
            }

            // Both fields are written only after the loop completes without error.
            _aliveEnemyCount = aliveEnemyCount;
            _isInitialized = true;
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
                throw new InvalidOperationException(
                    $"{nameof(RoomCombatStateService)} ещё не сформировал состояние комнаты.");
        }
    }
}
