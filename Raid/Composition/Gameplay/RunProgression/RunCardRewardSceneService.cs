/*
 * Drives the Run-card reward point of one scene: it binds a trigger and the player runtime, waits
 * until the run coordinator is in the Run state, then turns the current route entry into a
 * prepared offer and enables the trigger. If Initialize sees Run, resolution is deferred to the
 * next Tick. If it sees Transition, it subscribes to StateChanged, and once Run arrives the
 * handler unsubscribes and marks resolution pending, so Tick performs it in both cases. A matching
 * player interaction raises RewardRequested with the offer and marks the reward pending. The
 * caller records the choice in the progression state and then calls CompletePendingReward. While
 * pending, TryRerollPendingReward may replace the offer.
 */
using Raid.Application.Run;
using Raid.Application.SceneFlow;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Unity.RunProgression;
using System;

namespace Raid.Composition.Gameplay.RunProgression
{
    /// <summary>
    /// Слой Unity-сцены между машиной Run и системой выдачи карточек.
    /// </summary>
    /// <remarks>
    /// Сервис готовит предложение и активирует триггер только после фиксации точки маршрута,
    /// когда машина Run находится в рабочем состоянии.
    /// Так случайный ход не выполняется до фиксации маршрута.
    /// </remarks>
    public sealed class RunCardRewardSceneService : IDisposable
    {
        private readonly AppRunCoordinator _appRunCoordinator;
        private readonly RunRouteState _routeState;
        private readonly PlayerRunProgressionState _progressionState;
        private readonly RunCardCatalog _cardCatalog;
        private readonly RunCardOfferGenerator _offerGenerator;

        private RunCardRewardTrigger2D _trigger;
        private PlayerRuntime _playerRuntime;
        private RunCardOffer _preparedOffer;
        /// <summary>
        /// Holds -1 whenever no valid reward step is prepared. It takes the catalog's sequence
        /// index only when an offer is prepared, and goes back to -1 on completion and on disposal.
        /// </summary>
        private int _rewardSequenceIndex = -1;
        /// <summary>
        /// True from the moment a confirmed interaction raises RewardRequested until
        /// CompletePendingReward succeeds. It rejects further interactions and is required for both
        /// reroll and completion.
        /// </summary>
        private bool _isRewardPending;
        /// <summary>
        /// Tracks the StateChanged subscription, so subscribing and unsubscribing are idempotent
        /// and Dispose detaches only when actually attached.
        /// </summary>
        private bool _isRunStateSubscribed;
        /// <summary>
        /// Set when the route point may be resolved on a coming Tick. Tick clears it before
        /// resolving.
        /// </summary>
        private bool _isRouteResolutionPending;
        /// <summary>
        /// Latched true at the start of ResolveForCommittedRoute, even for rooms without a reward,
        /// so resolution runs at most once per initialization.
        /// </summary>
        private bool _isRouteResolved;
        private bool _isInitialized;
        private bool _isDisposed;

        /// <param name="routeState">Контракт уже загруженного маршрута.</param>
        /// <param name="progressionState">Накопленный loadout и состояние pending continuation.</param>
        /// <param name="cardCatalog">Фиксированный каталог карточек.</param>
        /// <param name="offerGenerator">Каноническая функция выбора предложения.</param>
        /// <param name="appRunCoordinator">Координатор машины состояний Run.</param>
        /// <exception cref="ArgumentNullException">Любая зависимость не задана.</exception>
        public RunCardRewardSceneService(
            RunRouteState routeState,
            PlayerRunProgressionState progressionState,
            RunCardCatalog cardCatalog,
            RunCardOfferGenerator offerGenerator,
            AppRunCoordinator appRunCoordinator)
        {
            _routeState = routeState ?? throw new ArgumentNullException(nameof(routeState));
            _progressionState = progressionState ?? throw new ArgumentNullException(nameof(progressionState));
            _cardCatalog = cardCatalog ?? throw new ArgumentNullException(nameof(cardCatalog));
            _offerGenerator = offerGenerator ?? throw new ArgumentNullException(nameof(offerGenerator));
            _appRunCoordinator = appRunCoordinator
                ?? throw new ArgumentNullException(nameof(appRunCoordinator));
        }

        /// <summary>Событие подтверждённого взаимодействия игрока с триггером выдачи.</summary>
        public event Action<RunCardOffer> RewardRequested;

