/*
 * Switches the application between scenes, one transition at a time. TransitionAsync loads a
 * target scene additively, waits for its bootstrap to hand over a scope lease, and activates it;
 * ReturnToHostAsync only activates the already loaded host scene. Both take a compare-and-swap
 * lock, publish a new transition id that later checkpoints re-check, and block input and show an
 * overlay until their finally blocks run. A failure before the switch rolls back the target, while
 * a failure after it only downgrades the completion. Then the old scene's lease and load stay
 * recorded as pending cleanup, which the next transition must finish before it proceeds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.Input;
using Raid.Application.Lifetime;
using Raid.Core.Results;

namespace Raid.Application.SceneFlow;

public sealed class SceneFlowOrchestrator : ISceneFlow, IDisposable
{
    private readonly IInputGate _inputGate;
    private readonly ISceneBackend _sceneBackend;
    private readonly ISceneBootstrapBarrier _bootstrapBarrier;
    private readonly ITransitionOverlay _transitionOverlay;
    /// <summary>
    /// Holds the host scene handle; ValidateRunTransitionSource binds it to the active scene on the
    /// first run transition if nothing is bound yet.
    /// </summary>
    private readonly AppSceneHost _appSceneHost;
    private readonly AppLifetime _appLifetime;
    /// <summary>
    /// Lease for the scope of the active run scene; it is null while the host scene is active,
    /// because ReturnToHostAsync clears it and TransitionAsync replaces it only at commit.
    /// </summary>
    private ISceneScopeLease? _currentSceneScopeLease;
    /// <summary>
    /// Source scene whose post-commit unload has not succeeded yet; a default handle means nothing
    /// is pending.
    /// </summary>
    private SceneHandle _pendingCleanupScene;
    /// <summary>
    /// Lease of the pending scene, cleared as soon as its Dispose succeeds, so a retry only repeats
    /// the unload.
    /// </summary>
    private ISceneScopeLease? _pendingCleanupScopeLease;
    /// <summary>
    /// Incremented before use, so ids start at 1 and 0 can mean "no transition".
    /// </summary>
    private long _nextTransitionId;
    /// <summary>
    /// Id of the transition holding the lock, or 0; Dispose also sets it to 0, which makes a
    /// running transition's checkpoints report Cancelled.
    /// </summary>
    private long _activeTransitionId;
    /// <summary>
    /// 0 when free, 1 while a transition runs; taken by compare-and-swap and never waited on.
    /// </summary>
    private int _transitionLock;
    private int _isDisposed;
    public SceneFlowOrchestrator(IInputGate inputGate, ISceneBackend sceneBackend, ISceneBootstrapBarrier bootstrapBarrier, ITransitionOverlay transitionOverlay, AppSceneHost appSceneHost, AppLifetime appLifetime)
    {
        _inputGate = inputGate ?? throw new ArgumentNullException(nameof(inputGate));
        _sceneBackend = sceneBackend ?? throw new ArgumentNullException(nameof(sceneBackend));
        _bootstrapBarrier = bootstrapBarrier ?? throw new ArgumentNullException(nameof(bootstrapBarrier));
        _transitionOverlay = transitionOverlay ?? throw new ArgumentNullException(nameof(transitionOverlay));
        _appSceneHost = appSceneHost ?? throw new ArgumentNullException(nameof(appSceneHost));
        _appLifetime = appLifetime ?? throw new ArgumentNullException(nameof(appLifetime));
    }
    /// <summary>
    /// Requires an initialized request, otherwise it throws. Steps run in a fixed order: source
    /// check, input block, overlay, pending cleanup, load, bootstrap, activation, commit. Every
    /// failure is returned as a Result rather than thrown.
    /// </summary>
    public async Task<Result<SceneTransitionResult, SceneTransitionFailure>> TransitionAsync(SceneTransitionRequest request, CancellationToken cancellationToken)
    {
        EnsureNotDisposed();
        if (!request.IsInitialized)
        {
            throw new ArgumentException("Запрос перехода должен быть инициализирован.", nameof(request));
        }

        // A concurrent call gets Busy at once; this happens before the try block, so its finally
        // never releases the other caller's lock.
        if (Interlocked.CompareExchange(ref _transitionLock, 1, 0) != 0)
        {
            return Failure(SceneTransitionFailure.Busy);
        }

        // Published right after the lock is taken, so IsCurrentTransition can tell whether this
        // call has been superseded by Dispose.
        SceneTransitionId transitionId = CreateTransitionId();
        Interlocked.Exchange(ref _activeTransitionId, transitionId.Value);
        IDisposable? inputReservation = null;
        CancellationTokenSource? cancellation = null;
        SceneHandle sourceScene = default;
        SceneHandle targetScene = default;
        ISceneScopeLease? targetScopeLease = null;
        try
        {
            // Linking with the application lifetime token makes shutdown cancel the transition as
            // well as the caller's token.
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _appLifetime.Token);
            CancellationToken token = cancellation.Token;
            // Nothing has been acquired yet, so these early returns need no overlay or rollback.
            if (token.IsCancellationRequested)
            {
                return Failure(SceneTransitionFailure.Cancelled);
            }

            if (!_sceneBackend.TryGetActiveScene(out sourceScene))
            {
                return Failure(SceneTransitionFailure.SourceUnavailable);
            }

            SceneTransitionFailure sourceFailure = ValidateRunTransitionSource(sourceScene);
            if (sourceFailure != SceneTransitionFailure.None)
            {
                return Failure(sourceFailure);
            }

            // The reservation keeps input blocked until the finally block disposes it, on every
            // return path from here on.
            inputReservation = _inputGate.Acquire(InputBlockReason.SceneTransition);
            SceneTransitionFailure overlayFailure = await TryShowLoadingAsync(transitionId, SceneTransitionStage.PreparingTransition, token);
            if (overlayFailure != SceneTransitionFailure.None)
            {
                // No scene has been loaded yet, so the error overlay is the only thing to do.
                await TryShowErrorAsync(transitionId, overlayFailure);
                return Failure(overlayFailure);
            }

            // A scene left over from an earlier committed transition must be disposed and unloaded
            // first; if that still fails, this transition does not start.
            if (!await TryCompletePendingCommittedCleanupAsync(transitionId))
            {
                SceneTransitionFailure failure = SceneTransitionFailure.PreviousCleanupFailed;
                await TryShowErrorAsync(transitionId, failure);
                return Failure(failure);
            }

            // targetScene is still default and the lease null here, so FailBeforeCommitAsync has
            // nothing to undo and only shows the error.
            SceneTransitionFailure loadCheckpoint = GetInterruptedFailure(transitionId, token);
            if (loadCheckpoint != SceneTransitionFailure.None)
            {
                return await FailBeforeCommitAsync(transitionId, loadCheckpoint, targetScene, targetScopeLease);
            }

            overlayFailure = await TrySetStageAsync(transitionId, SceneTransitionStage.LoadingScene, token);
            if (overlayFailure != SceneTransitionFailure.None)
            {
                return await FailBeforeCommitAsync(transitionId, overlayFailure, targetScene, targetScopeLease);
            }

            // Additive loading keeps the source scene loaded until the later activation and
            // commit.
            Result<SceneHandle, SceneOperationError> loadResult = await TryLoadTargetAsync(request.TargetSceneId, request.RunParent, transitionId, token);
            if (loadResult.IsFailure)
            {
                SceneTransitionFailure failure = MapLoadFailure(loadResult.Error, token);
                return await FailBeforeCommitAsync(transitionId, failure, targetScene, targetScopeLease);
            }

            targetScene = loadResult.Value;
            // This path skips FailBeforeCommitAsync on purpose: its rollback would unload this
            // handle, which is the still-active source scene.
            if (targetScene == sourceScene)
            {
                await TryShowErrorAsync(transitionId, SceneTransitionFailure.TargetLoadFailed);
                return Failure(SceneTransitionFailure.TargetLoadFailed);
            }

            overlayFailure = await TrySetStageAsync(transitionId, SceneTransitionStage.PreparingScene, token);
            if (overlayFailure != SceneTransitionFailure.None)
            {
                return await FailBeforeCommitAsync(transitionId, overlayFailure, targetScene, targetScopeLease);
            }

            Result<ISceneScopeLease, SceneOperationError> bootstrapResult = await TryBootstrapTargetAsync(transitionId, targetScene, token);
            if (bootstrapResult.IsFailure)
            {
                SceneTransitionFailure failure = MapBootstrapFailure(bootstrapResult.Error, token);
                return await FailBeforeCommitAsync(transitionId, failure, targetScene, targetScopeLease);
            }

            targetScopeLease = bootstrapResult.Value;
            // A lease for a different scene is rejected but still passed on, so the rollback
            // disposes it along with unloading the target.
            if (targetScopeLease is null || targetScopeLease.Scene != targetScene)
            {
                return await FailBeforeCommitAsync(transitionId, SceneTransitionFailure.TargetBootstrapFailed, targetScene, targetScopeLease);
            }

            // Re-checked after the bootstrap await, because cancellation or Dispose may have
            // happened while it ran.
            SceneTransitionFailure activationCheckpoint = GetInterruptedFailure(transitionId, token);
            if (activationCheckpoint != SceneTransitionFailure.None)
            {
                return await FailBeforeCommitAsync(transitionId, activationCheckpoint, targetScene, targetScopeLease);
            }

            overlayFailure = await TrySetStageAsync(transitionId, SceneTransitionStage.ActivatingScene, token);
            if (overlayFailure != SceneTransitionFailure.None)
            {
                return await FailBeforeCommitAsync(transitionId, overlayFailure, targetScene, targetScopeLease);
            }

            Result<SceneHandle, SceneOperationError> activationResult = await TryActivateTargetAsync(targetScene, transitionId, token);
            if (activationResult.IsFailure)
            {
                SceneTransitionFailure failure = MapCommitFailure(activationResult.Error, token);
                return await FailBeforeCommitAsync(transitionId, failure, targetScene, targetScopeLease);
            }

            // If the id was cleared during activation, the transition reports Cancelled and rolls
            // back instead of committing.
            if (!IsCurrentTransition(transitionId))
            {
                return await FailBeforeCommitAsync(transitionId, SceneTransitionFailure.Cancelled, targetScene, targetScopeLease);
            }

            // Commit point. Moving the lease into the field and nulling the local ensures that no
            // later path disposes the new scene's lease.
            ISceneScopeLease sourceScopeLease = _currentSceneScopeLease;
            _currentSceneScopeLease = targetScopeLease;
            targetScopeLease = null;
            // The source lease is null when the host scene was active; then no pending cleanup is
            // recorded, so the host scene is never unloaded.
            SceneTransitionCompletion completion = await CompleteCommittedTransitionAsync(transitionId, sourceScene, sourceScopeLease);
            return Result<SceneTransitionResult, SceneTransitionFailure>.Success(new SceneTransitionResult(transitionId, sourceScene, targetScene, completion));
        }
        finally
        {
            // Runs on every path after the lock was taken; the lock is released only if this id is
            // still the active one.
            cancellation?.Dispose();
            inputReservation?.Dispose();
            ReleaseTransition(transitionId);
        }
    }
    /// <summary>
    /// Returns from a run scene to the already loaded host scene. There is no load or bootstrap
    /// step and nothing to roll back, so failures only show the error overlay. The optional commit
    /// action runs after the switch.
    /// </summary>
    public async Task<Result<SceneTransitionResult, SceneTransitionFailure>> ReturnToHostAsync(CancellationToken cancellationToken, SceneTransitionCommitAction? commitAction = null)
    {
        EnsureNotDisposed();

        if (Interlocked.CompareExchange(ref _transitionLock, 1, 0) != 0)
        {
            return Failure(SceneTransitionFailure.Busy);
        }

        SceneTransitionId transitionId = CreateTransitionId();
        Interlocked.Exchange(ref _activeTransitionId, transitionId.Value);
        IDisposable? inputReservation = null;
        CancellationTokenSource? cancellation = null;
        SceneHandle sourceScene = default;
        SceneHandle targetScene = default;
        try
        {
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _appLifetime.Token);
            CancellationToken token = cancellation.Token;
            if (token.IsCancellationRequested)
            {
                return Failure(SceneTransitionFailure.Cancelled);
            }

            if (!_sceneBackend.TryGetActiveScene(out sourceScene))
            {
                return Failure(SceneTransitionFailure.SourceUnavailable);
            }

            if (!_appSceneHost.TryGetScene(out targetScene))
            {
                return Failure(SceneTransitionFailure.HostUnavailable);
            }

            // The active scene must be the one owned by the current lease and must differ from the
            // host; calling this while the host is already active therefore yields
            // SourceUnavailable.
            if (_currentSceneScopeLease is null || _currentSceneScopeLease.Scene != sourceScene || targetScene == sourceScene)
            {
                return Failure(SceneTransitionFailure.SourceUnavailable);
            }

            inputReservation = _inputGate.Acquire(InputBlockReason.SceneTransition);
            SceneTransitionFailure overlayFailure = await TryShowLoadingAsync(transitionId, SceneTransitionStage.ReturningToMainMenu, token);
            if (overlayFailure != SceneTransitionFailure.None)
            {
                await TryShowErrorAsync(transitionId, overlayFailure);
                return Failure(overlayFailure);
            }

            if (!await TryCompletePendingCommittedCleanupAsync(transitionId))
            {
                SceneTransitionFailure failure = SceneTransitionFailure.PreviousCleanupFailed;
                await TryShowErrorAsync(transitionId, failure);
                return Failure(failure);
            }

            SceneTransitionFailure activationCheckpoint = GetInterruptedFailure(transitionId, token);
            if (activationCheckpoint != SceneTransitionFailure.None)
            {
                await TryShowErrorAsync(transitionId, activationCheckpoint);
                return Failure(activationCheckpoint);
            }

            Result<SceneHandle, SceneOperationError> activationResult = await TryActivateTargetAsync(targetScene, transitionId, token);
            if (activationResult.IsFailure)
            {
                // InvalidHandle or ActiveSceneUnavailable from activation means the host scene
                // itself is unusable, so they map to HostUnavailable.
                SceneTransitionFailure failure = MapHostActivationFailure(activationResult.Error, token);
                await TryShowErrorAsync(transitionId, failure);
                return Failure(failure);
            }

            // The field is cleared before cleanup, so ownership of the old lease passes to the
            // pending-cleanup fields.
            ISceneScopeLease sourceScopeLease = _currentSceneScopeLease;
            _currentSceneScopeLease = null;
            SceneTransitionCompletion completion = await CompleteCommittedTransitionAsync(transitionId, sourceScene, sourceScopeLease, commitAction);
            return Result<SceneTransitionResult, SceneTransitionFailure>.Success(new SceneTransitionResult(transitionId, sourceScene, targetScene, completion));
        }
        finally
        {
            cancellation?.Dispose();
            inputReservation?.Dispose();
            ReleaseTransition(transitionId);
        }
    }
    /// <summary>
    /// Idempotent through the exchange. It clears the active id so that in-flight checkpoints
    /// report Cancelled, and detaches both leases before disposing them. The try/finally still
    /// disposes the pending lease if the current one throws, after which the exception propagates.
    /// Scenes are not unloaded here; the pending handle is simply forgotten.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
        {
            return;
        }

        Interlocked.Exchange(ref _activeTransitionId, 0);
        ISceneScopeLease? currentSceneScopeLease = _currentSceneScopeLease;
        ISceneScopeLease? pendingCleanupScopeLease = _pendingCleanupScopeLease;
        _currentSceneScopeLease = null;
        _pendingCleanupScopeLease = null;
        _pendingCleanupScene = default;
        try
        {
            currentSceneScopeLease?.Dispose();
        }
        finally
        {
            pendingCleanupScopeLease?.Dispose();
        }
    }
    /// <summary>
    /// A failed rollback replaces the original reason; for example, Cancelled followed by a failed
    /// unload is reported as RollbackFailed.
    /// </summary>
    private async Task<Result<SceneTransitionResult, SceneTransitionFailure>> FailBeforeCommitAsync(SceneTransitionId transitionId, SceneTransitionFailure failure, SceneHandle targetScene, ISceneScopeLease? targetScopeLease)
    {
        bool rollbackSucceeded = await RollbackTargetAsync(transitionId, targetScene, targetScopeLease);
        SceneTransitionFailure finalFailure = rollbackSucceeded ? failure : SceneTransitionFailure.RollbackFailed;
        await TryShowErrorAsync(transitionId, finalFailure);
        return Failure(finalFailure);
    }
    /// <summary>
    /// The lease is disposed before the unload, and the unload is still attempted if that throws.
    /// An uninitialized handle means nothing was loaded. CancellationToken.None lets the rollback
    /// finish even when the transition itself was cancelled.
    /// </summary>
    private async Task<bool> RollbackTargetAsync(SceneTransitionId transitionId, SceneHandle targetScene, ISceneScopeLease? targetScopeLease)
    {
        bool rollbackSucceeded = true;
        if (targetScopeLease is not null)
        {
            try
            {
                targetScopeLease.Dispose();
            }
            catch
            {
                rollbackSucceeded = false;
            }
        }

        if (!targetScene.IsInitialized)
        {
            return rollbackSucceeded;
        }

        try
        {
            Result<SceneHandle, SceneOperationError> unloadResult = await _sceneBackend.UnloadAsync(targetScene, transitionId, CancellationToken.None);
            if (unloadResult.IsFailure)
            {
                rollbackSucceeded = false;
            }
        }
        catch
        {
            rollbackSucceeded = false;
        }

        return rollbackSucceeded;
    }
    /// <summary>
    /// The source is recorded as pending before the cleanup attempt, so if disposal or unload
    /// fails, the next transition retries it. The commit action and hiding the overlay still run
    /// afterwards, and any failure in these steps only changes the result to
    /// CommittedWithCleanupFailure.
    /// </summary>
    private async Task<SceneTransitionCompletion> CompleteCommittedTransitionAsync(SceneTransitionId transitionId, SceneHandle sourceScene, ISceneScopeLease? sourceScopeLease, SceneTransitionCommitAction? commitAction = null)
    {
        bool cleanupSucceeded = true;
        if (sourceScopeLease is not null)
        {
            _pendingCleanupScene = sourceScene;
            _pendingCleanupScopeLease = sourceScopeLease;
            if (!await TryCompletePendingCommittedCleanupAsync(transitionId))
            {
                cleanupSucceeded = false;
            }
        }

        if (commitAction is not null)
        {
            try
            {
                commitAction();
            }
            catch
            {
                cleanupSucceeded = false;
            }
        }

        try
        {
            await _transitionOverlay.HideAsync(transitionId, CancellationToken.None);
        }
        catch
        {
            cleanupSucceeded = false;
        }

        return cleanupSucceeded ? SceneTransitionCompletion.Completed : SceneTransitionCompletion.CommittedWithCleanupFailure;
    }
    /// <summary>
    /// Returns true when nothing is pending. Otherwise it disposes and clears the lease, then
    /// unloads the scene and clears the handle only on success. Partial progress survives a retry:
    /// a lease already disposed is skipped and only the unload repeats.
    /// </summary>
    private async Task<bool> TryCompletePendingCommittedCleanupAsync(SceneTransitionId transitionId)
    {
        if (!_pendingCleanupScene.IsInitialized)
        {
            return true;
        }

        if (_pendingCleanupScopeLease is not null)
        {
            try
            {
                _pendingCleanupScopeLease.Dispose();
                _pendingCleanupScopeLease = null;
            }
            catch
            {
                return false;
            }
        }

        try
        {
            Result<SceneHandle, SceneOperationError> unloadResult = await _sceneBackend.UnloadAsync(_pendingCleanupScene, transitionId, CancellationToken.None);
            if (unloadResult.IsFailure)
            {
                return false;
            }
        }
        catch
        {
            return false;
        }

        _pendingCleanupScene = default;
        return true;
    }
    /// <summary>
    /// Converts overlay exceptions into failure codes so the caller can branch without a try:
    /// cancellation becomes Cancelled, anything else OverlayFailed.
    /// </summary>
    private async Task<SceneTransitionFailure> TryShowLoadingAsync(SceneTransitionId transitionId, SceneTransitionStage initialStage, CancellationToken cancellationToken)
    {
        try
        {
            await _transitionOverlay.ShowLoadingAsync(transitionId, initialStage, cancellationToken);
            return SceneTransitionFailure.None;
        }
        catch (OperationCanceledException)
        {
            return SceneTransitionFailure.Cancelled;
        }
        catch
        {
            return SceneTransitionFailure.OverlayFailed;
        }
    }
    /// <summary>
    /// Same mapping as TryShowLoadingAsync, applied to a stage update of an overlay that is already
    /// shown.
    /// </summary>
    private async Task<SceneTransitionFailure> TrySetStageAsync(SceneTransitionId transitionId, SceneTransitionStage stage, CancellationToken cancellationToken)
    {
        try
        {
            await _transitionOverlay.SetStageAsync(transitionId, stage, cancellationToken);
            return SceneTransitionFailure.None;
        }
        catch (OperationCanceledException)
        {
            return SceneTransitionFailure.Cancelled;
        }
        catch
        {
            return SceneTransitionFailure.OverlayFailed;
        }
    }
    /// <summary>
    /// Uses CancellationToken.None so the error is still shown after a cancellation. If showing the
    /// error fails, it tries to hide the overlay so it does not stay stuck on a loading stage.
    /// </summary>
    private async Task TryShowErrorAsync(SceneTransitionId transitionId, SceneTransitionFailure failure)
    {
        try
        {
            await _transitionOverlay.ShowErrorAsync(transitionId, failure, CancellationToken.None);
        }
        catch
        {
            try
            {
                await _transitionOverlay.HideAsync(transitionId, CancellationToken.None);
            }
            catch
            {
                // Overlay cleanup cannot be blocked by overlay errors.
            }
        }
    }
    /// <summary>
    /// Turns a thrown exception into an error result: OperationCanceledException becomes Cancelled,
    /// any other exception LoadFailed.
    /// </summary>
    private async Task<Result<SceneHandle, SceneOperationError>> TryLoadTargetAsync(SceneId targetSceneId, RunSceneParent runParent, SceneTransitionId transitionId, CancellationToken cancellationToken)
    {
        try
        {
            return await _sceneBackend.LoadAdditiveAsync(targetSceneId, runParent, transitionId, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return SceneOperationFailure(SceneOperationError.Cancelled);
        }
        catch
        {
            return SceneOperationFailure(SceneOperationError.LoadFailed);
        }
    }
    /// <summary>
    /// The barrier's result carries the scope lease on success. Exceptions are mapped to Cancelled
    /// or BootstrapFailed in the same way as loading.
    /// </summary>
    private async Task<Result<ISceneScopeLease, SceneOperationError>> TryBootstrapTargetAsync(SceneTransitionId transitionId, SceneHandle targetScene, CancellationToken cancellationToken)
    {
        try
        {
            return await _bootstrapBarrier.WaitUntilReadyAsync(transitionId, targetScene, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return SceneScopeFailure(SceneOperationError.Cancelled);
        }
        catch
        {
            return SceneScopeFailure(SceneOperationError.BootstrapFailed);
        }
    }
    /// <summary>
    /// Exceptions from SetActiveAsync become Cancelled or ActivationFailed, so both callers only
    /// handle results.
    /// </summary>
    private async Task<Result<SceneHandle, SceneOperationError>> TryActivateTargetAsync(SceneHandle targetScene, SceneTransitionId transitionId, CancellationToken cancellationToken)
    {
        try
        {
            return await _sceneBackend.SetActiveAsync(targetScene, transitionId, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return SceneOperationFailure(SceneOperationError.Cancelled);
        }
        catch
        {
            return SceneOperationFailure(SceneOperationError.ActivationFailed);
        }
    }
    /// <summary>
    /// With a current lease, the active scene must be that lease's scene. Without one, it must be
    /// the bound host scene. If no host is bound yet, the active scene is bound as host, and a
    /// failed bind gives HostUnavailable.
    /// </summary>
    private SceneTransitionFailure ValidateRunTransitionSource(SceneHandle sourceScene)
    {
        if (_currentSceneScopeLease is not null)
        {
            return _currentSceneScopeLease.Scene == sourceScene ? SceneTransitionFailure.None : SceneTransitionFailure.SourceUnavailable;
        }

        if (_appSceneHost.TryGetScene(out SceneHandle hostScene))
        {
            return hostScene == sourceScene ? SceneTransitionFailure.None : SceneTransitionFailure.SourceUnavailable;
        }

        return _appSceneHost.TryBind(sourceScene) ? SceneTransitionFailure.None : SceneTransitionFailure.HostUnavailable;
    }
    /// <summary>
    /// Either a cancelled token or a lost transition id counts as Cancelled.
    /// </summary>
    private SceneTransitionFailure GetInterruptedFailure(SceneTransitionId transitionId, CancellationToken cancellationToken)
    {
        return !cancellationToken.IsCancellationRequested && IsCurrentTransition(transitionId)
            ? SceneTransitionFailure.None
            : SceneTransitionFailure.Cancelled;
    }
    /// <summary>
    /// A default id is never current, even though the active-id field also uses 0 for "none".
    /// </summary>
    private bool IsCurrentTransition(SceneTransitionId transitionId)
    {
        return transitionId.IsInitialized && Interlocked.Read(ref _activeTransitionId) == transitionId.Value;
    }
    /// <summary>
    /// Interlocked.Increment wraps from long.MaxValue to long.MinValue, so the check throws instead
    /// of issuing a non-positive id.
    /// </summary>
    private SceneTransitionId CreateTransitionId()
    {
        long nextValue = Interlocked.Increment(ref _nextTransitionId);
        if (nextValue <= 0)
        {
            throw new InvalidOperationException("Исчерпан диапазон идентификаторов переходов сцен.");
        }

        return new SceneTransitionId(nextValue);
    }
    /// <summary>
    /// The compare-and-swap succeeds only while this id is still active. After Dispose has zeroed
    /// the id it fails, and the lock stays taken.
    /// </summary>
    private void ReleaseTransition(SceneTransitionId transitionId)
    {
        if (Interlocked.CompareExchange(ref _activeTransitionId, 0, transitionId.Value) == transitionId.Value)
        {
            Interlocked.Exchange(ref _transitionLock, 0);
        }
    }
    private void EnsureNotDisposed()
    {
        if (Volatile.Read(ref _isDisposed) != 0)
        {
            throw new ObjectDisposedException(nameof(SceneFlowOrchestrator));
        }
    }
    /// <summary>
    /// Cancellation takes precedence: LoadFailed with a cancelled token maps to Cancelled,
    /// otherwise to TargetLoadFailed.
    /// </summary>
    private static SceneTransitionFailure MapLoadFailure(SceneOperationError error, CancellationToken cancellationToken)
    {
        return IsCancellation(error, cancellationToken) ? SceneTransitionFailure.Cancelled : SceneTransitionFailure.TargetLoadFailed;
    }
    private static SceneTransitionFailure MapBootstrapFailure(SceneOperationError error, CancellationToken cancellationToken)
    {
        return IsCancellation(error, cancellationToken) ? SceneTransitionFailure.Cancelled : SceneTransitionFailure.TargetBootstrapFailed;
    }
    private static SceneTransitionFailure MapCommitFailure(SceneOperationError error, CancellationToken cancellationToken)
    {
        return IsCancellation(error, cancellationToken) ? SceneTransitionFailure.Cancelled : SceneTransitionFailure.CommitFailed;
    }
    private static SceneTransitionFailure MapHostActivationFailure(SceneOperationError error, CancellationToken cancellationToken)
    {
        if (IsCancellation(error, cancellationToken))
        {
            return SceneTransitionFailure.Cancelled;
        }

        return error is SceneOperationError.InvalidHandle or SceneOperationError.ActiveSceneUnavailable
            ? SceneTransitionFailure.HostUnavailable
            : SceneTransitionFailure.CommitFailed;
    }
    /// <summary>
    /// True if the operation itself reported Cancelled or the linked token has fired, whatever
    /// error the backend gave.
    /// </summary>
    private static bool IsCancellation(SceneOperationError error, CancellationToken cancellationToken)
    {
        return error == SceneOperationError.Cancelled || cancellationToken.IsCancellationRequested;
    }
    /// <summary>
    /// Shorthand for the failure results returned from the public methods and the Try wrappers.
    /// </summary>
    private static Result<SceneTransitionResult, SceneTransitionFailure> Failure(SceneTransitionFailure failure)
    {
        return Result<SceneTransitionResult, SceneTransitionFailure>.Failure(failure);
    }
    private static Result<SceneHandle, SceneOperationError> SceneOperationFailure(SceneOperationError error)
    {
        return Result<SceneHandle, SceneOperationError>.Failure(error);
    }
    private static Result<ISceneScopeLease, SceneOperationError> SceneScopeFailure(SceneOperationError error)
    {
        return Result<ISceneScopeLease, SceneOperationError>.Failure(error);
    }
}
