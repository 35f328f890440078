using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Entities;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Stats;
using System;

namespace Raid.Composition.Gameplay.RunProgression
{
    /// <summary>
    /// Синхронизирует накопленный Run progression с геймплейным Player из одной фазы кадра.
    /// </summary>
    /// <remarks>
    /// Сервис вызывается только из Unity-потока между фиксированными шагами. Он не хранит мутируемые
    /// snapshot-объекты между вызовами и не использует глобальное состояние.
    /// </remarks>
    public sealed class PlayerRunProgressionApplicationService : IDisposable
    {
        private readonly PlayerRunProgressionState _progressionState;
        private readonly RunCardProgressionEvaluator _progressionEvaluator;

        private SceneWorld _sceneWorld;
        private EntityId _playerId;
        private bool _isInitialized;
        private bool _isDisposed;

        /// <param name="progressionState">Производственное состояние накопленных Run-card и reward continuation.</param>
        /// <param name="progressionEvaluator">Оценщик итоговых полей, экономики и боевых настроек Run.</param>
        /// <exception cref="ArgumentNullException">Один из обязательных компонентов состояния не задан.</exception>
        public PlayerRunProgressionApplicationService(
            PlayerRunProgressionState progressionState,
            RunCardProgressionEvaluator progressionEvaluator)
        {
            _progressionState = progressionState ?? throw new ArgumentNullException(nameof(progressionState));
            _progressionEvaluator = progressionEvaluator ?? throw new ArgumentNullException(nameof(progressionEvaluator));
        }

        /// <summary>
        /// Привязывает сервис к игроку конкретного владельца Scene World.
        /// </summary>
        /// <param name="sceneWorld">Владелец игрока текущей сценарной композиции.</param>
        /// <param name="playerId">Id игрока внутри переданного Scene World.</param>
        /// <exception cref="ObjectDisposedException">Сервис уже освобождён.</exception>
        /// <exception cref="InvalidOperationException">Сервис повторно инициализирован.</exception>
        /// <exception cref="ArgumentNullException">Scene World не задан.</exception>
        /// <exception cref="ArgumentException">Id игрока не задан.</exception>
        /// <exception cref="InvalidOperationException">Scene World не содержит переданного игрока.</exception>
        public void Initialize(SceneWorld sceneWorld, EntityId playerId)
        {
            EnsureNotDisposed();
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    "Run progression application service уже инициализирован.");
            }

            _sceneWorld = sceneWorld ?? throw new ArgumentNullException(nameof(sceneWorld));
            // An uninitialized id is rejected before the world lookup so the lookup only runs with
            // a real id.
            if (!playerId.IsInitialized)
            {
                throw new ArgumentException(
                    "Player Entity Id должен быть инициализирован.",
                    nameof(playerId));
            }

            // The id must both exist and belong to the Player faction; an enemy id is rejected
            // with the same error.
            if (!_sceneWorld.TryGetCreatureSimulationFrame(playerId, out CreatureSimulationFrame playerFrame) ||
                playerFrame.Faction != CreatureFaction.Player)
            {
                throw new InvalidOperationException(
                    "SceneWorld не содержит указанного игрока.");
            }

            _playerId = playerId;
            _isInitialized = true;
        }

        /// <summary>
        /// Добавляет новую карточку, отмечает выдачу завершённой и синхронно заменяет progression-источник Player.
        /// При ошибке состояние Run progression откатывается к снимку до вызова.
        /// </summary>
        /// <param name="cardId">Выбираемая карточка.</param>
        /// <param name="rewardSequenceIndex">Порядковый номер выдачи до добавления карточки.</param>
        /// <returns>Ячейка, назначенная новой карточке.</returns>
        /// <exception cref="InvalidOperationException">Сервис не готов или обновление отклонено World.</exception>
        /// <exception cref="ObjectDisposedException">Сервис уже освобождён.</exception>
        public RunCardSlot AcquireAndCompleteReward(RunCardId cardId, int rewardSequenceIndex)
        {
            EnsureReady();
            // Snapshot is taken before any mutation so the catch block can restore acquire and
            // reward completion together if any later step throws.
            PlayerRunProgressionSnapshot before = _progressionState.Capture();
            try
            {
                RunCardSlot slot = _progressionState.Acquire(cardId);
                // Completion is recorded before evaluation so the evaluated set sees the same
                // state that the reward service later checks through CompletedRewardCount.
                _progressionState.CompleteReward(rewardSequenceIndex);
                // Evaluation runs on a fresh capture taken after Acquire and CompleteReward, so
                // the new card is included in the modifier set.
                CreatureStatModifierSet evaluatedSet = _progressionEvaluator.EvaluateRun(
                    _progressionState.Capture());

                if (!_sceneWorld.TryGetPlayerProgressionModifierSources(out CreatureProgressionModifierSources currentSources))
                {
                    throw new InvalidOperationException(
                        "Progression sources текущего игрока недоступны.");
                }

                // Only the Run part is replaced; the Meta source is carried over unchanged from
                // the player's current sources.
                CreatureProgressionModifierSources updatedSources =
                    new CreatureProgressionModifierSources(currentSources.Meta, evaluatedSet);
                Raid.Core.Results.Result<EntityId, SceneWorldEntityFailure> enqueueResult =
                    _sceneWorld.EnqueueCreatureCommand(
                        _playerId,
                        CreatureCommand.ReplaceProgressionModifierSources(updatedSources));
                // A rejected enqueue is turned into an exception so the catch block rolls
                // progression back and the world never diverges from the state.
                if (enqueueResult.IsFailure)
                {
                    throw new InvalidOperationException(
                        "Не удалось поставить обновление Run progression игрока.");
                }

                return slot;
            }
            catch
            {
                // Restore undoes both Acquire and CompleteReward; the exception is then rethrown
                // unchanged to the caller.
                _progressionState.Restore(ref before);
                throw;
            }
        }

        /// <summary>
        /// Освобождает ссылки на сцену и Player, но не удаляет Run-card progression.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // The progression state itself is left untouched; only the scene binding is dropped,
            // and a second call is a no-op.
            _isDisposed = true;
            _sceneWorld = null;
            _playerId = default;
            _isInitialized = false;
        }

        /// <summary>
        /// The id check repeats the flag because Dispose resets _playerId and _sceneWorld
        /// independently of the flag.
        /// </summary>
        private void EnsureReady()
        {
            EnsureNotDisposed();
            if (!_isInitialized || _sceneWorld == null || !_playerId.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Run progression application service не инициализирован.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(PlayerRunProgressionApplicationService));
            }
        }
    }
}
