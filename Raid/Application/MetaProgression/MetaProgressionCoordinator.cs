/*
 * Serializes every change to the Meta progression aggregate and the completed narrative
 * interactions behind one shared bootstrap load and a one-slot semaphore, and persists both as one
 * combined snapshot. Save, commit, narrative completion and explicit flush each retry a remembered
 * failed settlement first and stop if that retry fails; settle and wipe skip that retry. Every
 * mutating path captures a snapshot before changing memory and restores it when the save fails or
 * is cancelled. Only a failed settlement is also remembered for retry, in a single slot that a
 * later failed settlement overwrites.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.Narrative;
using Raid.Core.Narrative;
using Raid.Core.Results;

namespace Raid.Application.MetaProgression
{
    /// <summary>
    /// Единственный runtime owner Meta store после bootstrap initialization.
    /// </summary>
    /// <remarks>
    /// Все операции сериализуются через operation gate и сохраняются до завершения awaited task.
    /// Settlement, который не удалось сохранить, запоминается как pending и повторяется перед
    /// следующей Meta operation; остальные mutations при save failure откатываются в памяти.
    /// </remarks>
    public sealed class MetaProgressionCoordinator
    {
        /// <summary>
        /// Meta aggregate; each path that changes it captures a snapshot first so it can be rolled
        /// back.
        /// </summary>
        private readonly MetaProgressionState _state;
        /// <summary>
        /// Completed narrative interactions; persisted inside the Meta snapshot, not by a
        /// repository of their own.
        /// </summary>
        private readonly NarrativeInteractionState _narrativeState;
        private readonly IMetaProgressionRepository _repository;
        /// <summary>
        /// Guards only the check-and-replace of _initializationTask, never the load itself.
        /// </summary>
        private readonly object _initializationSync = new object();
        /// <summary>
        /// One slot, so only one operation at a time runs between WaitAsync and Release; WaitAsync
        /// is used instead of lock because the guarded code awaits storage I/O.
        /// </summary>
        private readonly SemaphoreSlim _operationGate = new SemaphoreSlim(1, 1);
        private Task _initializationTask;
        /// <summary>
        /// The two fields below mean something only while this is true; they are set by
        /// RememberPending and cleared by ClearPendingIfMatches or WipeAsync.
        /// </summary>
        private bool _hasPendingSettlement;
        private RunMetaExperienceSettlementSource _pendingSettlementSource;
        private RunMetaExperienceSettlementReason _pendingSettlementReason;

        /// <summary>
        /// Создаёт coordinator из aggregate и явного repository.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="state" /> или <paramref name="repository" /> равен null.
        /// </exception>
        public MetaProgressionCoordinator(
            MetaProgressionState state,
            IMetaProgressionRepository repository)
            : this(state, new NarrativeInteractionState(), repository)
        {
        }

        /// <summary>
        /// Создаёт coordinator из category-owned Meta и Narrative aggregates.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="state" />, <paramref name="narrativeState" /> или
        /// <paramref name="repository" /> равен null.
        /// </exception>
        public MetaProgressionCoordinator(
            MetaProgressionState state,
            NarrativeInteractionState narrativeState,
            IMetaProgressionRepository repository)
        {
            // The two-argument constructor passes an empty narrative state here; the bootstrap
            // load overwrites it anyway.
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _narrativeState = narrativeState ?? throw new ArgumentNullException(nameof(narrativeState));
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        /// <summary>
        /// True после успешного завершения bootstrap load.
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Статус последнего bootstrap load или wipe.
        /// </summary>
        public MetaProgressionLoadStatus LastLoadStatus { get; private set; }

        /// <summary>
        /// True, пока ранее неудачный settlement ещё не записан и ожидает retry.
        /// </summary>
        public bool HasPendingSettlement => _hasPendingSettlement;

        /// <summary>
        /// Выполняет idempotent bootstrap load и восстанавливает balance перед mutation.
        /// </summary>
        public Task InitializeAsync(CancellationToken cancellationToken)
        {
            // All callers share one task, so the load runs once; the token of the first caller is
            // the one that governs it, and a failed or cancelled task is replaced on the next call.
            lock (_initializationSync)
            {
                if (_initializationTask == null
                    || _initializationTask.IsFaulted
                    || _initializationTask.IsCanceled)
                {
                    // Until its first await, the new task runs synchronously inside the lock;
                    // after that the lock is already released.
                    _initializationTask = InitializeCoreAsync(cancellationToken);
                }

                return _initializationTask;
            }
        }

        /// <summary>
        /// Сохраняет текущий state без content delta.
        /// </summary>
        /// <exception cref="OperationCanceledException">
        /// <paramref name="cancellationToken" /> отменён до commit.
        /// </exception>
        public async Task<Result<long, MetaProgressionSaveFailure>> SaveAsync(
            CancellationToken cancellationToken)
        {
            // The load is awaited before the gate is taken, so a failed load throws without
            // holding the gate.
            await InitializeAsync(cancellationToken);
            // The gate is taken outside the try, so a cancelled wait never reaches the finally and
            // never releases a slot it did not get.
            await _operationGate.WaitAsync(cancellationToken);
            try
            {
                // Returns Success(0) when nothing is pending, so only a failed retry blocks this
                // save.
                Result<long, MetaProgressionSaveFailure> pendingResult =
                    await FlushPendingUnderGateAsync(cancellationToken);
                if (pendingResult.IsFailure)
                {
                    return pendingResult;
                }

                return await _repository.SaveAsync(CapturePersistentSnapshot(), cancellationToken);
            }
            finally
            {
                _operationGate.Release();
            }
        }

        /// <summary>
        /// Применяет category-owned Meta mutation и rollback memory при save failure.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="mutation" /> равен null.</exception>
        public async Task<Result<long, MetaProgressionSaveFailure>> CommitMutationAsync(
            Action<MetaProgressionState> mutation,
            CancellationToken cancellationToken)
        {
            if (mutation == null)
            {
                throw new ArgumentNullException(nameof(mutation));
            }

            await InitializeAsync(cancellationToken);
            await _operationGate.WaitAsync(cancellationToken);
            // Declared outside the try so the catch blocks can tell whether memory was already
            // changed; it stays null when the pending retry fails, and that retry rolls back its
            // own changes.
            MetaProgressionSnapshot? previousSnapshot = null;
            try
            {
                Result<long, MetaProgressionSaveFailure> pendingResult =
                    await FlushPendingUnderGateAsync(cancellationToken);
                if (pendingResult.IsFailure)
                {
                    return pendingResult;
                }

                previousSnapshot = _state.CaptureSnapshot();
                // The mutation runs under the gate; if it throws, the catch below restores the
                // snapshot.
                mutation(_state);
                Result<long, MetaProgressionSaveFailure> saveResult = await _repository.SaveAsync(
                    CapturePersistentSnapshot(),
                    cancellationToken);
                if (saveResult.IsFailure)
                {
                    // The change is only rolled back, not remembered for retry as a settlement
                    // would be; the caller must repeat it.
                    _state.Restore(previousSnapshot);
                }

                return saveResult;
            }
            catch (OperationCanceledException)
            {
                // Reached when cancellation interrupts the save after the mutation; memory then
                // matches the last state that was saved.
                if (previousSnapshot != null)
                {
                    _state.Restore(previousSnapshot);
                }

                throw;
            }
            catch
            {
                // Any other exception, including one thrown by the mutation delegate, gets the
                // same rollback before it is rethrown.
                if (previousSnapshot != null)
                {
                    _state.Restore(previousSnapshot);
                }

                throw;
            }
            finally
            {
                _operationGate.Release();
            }
        }

        /// <summary>
        /// Помечает narrative interaction завершённой и сохраняет её вместе с Meta aggregate.
        /// </summary>
        /// <exception cref="OperationCanceledException">
        /// Уже начавшийся метод может завершиться отмененной <see cref="Task" />, если
        /// <paramref name="cancellationToken" /> отменяет ожидание coordinator или storage I/O.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="interactionId" /> не инициализирован.
        /// </exception>
        /// <returns>
        /// True, когда interaction была открыта; false, если она уже была completed.
        /// </returns>
        public async Task<Result<bool, MetaProgressionSaveFailure>> CompleteNarrativeInteractionAsync(
            NarrativeInteractionId interactionId,
            CancellationToken cancellationToken)
        {
            if (!interactionId.IsInitialized)
            {
                throw new ArgumentException(
                    "Narrative Interaction Id должен быть инициализирован.",
                    nameof(interactionId));
            }

            await InitializeAsync(cancellationToken);
            await _operationGate.WaitAsync(cancellationToken);
            NarrativeInteractionSnapshot? previousSnapshot = null;
            try
            {
                Result<long, MetaProgressionSaveFailure> pendingResult =
                    await FlushPendingUnderGateAsync(cancellationToken);
                if (pendingResult.IsFailure)
                {
                    // The pending retry reports a long result; only its error is carried into the
                    // bool result.
                    return Result<bool, MetaProgressionSaveFailure>.Failure(pendingResult.Error);
                }

                // An interaction that is already completed returns false without any storage
                // write.
                if (_narrativeState.HasCompleted(interactionId))
                {
                    return Result<bool, MetaProgressionSaveFailure>.Success(false);
                }

                previousSnapshot = _narrativeState.CaptureSnapshot();
                // HasCompleted just returned false under the gate, so Complete is expected to add
                // the id and return true here.
                bool completed = _narrativeState.Complete(interactionId);
                Result<long, MetaProgressionSaveFailure> saveResult = await _repository.SaveAsync(
                    CapturePersistentSnapshot(),
                    cancellationToken);
                if (saveResult.IsFailure)
                {
                    // Only narrative state is rolled back, because this method did not change the
                    // Meta aggregate.
                    _narrativeState.Restore(previousSnapshot);
                    return Result<bool, MetaProgressionSaveFailure>.Failure(saveResult.Error);
                }

                return Result<bool, MetaProgressionSaveFailure>.Success(completed);
            }
            catch (OperationCanceledException)
            {
                if (previousSnapshot != null)
                {
                    _narrativeState.Restore(previousSnapshot);
                }

                throw;
            }
            catch
            {
                if (previousSnapshot != null)
                {
                    _narrativeState.Restore(previousSnapshot);
                }

                throw;
            }
            finally
            {
                _operationGate.Release();
            }
        }

        /// <summary>
        /// Идемпотентно переводит experience завершённого Run в meta-balance.
        /// </summary>
        /// <exception cref="OperationCanceledException">
        /// Уже начавшийся метод может завершиться отмененной <see cref="Task" />, если
        /// <paramref name="cancellationToken" /> отменяет ожидание coordinator или storage I/O.
        /// </exception>
        /// <exception cref="ArgumentException"><paramref name="source" /> не инициализирован.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="reason" /> не поддержан.</exception>
        /// <exception cref="InvalidOperationException">
        /// Повторное settlement того же Run использует другую
        /// <see cref="RunMetaExperienceSettlementReason" />.
        /// </exception>
        public async Task<Result<long, MetaProgressionSaveFailure>> SettleRunAsync(
            RunMetaExperienceSettlementSource source,
            RunMetaExperienceSettlementReason reason,
            CancellationToken cancellationToken)
        {
            // Arguments are checked before the load and the gate, so bad input throws without
            // waiting.
            if (!source.IsInitialized)
            {
                throw new ArgumentException(
                    "Источник settlement должен быть инициализирован.",
                    nameof(source));
            }

            if (!MetaProgressionSettlementRecord.IsSupportedReason(reason))
            {
                throw new ArgumentOutOfRangeException(nameof(reason));
            }

            await InitializeAsync(cancellationToken);
            await _operationGate.WaitAsync(cancellationToken);
            try
            {
                // No pending retry here; a pending settlement for another run stays pending unless
                // this one fails and replaces it.
                return await SettleRunUnderGateAsync(source, reason, cancellationToken);
            }
            finally
            {
                _operationGate.Release();
            }
        }

        /// <summary>
        /// Повторяет последнюю deferred settlement после failed save.
        /// </summary>
        public async Task<Result<long, MetaProgressionSaveFailure>> FlushPendingSettlementAsync(
            CancellationToken cancellationToken)
        {
            await InitializeAsync(cancellationToken);
            await _operationGate.WaitAsync(cancellationToken);
            try
            {
                return await FlushPendingUnderGateAsync(cancellationToken);
            }
            finally
            {
                _operationGate.Release();
            }
        }

        /// <summary>
        /// Callers must already hold _operationGate, because this reads and changes the pending
        /// fields and state.
        /// </summary>
        private async Task<Result<long, MetaProgressionSaveFailure>> FlushPendingUnderGateAsync(
            CancellationToken cancellationToken)
        {
            if (!_hasPendingSettlement)
            {
                // Zero is also what an already fully settled run returns, so callers can only test
                // IsFailure.
                return Result<long, MetaProgressionSaveFailure>.Success(0L);
            }

            // Repeats the stored settlement; failing again stores the same values again, and
            // success clears them.
            return await SettleRunUnderGateAsync(
                _pendingSettlementSource,
                _pendingSettlementReason,
                cancellationToken);
        }

        /// <summary>
        /// Удаляет owned данные и очищает in-memory balance после успешного удаления.
        /// </summary>
        public async Task<Result<bool, MetaProgressionSaveFailure>> WipeAsync(
            CancellationToken cancellationToken)
        {
            // Wipe does not retry a pending settlement; the pending settlement is dropped below
            // once the delete succeeds.
            await InitializeAsync(cancellationToken);
            await _operationGate.WaitAsync(cancellationToken);
            try
            {
                // Storage is deleted before memory is cleared, so a failed delete leaves memory
                // and pending state unchanged.
                Result<bool, MetaProgressionSaveFailure> deleteResult =
                    await _repository.DeleteAsync(cancellationToken);
                if (deleteResult.IsFailure)
                {
                    return deleteResult;
                }

                _state.Restore(0L);
                _narrativeState.Reset();
                // Clearing the pending slot keeps a later operation from crediting a wiped run
                // again.
                _pendingSettlementSource = default;
                _pendingSettlementReason = default;
                _hasPendingSettlement = false;
                // No reload follows, and IsInitialized stays true, so the next operation does not
                // load again.
                LastLoadStatus = MetaProgressionLoadStatus.Missing;
                return deleteResult;
            }
            finally
            {
                _operationGate.Release();
            }
        }

        private async Task<Result<long, MetaProgressionSaveFailure>> SettleRunUnderGateAsync(
            RunMetaExperienceSettlementSource source,
            RunMetaExperienceSettlementReason reason,
            CancellationToken cancellationToken)
        {
            // Computed before the journal check; for example, a run that earned 120 experience
            // with reason Death has a target of 120.
            long targetCredit = CalculateTargetCredit(source.ExperienceEarnedTotal, reason);
            if (_state.TryGetSettlement(source.RunId, out MetaProgressionSettlementRecord existingRecord))
            {
                // A run keeps the reason it was first settled with; the exception leaves state
                // untouched, and the caller's finally releases the gate.
                if (existingRecord.Reason != reason)
                {
                    throw new InvalidOperationException(
                        "Попытка повторного settlement Run с другой причиной.");
                }

                // If the journal already shows 120 credited against a target of 120, or 150
                // against 120, nothing is saved and zero is returned; the credit is never lowered.
                if (existingRecord.CreditedExperience >= targetCredit)
                {
                    ClearPendingIfMatches(source.RunId, reason);
                    return Result<long, MetaProgressionSaveFailure>.Success(0L);
                }
            }

            // Captured only after the checks, so the early returns and throws above cost no
            // snapshot.
            MetaProgressionSnapshot previousSnapshot = _state.CaptureSnapshot();
            long creditedDelta;
            try
            {
                creditedDelta = _state.ApplySettlement(source.RunId, reason, targetCredit);
                Result<long, MetaProgressionSaveFailure> saveResult = await _repository.SaveAsync(
                    CapturePersistentSnapshot(),
                    cancellationToken);
                if (saveResult.IsFailure)
                {
                    _state.Restore(previousSnapshot);
                    // Memory is rolled back first, and then the same source and reason are stored
                    // so that the next save, commit, narrative completion or flush tries again.
                    RememberPending(source, reason);
                    return Result<long, MetaProgressionSaveFailure>.Failure(saveResult.Error);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled settlement is rolled back but not stored as pending, so nothing
                // retries it later.
                _state.Restore(previousSnapshot);
                throw;
            }

            // Clears the pending slot only when it holds this run with this reason; a pending
            // settlement for another run stays.
            ClearPendingIfMatches(source.RunId, reason);
            return Result<long, MetaProgressionSaveFailure>.Success(creditedDelta);
        }

        private async Task InitializeCoreAsync(CancellationToken cancellationToken)
        {
            // An exception here faults the shared task, so the next InitializeAsync call starts a
            // new load.
            MetaProgressionLoadResult loadResult = await _repository.LoadAsync(cancellationToken);
            // Cancellation after the load keeps state unrestored and IsInitialized false, and the
            // next call starts a new load.
            cancellationToken.ThrowIfCancellationRequested();

            // Both aggregates come from the same loaded snapshot; if the narrative ids hold a
            // duplicate or an uninitialized id, the NarrativeInteractionSnapshot constructor
            // throws and the load fails.
            _state.Restore(loadResult.Snapshot);
            _narrativeState.Restore(CreateNarrativeSnapshot(loadResult.Snapshot));
            LastLoadStatus = loadResult.Status;
            // Set only after both restores succeed.
            IsInitialized = true;
        }

        /// <summary>
        /// Builds the single snapshot that every save writes: Meta state plus the completed
        /// narrative ids, in the ordinal order CaptureSnapshot sorts them into, so equal states
        /// produce equal snapshots.
        /// </summary>
        private MetaProgressionSnapshot CapturePersistentSnapshot()
        {
            NarrativeInteractionSnapshot narrativeSnapshot =
                _narrativeState.CaptureSnapshot();
            var interactionIds = new NarrativeInteractionId[
                narrativeSnapshot.CompletedInteractionCount];
            for (int index = 0; index < interactionIds.Length; index++)
            {
                interactionIds[index] = narrativeSnapshot.GetCompletedInteractionAt(index);
            }

            return _state.CaptureSnapshot().WithCompletedInteractionIds(interactionIds);
        }

        /// <summary>
        /// Reverse of CapturePersistentSnapshot: extracts the narrative ids stored inside a Meta
        /// snapshot during bootstrap.
        /// </summary>
        private static NarrativeInteractionSnapshot CreateNarrativeSnapshot(
            MetaProgressionSnapshot snapshot)
        {
            var interactionIds = new NarrativeInteractionId[snapshot.CompletedInteractionCount];
            for (int index = 0; index < interactionIds.Length; index++)
            {
                interactionIds[index] = snapshot.GetCompletedInteractionAt(index);
            }

            return new NarrativeInteractionSnapshot(interactionIds);
        }

        /// <summary>
        /// There is one pending slot, so a later failed settlement of another run replaces this
        /// one.
        /// </summary>
        private void RememberPending(
            RunMetaExperienceSettlementSource source,
            RunMetaExperienceSettlementReason reason)
        {
            _pendingSettlementSource = source;
            _pendingSettlementReason = reason;
            _hasPendingSettlement = true;
        }

        private void ClearPendingIfMatches(
            Guid runId,
            RunMetaExperienceSettlementReason reason)
        {
            // Both the run id and the reason must match; a different reason for the same run
            // leaves the slot unchanged.
            if (!_hasPendingSettlement
                || _pendingSettlementSource.RunId != runId
                || _pendingSettlementReason != reason)
            {
                return;
            }

            _pendingSettlementSource = default;
            _pendingSettlementReason = default;
            _hasPendingSettlement = false;
        }

        private static long CalculateTargetCredit(
            long experienceEarnedTotal,
            RunMetaExperienceSettlementReason reason)
        {
            // All three supported reasons credit the full total, so a Death or a Completed run
            // with 120 earned both target 120; any other value throws, matching
            // MetaProgressionSettlementRecord.IsSupportedReason.
            return reason switch
            {
                RunMetaExperienceSettlementReason.Death => experienceEarnedTotal,
                RunMetaExperienceSettlementReason.ManualRestart => experienceEarnedTotal,
                RunMetaExperienceSettlementReason.Completed => experienceEarnedTotal,
                _ => throw new ArgumentOutOfRangeException(nameof(reason))
            };
        }
    }
}
