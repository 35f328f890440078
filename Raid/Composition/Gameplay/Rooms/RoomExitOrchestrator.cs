/*
 * Drives a room's exits at runtime. Initialize subscribes to each exit's trigger and to its gate's
 * approach zone, and records player contacts per exit in an ExitRuntimeState. Each Tick first
 * rethrows a failure left by an earlier transition, then drops stale contacts, recomputes
 * availability (exit condition plus a living player), opens gates the player stands at, and
 * finally starts at most one transition. That transition runs fire-and-forget through
 * AppRunCoordinator and reports back only through the running flag and the pending failure.
 * Initialize must precede Tick and GetAccessStatus, and Dispose unsubscribes everything.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Raid.Application.Audio;
using Raid.Application.Lifetime;
using Raid.Application.Run;
using Raid.Core.Results;
using Raid.Gameplay.Rooms;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Unity.Runtime;
using Raid.Unity.Audio;
using UnityEngine;

namespace Raid.Composition.Gameplay.Rooms
{
    /// <summary>
    /// Применяет runtime-правила выходов комнаты.
    /// </summary>
    /// <remarks>
    /// Gameplay-данные выхода принадлежат <see cref="RoomAuthoring"/>,
    /// а переход RunSession выполняется <see cref="AppRunCoordinator"/>.
    /// <see cref="Dispose"/> безопасен и идемпотентен.
    /// </remarks>
    public sealed class RoomExitOrchestrator : IDisposable
    {
        private readonly AppRunCoordinator _appRunCoordinator;
        private readonly SceneLifetime _sceneLifetime;
        private readonly RoomCombatStateService _roomCombatState;
        private readonly SceneWorld _sceneWorld;
        /// <summary>
        /// Set in Initialize; a collider counts as a player contact only when its rigidbody carries
        /// this exact instance.
        /// </summary>
        private PlayerRuntime? _playerRuntime;
        private ISceneSoundService? _sceneSoundService;

        /// <summary>
        /// Exits in authored order. Tick scans this list, so the earliest eligible exit wins when
        /// the player touches several.
        /// </summary>
        private readonly List<ExitRuntimeState> _exitStates = new();
        /// <summary>
        /// Maps event senders back to their state; Initialize rejects a gate that would map to two
        /// exits.
        /// </summary>
        private readonly Dictionary<RoomExit2D, ExitRuntimeState> _stateByExit = new();
        private readonly Dictionary<RoomExitGate2D, ExitRuntimeState> _stateByGate = new();
        /// <summary>
        /// Written by the asynchronous transition when it fails outside teardown, and rethrown by
        /// the next Tick so the error surfaces on a synchronous call.
        /// </summary>
        private Exception? _pendingTransitionFailure;
        /// <summary>
        /// Set when a transition starts and cleared only when it ends without teardown. While it is
        /// set, no other transition starts and contact episodes are not re-armed.
        /// </summary>
        private bool _isTransitionRunning;
        private bool _isInitialized;
        private bool _isDisposed;

        /// <summary>
        /// Создаёт orchestrator выходов комнаты.
        /// </summary>
        /// <param name="appRunCoordinator">Application-coordinator текущего Run.</param>
        /// <param name="sceneLifetime">Lifetime текущей gameplay-сцены.</param>
        /// <param name="roomCombatState">Состояние очистки комнаты.</param>
        /// <param name="sceneWorld">Корневое канонического состояния текущей сцены.</param>
        public RoomExitOrchestrator(
            AppRunCoordinator appRunCoordinator,
            SceneLifetime sceneLifetime,
            RoomCombatStateService roomCombatState,
            SceneWorld sceneWorld)
        {
            _appRunCoordinator = appRunCoordinator ?? throw new ArgumentNullException(nameof(appRunCoordinator));
            _sceneLifetime = sceneLifetime ?? throw new ArgumentNullException(nameof(sceneLifetime));
            _roomCombatState = roomCombatState ?? throw new ArgumentNullException(nameof(roomCombatState));
            _sceneWorld = sceneWorld ?? throw new ArgumentNullException(nameof(sceneWorld));
        }

        /// <summary>
        /// Инициализирует orchestrator авторинговыми выходами текущей комнаты.
        /// </summary>
        /// <param name="room">Room Authoring текущей сцены.</param>
        /// <param name="playerRuntime">Runtime игрока текущей сцены.</param>
        /// <param name="sceneSoundService">Контекстный sound-service текущей сцены.</param>
        public void Initialize(
            RoomAuthoring room,
            PlayerRuntime playerRuntime,
            ISceneSoundService sceneSoundService)
        {
            EnsureNotDisposed();

            if (_isInitialized)
            {
                throw new InvalidOperationException("RoomExitOrchestrator уже инициализирован.");
            }

            if (room == null)
            {
                throw new ArgumentNullException(nameof(room));
            }

            if (playerRuntime == null)
            {
                throw new ArgumentNullException(nameof(playerRuntime));
            }

            if (sceneSoundService is null)
            {
                throw new ArgumentNullException(nameof(sceneSoundService));
            }

            if (!playerRuntime.IsInitialized)
            {
                throw new InvalidOperationException("Player Runtime должен быть инициализирован до Room Exit.");
            }

            // Player colliders are matched against this room's exits, so both objects must share a
            // scene; the room's own configuration is then checked against that scene.
            if (playerRuntime.gameObject.scene != room.gameObject.scene)
            {
                throw new InvalidOperationException(
                    "Player Runtime и RoomAuthoring должны принадлежать одной сцене.");
            }

            if (!_roomCombatState.IsInitialized)
            {
                throw new InvalidOperationException(
                    "RoomCombatStateService должен быть обновлён до Room Exit.");
            }

            room.ValidateConfiguration(room.gameObject.scene);

            _playerRuntime = playerRuntime;
            _sceneSoundService = sceneSoundService;

            // Any failure while registering, such as a gate shared by two exits, disposes the
            // orchestrator and removes the handlers already attached. The instance stays disposed
            // afterwards, so a new one is needed.
            try
            {
                IReadOnlyList<RoomExitEntry> exits = room.Exits;

                for (int exitIndex = 0; exitIndex < exits.Count; exitIndex++)
                {
                    RoomExitEntry entry = exits[exitIndex];
                    var state = new ExitRuntimeState(entry);

                    _exitStates.Add(state);
                    // Dictionary.Add throws if the same exit appears twice in the room's list;
                    // that exception also goes to the catch below.
                    _stateByExit.Add(entry.Exit, state);

                    entry.Exit.TriggerEntered += OnTriggerEntered;
                    entry.Exit.TriggerExited += OnTriggerExited;

                    RoomExitGate2D? gate = entry.Exit.Gate;

                    if (gate != null)
                    {
                        if (!_stateByGate.TryAdd(gate, state))
                        {
                            throw new InvalidOperationException(
                                $"Gate '{gate.name}' зарегистрирован более чем для одного Room Exit.");
                        }

                        gate.ApproachEntered += OnGateApproachEntered;
                        gate.ApproachExited += OnGateApproachExited;
                    }
                }

                // The first refresh pushes a presentation state to every exit, because no exit has
                // its availability initialized yet.
                RefreshExitPresentationStates();
                _isInitialized = true;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Проверяет runtime-условия выхода после завершения authoritative room-подобия.
        /// </summary>
        public void Tick()
        {
            EnsureReady();

            // The stored failure is cleared before throwing, so it is reported once, with the
            // original kept as the inner exception.
            if (_pendingTransitionFailure is not null)
            {
                Exception failure = _pendingTransitionFailure;
                _pendingTransitionFailure = null;

                throw new InvalidOperationException(
                    "Room Exit transition завершился необработанной ошибкой.",
                    failure);
            }

            // Pruning before the refresh stops gates from opening for contacts whose collider was
            // destroyed, disabled, deactivated or no longer on the bound player, whether or not an
            // exit event arrived for them.
            PruneInvalidContacts();
            RefreshExitPresentationStates();

            // Presentation and gates keep updating while a transition runs; only starting a new
            // one is blocked.
            if (_isTransitionRunning)
            {
                return;
            }

            // Отдельная очистка гарантирует, что выход из триггера не рвёт старт перехода:
            // проверка использует последнюю фиксированную границу симуляции.
            for (int index = 0; index < _exitStates.Count; index++)
            {
                ExitRuntimeState state = _exitStates[index];

                // Example: the player touches two exits, the first already consumed and the second
                // available; the loop skips the first and starts the second, and returns after
                // that one start.
                if (state.EpisodeConsumed ||
                    state.PlayerContacts.Count == 0 ||
                    !state.IsAvailable)
                {
                    continue;
                }

                StartTransition(state);
                return;
            }
        }

        /// <summary>
        /// Отключает triggers, очищает runtime-сценарии и запрещает дальнейшее использование.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls return at once. This also runs from Initialize's failure path, where
            // only some exits may be subscribed; removing a handler that was never added does
            // nothing.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            for (int index = 0; index < _exitStates.Count; index++)
            {
                RoomExit2D exit = _exitStates[index].Entry.Exit;

                // A destroyed exit compares equal to null in Unity, so it is skipped and its
                // handlers are not removed here.
                if (exit == null)
                {
                    continue;
                }

                exit.TriggerEntered -= OnTriggerEntered;
                exit.TriggerExited -= OnTriggerExited;

                RoomExitGate2D? gate = exit.Gate;

                if (gate != null)
                {
                    gate.ApproachEntered -= OnGateApproachEntered;
                    gate.ApproachExited -= OnGateApproachExited;
                }
            }

            _exitStates.Clear();
            _stateByExit.Clear();
            _stateByGate.Clear();
            _playerRuntime = null;
            _pendingTransitionFailure = null;
            _playerRuntime = null;
            _sceneSoundService = null;
            _isTransitionRunning = false;
            _isInitialized = false;
        }

        private void OnTriggerEntered(RoomExit2D roomExit, Collider2D other)
        {
            // Events arriving before Initialize has finished or after Dispose are ignored.
            if (_isDisposed || !_isInitialized)
            {
                return;
            }

            // An unregistered sender means subscriptions and lookups disagree, so entry throws,
            // whereas the exit handlers below just ignore it.
            if (!_stateByExit.TryGetValue(roomExit, out ExitRuntimeState? state))
            {
                throw new InvalidOperationException(
                    $"Выход '{roomExit.name}' не зарегистрирован Room Exit runtime.");
            }

            if (!IsActivePlayerCollider(other))
            {
                return;
            }

            // Contact is tracked per collider, so a player with several colliders stays in the
            // episode until the last one leaves.
            bool wasInEpisode = state.PlayerContacts.Count > 0;

            if (!state.PlayerContacts.Add(other))
            {
                return;
            }

            // Новый эпизод контакта допускается только после полного выхода игрока.
            if (!wasInEpisode && !_isTransitionRunning)
            {
                // Example: the player enters, a transition starts and fails, and EpisodeConsumed
                // stays true, so standing still does not retry. Leaving fully and re-entering
                // after the running flag is cleared re-arms the exit; re-entering while a
                // transition still runs does not.
                state.EpisodeConsumed = false;
            }
        }
        private void OnGateApproachEntered(RoomExitGate2D gate, Collider2D other)
        {
            if (_isDisposed || !_isInitialized)
            {
                return;
            }

            if (!_stateByGate.TryGetValue(gate, out ExitRuntimeState? state))
            {
                throw new InvalidOperationException(
                    $"Gate '{gate.name}' не зарегистрирован Room Exit runtime.");
            }

            if (!IsActivePlayerCollider(other))
            {
                return;
            }

            // Gate contacts only decide whether the gate may open; they play no part in starting a
            // transition.
            state.GatePlayerContacts.Add(other);
        }

        private void OnGateApproachExited(RoomExitGate2D gate, Collider2D other)
        {
            if (_isDisposed || !_isInitialized)
            {
                return;
            }

            if (!_stateByGate.TryGetValue(gate, out ExitRuntimeState? state))
            {
                return;
            }

            state.GatePlayerContacts.Remove(other);
        }

        private void OnTriggerExited(RoomExit2D roomExit, Collider2D other)
        {
            if (_isDisposed || !_isInitialized)
            {
                return;
            }

            if (!_stateByExit.TryGetValue(roomExit, out ExitRuntimeState? state))
            {
                return;
            }

            // Removing a collider that was never added does nothing, so non-player colliders need
            // no filtering here.
            state.PlayerContacts.Remove(other);
        }

        private void RefreshExitPresentationStates()
        {
            bool isPlayerAlive = IsAuthoritativePlayerAlive();

            for (int index = 0; index < _exitStates.Count; index++)
            {
                RefreshExitPresentationState(_exitStates[index], isPlayerAlive);
            }
        }

        private void RefreshExitPresentationState(ExitRuntimeState state, bool isPlayerAlive)
        {
            // Смерть игрока отменяет UX-состояние без сброса authoritative условия комнаты.
            var isAvailable = isPlayerAlive && IsConditionSatisfied(state.Entry.Condition);
            // Presentation is pushed only on the first refresh or on a change. An exit that turns
            // available when the room is cleared gets one call, not one per tick.
            var availabilityChanged = !state.IsAvailabilityInitialized ||
                state.IsAvailable != isAvailable;

            state.IsAvailable = isAvailable;
            state.IsAvailabilityInitialized = true;

            if (availabilityChanged)
            {
                state.Entry.Exit.ApplyPresentationState(
                    new RoomExitPresentationState(isAvailable));
            }

            // Gates are only tried while the exit is available; a gate whose open request was
            // already accepted is skipped inside TryOpenGate.
            if (isAvailable)
            {
                TryOpenGate(state);
            }
        }

        private void PruneInvalidContacts()
        {
            for (int index = 0; index < _exitStates.Count; index++)
            {
                ExitRuntimeState state = _exitStates[index];

                state.PlayerContacts.RemoveWhere(IsInvalidPlayerContact);
                state.GatePlayerContacts.RemoveWhere(IsInvalidPlayerContact);
            }
        }

        private bool IsInvalidPlayerContact(Collider2D? collider)
        {
            return !IsActivePlayerCollider(collider);
        }

        /// <summary>
        /// A collider counts only if it is enabled, sits on an active object and has an attached
        /// Rigidbody2D whose PlayerRuntime component is the bound instance; any other PlayerRuntime
        /// is rejected.
        /// </summary>
        private bool IsActivePlayerCollider(Collider2D? collider)
        {
            if (collider == null ||
                !collider.enabled ||
                !collider.gameObject.activeInHierarchy)
            {
                return false;
            }

            Rigidbody2D? body = collider.attachedRigidbody;

            if (body == null)
            {
                return false;
            }

            PlayerRuntime? playerRuntime = body.GetComponent<PlayerRuntime>();

            return playerRuntime != null && ReferenceEquals(playerRuntime, _playerRuntime);
        }

        /// <summary>
        /// An unknown enum value throws rather than being treated as open or locked.
        /// </summary>
        private bool IsConditionSatisfied(RoomExitCondition condition)
        {
            return condition switch
            {
                RoomExitCondition.None => true,
                RoomExitCondition.ClearRoom => _roomCombatState.IsCleared,

                _ => throw new ArgumentOutOfRangeException(
                    nameof(condition),
                    condition,
                    "Неизвестное условие Room Exit.")
            };
        }

        private void TryOpenGate(ExitRuntimeState state)
        {
            RoomExitGate2D? gate = state.Entry.Exit.Gate;

            // Opening needs an available exit and at least one current player contact with the
            // gate's approach zone.
            if (gate == null ||
                gate.IsOpenRequested ||
                !state.IsAvailable ||
                state.GatePlayerContacts.Count == 0)
            {
                return;
            }

            // Пересечение закрытого collider не считается UX-подходом: игрок должен создать
            // новый active player-to-gate contact после открытия проёма.
            // Gate принадлежит выходу и cleanup-ится вместе с контекстным Room Exit.
            if (!gate.TryRequestOpen())
            {
                return;
            }

            // The sound plays only when TryRequestOpen accepts, at the centre of the gate's
            // blocking collider. The service is set in Initialize before the first refresh can
            // reach this line.
            _sceneSoundService!.PlayAt(AudioCueId.RoomExit, gate.BlockingCollider.bounds.center);
        }

        /// <summary>
        /// Возвращает read-only summary для пользовательских подсказок текущей комнаты.
        /// </summary>
        /// <returns>Текущее aggregate-состояние выходов комнаты.</returns>
        public RoomExitAccessStatus GetAccessStatus()
        {
            // Unlike the presentation refresh, this ignores whether the player is alive and reads
            // only conditions and gate state. Priority runs Open, then Available, then
            // ApproachRequired, then LockedByRoomClear, then None.
            EnsureReady();

            var hasLockedClearCondition = false;
            var hasApproachRequired = false;
            var hasAvailable = false;

            for (int index = 0; index < _exitStates.Count; index++)
            {
                ExitRuntimeState state = _exitStates[index];
                RoomExitGate2D? gate = state.Entry.Exit.Gate;

                // Any gate with an accepted open request decides the result at once, whatever the
                // exits after it look like.
                if (gate != null && gate.IsOpenRequested)
                {
                    return RoomExitAccessStatus.Open;
                }

                if (IsConditionSatisfied(state.Entry.Condition))
                {
                    if (gate == null)
                    {
                        hasAvailable = true;
                    }
                    else
                    {
                        hasApproachRequired = true;
                    }

                    continue;
                }

                // Example: an ungated ClearRoom exit in an uncleared room plus a None exit with a
                // closed gate gives ApproachRequired, because a satisfied exit outranks a locked
                // one.
                if (state.Entry.Condition == RoomExitCondition.ClearRoom)
                {
                    hasLockedClearCondition = true;
                }
            }

            if (hasAvailable)
            {
                return RoomExitAccessStatus.Available;
            }

            if (hasApproachRequired)
            {
                return RoomExitAccessStatus.ApproachRequired;
            }

            return hasLockedClearCondition ? RoomExitAccessStatus.LockedByRoomClear : RoomExitAccessStatus.None;
        }

        /// <summary>
        /// Contact, condition and aliveness are checked again against the authoritative frame when
        /// the transition would start. If any check fails, EpisodeConsumed stays false and the next
        /// Tick tries again.
        /// </summary>
        private bool CanStartTransition(ExitRuntimeState state)
        {
            if (!TryGetAuthoritativePlayerFrame(out CreatureSimulationFrame playerFrame))
            {
                return false;
            }

            return RoomExitTransitionEligibility.CanStart(
                state.PlayerContacts.Count > 0,
                IsConditionSatisfied(state.Entry.Condition),
                playerFrame.LifecyclePhase,
                playerFrame.CombatState.IsAlive);
        }

        private bool IsAuthoritativePlayerAlive()
        {
            if (TryGetAuthoritativePlayerFrame(out CreatureSimulationFrame playerFrame))
            {
                return RoomExitTransitionEligibility.IsPlayerAlive(
                    playerFrame.LifecyclePhase,
                    playerFrame.CombatState.IsAlive);
            }

            return false;
        }

        /// <summary>
        /// The frame counts only if the scene world has one, it is initialized and its entity
        /// matches the bound player. Otherwise the player is treated as not alive, which makes
        /// every exit unavailable.
        /// </summary>
        private bool TryGetAuthoritativePlayerFrame(out CreatureSimulationFrame playerFrame)
        {
            if (_playerRuntime == null ||
                !_sceneWorld.TryGetPlayerSimulationFrame(out playerFrame) ||
                !playerFrame.IsInitialized ||
                playerFrame.EntityId != _playerRuntime.EntityId)
            {
                playerFrame = default;
                return false;
            }

            return true;
        }

        private void StartTransition(ExitRuntimeState state)
        {
            if (_isTransitionRunning ||
                state.EpisodeConsumed ||
                !CanStartTransition(state))
            {
                return;
            }

            // Both flags are set before the call, so no second start can slip in while the first
            // await is pending.
            state.EpisodeConsumed = true;
            _isTransitionRunning = true;

            // Fire-and-forget boundary ниже обязан перехватывать все исключения.
            ExecuteTransitionAsync();
        }

        /// <summary>
        /// The returned task is never awaited, so every outcome must become a flag change, a log
        /// entry or a stored failure.
        /// </summary>
        private async Task ExecuteTransitionAsync()
        {
            try
            {
                // Without a next scene, the run is completed instead of moving on; only a
                // successful result carrying true counts as done.
                if (!_appRunCoordinator.HasNextRunScene())
                {
                    Result<bool, AppRunOperationFailure> runCompletion =
                        await _appRunCoordinator.RequestCurrentRunCompletionAsync(_sceneLifetime.Token);

                    // After success the running flag stays set, so this orchestrator starts no
                    // further transition.
                    if (runCompletion.IsSuccess && runCompletion.Value)
                    {
                        return;
                    }

                    // When disposal or scene teardown lies behind the failure, the flag is left as
                    // is and nothing is logged.
                    if (_isDisposed ||
                        _sceneLifetime.IsCancellationRequested)
                    {
                        return;
                    }

                    // Clearing the flag lets another exit start; the exit already consumed needs a
                    // fresh contact episode.
                    _isTransitionRunning = false;

                    Debug.LogWarning(
                        $"Room Exit не смог зафиксировать завершение последней комнаты Run: {runCompletion.Error}.");
                    return;
                }

                Result<RunSceneEntryResult, AppRunOperationFailure> transitionResult =
                    await _appRunCoordinator.TransitionNextRunSceneAsync(_sceneLifetime.Token);

                if (transitionResult.IsSuccess)
                {
                    return;
                }

                if (_isDisposed ||
                    _sceneLifetime.IsCancellationRequested)
                {
                    return;
                }

                _isTransitionRunning = false;

                Debug.LogWarning(
                    $"Room Exit transition к следующей сцене маршрута не выполнен: {transitionResult.Error}.");
            }
            catch (OperationCanceledException)
            {
                // A cancellation that came from neither the scene lifetime nor disposal only
                // clears the flag, with no log and no stored failure.
                if (_isDisposed ||
                    _sceneLifetime.IsCancellationRequested)
                {
                    return;
                }

                _isTransitionRunning = false;
            }
            catch (Exception exception)
            {
                // During disposal or scene teardown, the exception is logged here instead of being
                // stored, since Dispose clears the pending failure and a disposed instance rejects
                // Tick.
                if (_isDisposed ||
                    _sceneLifetime.IsCancellationRequested)
                {
                    Debug.LogException(exception);
                    return;
                }

                _isTransitionRunning = false;
                // Stored for the next Tick, which rethrows it.
                _pendingTransitionFailure = exception;
            }
        }

        private void EnsureReady()
        {
            EnsureNotDisposed();

            if (!_isInitialized)
            {
                throw new InvalidOperationException("RoomExitOrchestrator ещё не инициализирован.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(RoomExitOrchestrator));
            }
        }

        /// <summary>
        /// Mutable per-exit state owned by the orchestrator. It holds the authored entry, the live
        /// player colliders in the exit trigger and in the gate approach zone, the last pushed
        /// availability, and whether the current contact episode has already started a transition.
        /// </summary>
        private sealed class ExitRuntimeState
        {
            public ExitRuntimeState(RoomExitEntry entry)
            {
                Entry = entry ?? throw new ArgumentNullException(nameof(entry));
            }

            public RoomExitEntry Entry { get; }
            public HashSet<Collider2D> PlayerContacts { get; } = new();
            public HashSet<Collider2D> GatePlayerContacts { get; } = new();
            /// <summary>
            /// False until the first refresh, which forces a presentation push even for an exit
            /// that starts out unavailable.
            /// </summary>
            public bool IsAvailabilityInitialized { get; set; }
            public bool IsAvailable { get; set; }
            public bool EpisodeConsumed { get; set; }
        }
    }
}