        /// <summary>Открыт ли в данный момент интерфейс выбора карточки.</summary>
        public bool IsRewardPending
        {
            get
            {
                return _isRewardPending;
            }
        }

        /// <summary>
        /// Группа карточек текущей комнаты или <c>null</c>, если в точке маршрута нет выдачи.
        /// </summary>
        public RunCardOffer PreparedOffer
        {
            get
            {
                return _preparedOffer;
            }
        }

        /// <summary>
        /// Текущий шаг правила выдачи либо <c>-1</c>, если текущая комната не является корректной точкой continuation.
        /// </summary>
        public int RewardSequenceIndex
        {
            get
            {
                return _rewardSequenceIndex;
            }
        }

        /// <summary>
        /// Привязывает активную Unity-сцену к уже фиксированному маршруту.
        /// </summary>
        /// <param name="trigger">Триггер сцены; может быть <c>null</c>, когда сцена не содержит точки выдачи.</param>
        /// <param name="playerRuntime">Runtime игрока для проверки авторизованного входа в триггер.</param>
        public void Initialize(RunCardRewardTrigger2D trigger, PlayerRuntime playerRuntime)
        {
            EnsureNotDisposed();
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    "RunCardRewardSceneService уже инициализирован.");
            }
            if (!_routeState.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Run Route State должен быть инициализирован до scene reward.");
            }

            // Only Run and Transition are accepted. Any other state throws before any field is
            // assigned.
            AppRunState runState = _appRunCoordinator.State;
            if (runState != AppRunState.Run &&
                runState != AppRunState.Transition)
            {
                throw new InvalidOperationException(
                    "Scene reward может быть инициализирован только во время Run или Run-transition.");
            }

            _trigger = trigger;
            _playerRuntime = playerRuntime
                ?? throw new ArgumentNullException(nameof(playerRuntime));
            // The trigger starts disabled, so it cannot be used before an offer exists. A null
            // trigger is allowed and simply skipped.
            SetTriggerAvailable(false);
            _isInitialized = true;

            // In Run the route point is already committed, so resolution is left to the next Tick.
            // In Transition the service waits for StateChanged to report Run.
            if (runState == AppRunState.Run)
            {
                _isRouteResolutionPending = true;
                return;
            }

            SubscribeToRunState();
        }

        /// <summary>
        /// Завершает отложенное разрешение после фиксации Room-точки маршрута.
        /// Вызов выполняется из Unity-потока до фиксированных шагов симуляции.
        /// </summary>
        public void Tick()
        {
            // Returns without work when nothing is pending or resolution already happened, so
            // calling this every frame costs only these checks.
            if (_isDisposed ||
                !_isInitialized ||
                !_isRouteResolutionPending ||
                _isRouteResolved)
            {
                return;
            }

            // If the coordinator is not in Run, the pending flag stays set and resolution is
            // retried on a later Tick.
            if (_appRunCoordinator.State != AppRunState.Run)
            {
                return;
            }

            // The flag is cleared first. Together with the latch inside ResolveForCommittedRoute,
            // this means an exception thrown there is not retried on later Ticks.
            _isRouteResolutionPending = false;
            ResolveForCommittedRoute();
        }

        /// <summary>
        /// Подтверждает завершение активной выдачи после успешного выбора карточки
        /// и записи точки continuation в <see cref="PlayerRunProgressionState"/>.
        /// </summary>
        public void CompletePendingReward()
        {
            EnsureNotDisposed();
            if (!_isInitialized ||
                !_isRouteResolved ||
                !_isRewardPending ||
                _preparedOffer == null ||
                _rewardSequenceIndex < 0)
            {
                throw new InvalidOperationException(
                    "Активная Run-card выдача отсутствует.");
            }

            // Example: for reward step 2 the progression state must already report 3 completed
            // rewards. That shows the chosen card's completion was recorded, for instance through
            // AcquireAndCompleteReward.
            int expectedCompletedCount = _rewardSequenceIndex + 1;
            if (_progressionState.CompletedRewardCount != expectedCompletedCount)
            {
                throw new InvalidOperationException(
                    "Run progression не подтверждает завершение текущей выдачи.");
            }

            // The trigger stays disabled afterwards. ResolveForCommittedRoute does not run again
            // for this initialization, so no new offer is prepared in this scene.
            _isRewardPending = false;
            _preparedOffer = null;
            _rewardSequenceIndex = -1;
            SetTriggerAvailable(false);
        }

        /// <summary>
        /// Освобождает подписки; фиксированные выдачи и loadout продолжают существовать.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            // Detaches from the coordinator and the trigger and disables the trigger. The
            // progression state is not touched, so acquired cards and completed rewards remain.
            UnsubscribeFromRunState();
            if (_trigger != null)
            {
                _trigger.InteractionRequested -= OnInteractionRequested;
                _trigger.SetAvailable(false);
            }
            _trigger = null;
            _playerRuntime = null;
            _preparedOffer = null;
            _rewardSequenceIndex = -1;
            _isRewardPending = false;
            _isRouteResolutionPending = false;
            _isRouteResolved = false;
            _isInitialized = false;
        }

        private void ResolveForCommittedRoute()
        {
            if (_isRouteResolved)
            {
                return;
            }
            _isRouteResolved = true;

            // Only Room entries can hold a reward. Any other entry kind just leaves the trigger
            // off.
            RunRouteEntry entry = _routeState.Current;
            if (entry.Kind != RunRouteEntryKind.Room)
            {
                SetTriggerAvailable(false);
                return;
            }

            // This is a 1-based count of rooms up to the current entry (see
            // ResolveCurrentRoomOrdinal), and it is the key the catalog's offer settings use.
            int roomOrdinal = ResolveCurrentRoomOrdinal();
            // Rooms for which the offer settings give no reward step are not reward points.
            if (!_cardCatalog.OfferSettings.TryGetRewardSequenceIndex(
                    roomOrdinal,
                    out int rewardSequenceIndex))
            {
                SetTriggerAvailable(false);
                return;
            }

            // A reward is offered only when its step is the next one to complete. Example: with 2
            // completed rewards only step 2 is offered; step 1 is already done, and step 3 would
            // skip an unfinished reward.
            if (rewardSequenceIndex != _progressionState.CompletedRewardCount)
            {
                SetTriggerAvailable(false);
                return;
            }

            // A reward point without a trigger is a scene setup error and throws. The other
            // no-reward cases above only disable the trigger.
            if (_trigger == null)
            {
                throw new InvalidOperationException(
                    $"Room #{roomOrdinal} является Run-card reward point, но SceneRefs не содержит RunCardRewardTrigger2D.");
            }

            // The generator receives the route seed, the room ordinal, reroll index 0 and a fresh
            // snapshot of the current progression.
            if (!_offerGenerator.TryGenerate(
                    _routeState.Route.Seed,
                    roomOrdinal,
                    rerollIndex: 0,
                    _progressionState.Capture(),
                    out RunCardOffer offer))
            {
                // Defensive recovery for impossible disabled-card state: do not stall the Run.
                _progressionState.CompleteReward(rewardSequenceIndex);
                // Because the step was just marked completed, the sequence check at the next
                // reward point still matches and the run continues without an offer here.
                SetTriggerAvailable(false);
                return;
            }

            // The handler is attached only here, so only a scene with a prepared offer listens to
            // interactions. Dispose detaches it.
            _rewardSequenceIndex = rewardSequenceIndex;
            _preparedOffer = offer;
            _trigger.InteractionRequested += OnInteractionRequested;
            _trigger.SetAvailable(true);
        }

        /// <summary>
        /// Ignores every state except Run. On Run it unsubscribes and sets the pending flag, so the
        /// resolution itself runs from Tick and not inside the event callback.
        /// </summary>
        private void OnAppRunStateChanged(AppRunState state)
        {
            if (_isDisposed || !_isInitialized || _isRouteResolved)
            {
                return;
            }

            if (state != AppRunState.Run)
            {
                return;
            }

            UnsubscribeFromRunState();
            _isRouteResolutionPending = true;
        }

        private void OnInteractionRequested(
            RunCardRewardTrigger2D trigger,
            PlayerRuntime playerRuntime)
        {
            // Rejects interactions that come before resolution, while a reward is already pending,
            // from another trigger, or from a player runtime other than the bound instance.
            if (!_isInitialized ||
                !_isRouteResolved ||
                _isDisposed ||
                _isRewardPending ||
                trigger != _trigger ||
                playerRuntime == null ||
                !ReferenceEquals(playerRuntime, _playerRuntime))
            {
                return;
            }

            Action<RunCardOffer> rewardRequested = RewardRequested;
            // With no subscriber the interaction is ignored and the trigger stays available, so
            // the reward is still there for a later interaction.
            if (rewardRequested == null)
            {
                return;
            }

            // The pending flag is set and the trigger disabled before the event is raised, so a
            // reentrant interaction during the handler is rejected.
            _isRewardPending = true;
            _trigger.SetAvailable(false);
            try
            {
                rewardRequested.Invoke(_preparedOffer);
            }
            catch
            {
                // If a handler throws, the pending state is rolled back and the trigger re-enabled
                // so the reward can be requested again. The exception then propagates.
                _isRewardPending = false;
                _trigger.SetAvailable(true);
                throw;
            }
        }

        /// <summary>
        /// Counts Room entries from the start of the route through the current index inclusive.
        /// Example: entries Room, non-room, Room with current index 2 give ordinal 2.
        /// </summary>
        private int ResolveCurrentRoomOrdinal()
        {
            int currentIndex = _routeState.CurrentIndex;
            int roomOrdinal = 0;
            for (int index = 0; index <= currentIndex; index++)
            {
                if (_routeState.Route.Entries[index].Kind == RunRouteEntryKind.Room)
                {
                    roomOrdinal++;
                }
            }

            // Zero means there is no Room at or before the current index, which cannot be a valid
            // room ordinal.
            if (roomOrdinal <= 0)
            {
                throw new InvalidOperationException(
                    "Текущая Room-сцена не получила корректный порядковый номер.");
            }
            return roomOrdinal;
        }

        private void SubscribeToRunState()
        {
            if (_isRunStateSubscribed)
            {
                return;
            }
            _appRunCoordinator.StateChanged += OnAppRunStateChanged;
            _isRunStateSubscribed = true;
        }

        private void UnsubscribeFromRunState()
        {
            if (!_isRunStateSubscribed)
            {
                return;
            }
            _appRunCoordinator.StateChanged -= OnAppRunStateChanged;
            _isRunStateSubscribed = false;
        }

        private void SetTriggerAvailable(bool isAvailable)
        {
            if (_trigger == null)
            {
                return;
            }
            _trigger.SetAvailable(isAvailable);
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(RunCardRewardSceneService));
            }
        }

        /// <summary>
        /// Проверяет, доступен ли pending reward для <see cref="TryRerollPendingReward"/>.
        /// Reroll доступен, когда карточка <see cref="RunCardIds.UtilityReroll"/> присутствует в loadout,
        /// рерола ещё не было (<c>RerollIndex == 0</c>) и reward не подтверждён.
        /// </summary>
        public bool CanRerollPendingReward()
        {
            return !_isDisposed
                && _isInitialized
                && _isRouteResolved
                && _isRewardPending
                && _preparedOffer != null
                && _preparedOffer.RerollIndex == 0
                && _progressionState.HasCard(RunCardIds.UtilityReroll);
        }

        /// <summary>
        /// Выполняет reroll pending reward, видимый игроку.
        /// Loadout берётся из текущего <c>_progressionState.Capture()</c> на момент reroll.
        /// Детерминированный генератор <see cref="RunCardOfferGenerator"/>
        /// переиспользуется с тем же seed и порядковым номером выдачи и новым rerollIndex.
        /// </summary>
        /// <param name="offer">Новый pending offer либо <c>null</c> при отказе.</param>
        public bool TryRerollPendingReward(out RunCardOffer offer)
        {
            EnsureNotDisposed();
            offer = null;
            if (!CanRerollPendingReward())
            {
                return false;
            }

            // The offer's own RewardOrdinal is reused below, so the reroll keeps the same reward
            // point while the reroll index advances.
            RunCardOffer current = _preparedOffer;
            if (current.RerollIndex == int.MaxValue)
            {
                throw new InvalidOperationException(
                    "Reroll index достиг предельного значения.");
            }

            int nextRerollIndex = current.RerollIndex + 1;
            // On failure the current offer stays pending and unchanged, and offer remains null.
            if (!_offerGenerator.TryGenerate(
                    _routeState.Route.Seed,
                    current.RewardOrdinal,
                    nextRerollIndex,
                    _progressionState.Capture(),
                    out RunCardOffer rerolled,
                    previousOffer: current))
            {
                return false;
            }

            // The reward stays pending. CompletePendingReward still checks the unchanged
            // _rewardSequenceIndex, so a reroll does not move the reward step.
            _preparedOffer = rerolled;
            offer = rerolled;
            return true;
        }
    }
}
