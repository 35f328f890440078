/*
 * Runs at most one modal dialogue session at a time for the scene's dialogue interactables. Start
 * subscribes to the view's events and binds each interactable to this controller; an interactable
 * then asks HasAvailableDialogue and calls OpenAsync. OpenAsync takes input, freeze and
 * cancel-route leases, keeps a copy of the dialogue set and shows either a first line or a choice
 * list. View events move to the next line, pick a dialogue or close the session. After the last
 * line, an async step may record a narrative interaction through the meta progression coordinator
 * and then closes the session or returns to the choices. A version counter changes on every open
 * and every close, so a late async continuation can tell that its session has ended, and
 * CloseSession is the one teardown path.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Application.Lifetime;
using Raid.Application.MetaProgression;
using Raid.Application.Narrative;
using Raid.Composition.Scene;
using Raid.Core.Narrative;
using Raid.Gameplay.Narrative;
using Raid.UI.Narrative;
using Raid.UI.Navigation;
using UnityEngine;
using VContainer.Unity;

namespace Raid.Composition.Gameplay.Narrative
{
    /// <summary>
    /// Координирует одну открытую диалоговую сессию текущего сценового объекта.
    /// </summary>
    public sealed class DialogueSceneController : IStartable, IDisposable
    {
        private readonly SceneRefs _sceneRefs;
        private readonly DialogueCatalog _catalog;
        private readonly NarrativeInteractionState _narrativeState;
        private readonly MetaProgressionCoordinator _metaProgressionCoordinator;
        private readonly DialogueView _view;
        private readonly IInputGate _inputGate;
        private readonly IGameFreeze _gameFreeze;
        private readonly IUiCancelRouter _cancelRouter;
        private readonly SceneLifetime _sceneLifetime;
        /// <summary>
        /// Holds only interactables whose Bind returned normally, so RollbackBindings unbinds none
        /// that failed to bind.
        /// </summary>
        private readonly List<DialogueInteractable2D> _boundInteractables = new();

        /// <summary>
        /// Holds the full set passed to OpenAsync, before any filtering, so a dialogue that becomes
        /// available later appears when the list is rebuilt. It is empty between sessions.
        /// </summary>
        private DialogueId[] _sessionDialogueIds = Array.Empty<DialogueId>();
        /// <summary>
        /// A default id with index -1 means no line is on screen, either because the choice list is
        /// shown or because no session is open.
        /// </summary>
        private DialogueId _activeDialogueId;
        private int _activeLineIndex = -1;
        /// <summary>
        /// The three leases are non-null only while a session is open, and CloseSession releases
        /// them.
        /// </summary>
        private IDisposable? _inputLease;
        private IDisposable? _freezeLease;
        private IDisposable? _cancelRouteLease;
        /// <summary>
        /// Holds the last completion task; while it is still running, new sessions and UI input are
        /// refused.
        /// </summary>
        private Task _activeOperation = Task.CompletedTask;
        /// <summary>
        /// Incremented by OpenAsync and by every CloseSession. A completion compares the value it
        /// captured against this field to know whether its session is still current.
        /// </summary>
        private int _sessionVersion;
        /// <summary>
        /// True only from session setup in OpenAsync until CloseSession. The view can also be
        /// visible for other reasons, so checks test both this flag and the view.
        /// </summary>
        private bool _ownsView;
        /// <summary>
        /// Set while a completion is running. It blocks advance, choice and close input so a save
        /// cannot be interrupted.
        /// </summary>
        private bool _isCompletionPending;
        private bool _isInitialized;
        private bool _isDisposed;

        public DialogueSceneController(
            SceneRefs sceneRefs,
            DialogueCatalog catalog,
            NarrativeInteractionState narrativeState,
            MetaProgressionCoordinator metaProgressionCoordinator,
            DialogueView view,
            IInputGate inputGate,
            IGameFreeze gameFreeze,
            IUiCancelRouter cancelRouter,
            SceneLifetime sceneLifetime
        )
        {
            _sceneRefs = sceneRefs
                ?? throw new ArgumentNullException(nameof(sceneRefs));
            _catalog = catalog
                ?? throw new ArgumentNullException(nameof(catalog));
            _narrativeState = narrativeState
                ?? throw new ArgumentNullException(nameof(narrativeState));
            _metaProgressionCoordinator = metaProgressionCoordinator
                ?? throw new ArgumentNullException(nameof(metaProgressionCoordinator));
            _view = view
                ?? throw new ArgumentNullException(nameof(view));
            _inputGate = inputGate
                ?? throw new ArgumentNullException(nameof(inputGate));
            _gameFreeze = gameFreeze
                ?? throw new ArgumentNullException(nameof(gameFreeze));
            _cancelRouter = cancelRouter
                ?? throw new ArgumentNullException(nameof(cancelRouter));
            _sceneLifetime = sceneLifetime
                ?? throw new ArgumentNullException(nameof(sceneLifetime));
        }

        /// <summary>
        /// True, когда открыта сессия этого контроллера.
        /// </summary>
        public bool IsOpen => !_isDisposed && _ownsView && _view.IsVisible;

        /// <summary>
        /// Does nothing after a successful run; after a failed run the flag stays false, so Start
        /// can be called again.
        /// </summary>
        public void Start()
        {
            EnsureNotDisposed();

            if (_isInitialized)
            {
                return;
            }

            // Handlers are attached before binding, and the catch removes them again if any Bind
            // throws.
            _view.ChoiceSelected += OnChoiceSelected;
            _view.AdvanceRequested += OnAdvanceRequested;
            _view.CloseRequested += OnCloseRequested;

            try
            {
                IReadOnlyList<DialogueInteractable2D> interactables =
                    _sceneRefs.DialogueInteractables;

                for (int index = 0; index < interactables.Count; index++)
                {
                    DialogueInteractable2D interactable = interactables[index];
                    interactable.Bind(this);
                    _boundInteractables.Add(interactable);
                }

                _isInitialized = true;
            }
            catch
            {
                RollbackBindings();
                UnsubscribeView();
                throw;
            }
        }

        /// <summary>
        /// Проверяет, что каждый диалог набора находится в проверенном каталоге.
        /// </summary>
        public void ValidateDialogueSet(IReadOnlyList<DialogueId> dialogueIds)
        {
            if (dialogueIds is null)
            {
                throw new ArgumentNullException(nameof(dialogueIds));
            }

            if (dialogueIds.Count == 0)
            {
                throw new ArgumentException(
                    "Набор Dialogue Id должен содержать хотя бы одну запись.",
                    nameof(dialogueIds)
                );
            }

            HashSet<DialogueId> uniqueIds = new HashSet<DialogueId>();

            for (int index = 0; index < dialogueIds.Count; index++)
            {
                DialogueId dialogueId = dialogueIds[index];

                if (!dialogueId.IsInitialized)
                {
                    throw new ArgumentException(
                        "Набор содержит неинициализированный Dialogue Id.",
                        nameof(dialogueIds)
                    );
                }

                if (!uniqueIds.Add(dialogueId))
                {
                    throw new ArgumentException(
                        $"Dialogue Id '{dialogueId}' указан повторно.",
                        nameof(dialogueIds)
                    );
                }

                _ = _catalog.Get(dialogueId);
            }
        }

        /// <summary>
        /// Возвращает true, если после фильтрации видимости доступен хотя бы один диалог.
        /// </summary>
        public bool HasAvailableDialogue(IReadOnlyList<DialogueId> dialogueIds)
        {
            // Any blocking state returns false instead of throwing: not started, scene ending,
            // meta progression not ready, the view already shown, a completion running, input
            // blocked, game frozen, or a null list.
            if (_isDisposed || !_isInitialized || _sceneLifetime.IsCancellationRequested
                || !_metaProgressionCoordinator.IsInitialized
                || _ownsView || _view.IsVisible || !_activeOperation.IsCompleted
                || _inputGate.IsBlocked || _gameFreeze.IsFrozen || dialogueIds is null)
            {
                return false;
            }

            for (int index = 0; index < dialogueIds.Count; index++)
            {
                DialogueId dialogueId = dialogueIds[index];

                // Uninitialized or unknown ids are skipped here, whereas ValidateDialogueSet
                // throws for them. An empty list returns false.
                if (
                    dialogueId.IsInitialized
                    && _catalog.TryGet(dialogueId, out DialogueDefinition definition)
                    && IsDialogueAvailable(definition)
                )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Открывает диалоговую сессию для доступных dialogue набора.
        /// </summary>
        /// <param name="dialogueIds">Набор из NPC или interactable.</param>
        /// <param name="showChoiceForSingleDialogue">
        /// На false одиночный диалог сразу начинается с первой строки.
        /// На true для одиночного диалога показывается экран выбора.
        /// </param>
        public Task<bool> OpenAsync(
            IReadOnlyList<DialogueId> dialogueIds,
            bool showChoiceForSingleDialogue,
            System.Threading.CancellationToken cancellationToken
        )
        {
            // Unlike HasAvailableDialogue, calling this on a disposed or unstarted controller
            // throws.
            EnsureReady();

            cancellationToken.ThrowIfCancellationRequested();

            // The availability check runs again here because state can change between a caller's
            // check and this call.
            if (!HasAvailableDialogue(dialogueIds))
            {
                return Task.FromResult(false);
            }

            // The null-forgiving operator holds because HasAvailableDialogue has already returned
            // false for a null list.
            DialogueId[] availableDialogueIds = CollectAvailableDialogues(dialogueIds!);

            if (availableDialogueIds.Length == 0)
            {
                return Task.FromResult(false);
            }

            // Each lease stays in a local until all three are acquired, so the catch can release a
            // partly acquired set.
            IDisposable? inputLease = null;
            IDisposable? freezeLease = null;
            IDisposable? cancelRouteLease = null;

            try
            {
                inputLease = _inputGate.Acquire(
                    InputBlockReason.ModalUi
                );
                freezeLease = _gameFreeze.Acquire(
                    GameFreezeReason.ModalUi
                );
                cancelRouteLease = _cancelRouter.Register(
                    UiCancelRoute.Handle(OnCancelWhileOpen)
                );

                _inputLease = inputLease;
                _freezeLease = freezeLease;
                _cancelRouteLease = cancelRouteLease;

                // The locals are cleared after the leases move to fields, so the catch does not
                // release leases that CloseSession now owns.
                inputLease = null;
                freezeLease = null;
                cancelRouteLease = null;

                // A new version makes any completion still in flight from an earlier session
                // discard its result.
                _sessionVersion++;
                // Copying the list keeps the session set fixed if the caller later changes its own
                // list.
                _sessionDialogueIds = CloneDialogueIds(dialogueIds!);
                _activeDialogueId = default;
                _activeLineIndex = -1;
                _isCompletionPending = false;
                _ownsView = true;
                _view.SetInteractionEnabled(true);

                if (
                    availableDialogueIds.Length == 1
                    && !showChoiceForSingleDialogue
                )
                {
                    ShowDialogue(availableDialogueIds[0]);
                }
                else
                {
                    _view.ShowChoices(availableDialogueIds);
                }

                // The task is already complete when returned; the session then runs through view
                // events. True means a session was opened.
                return Task.FromResult(true);
            }
            catch
            {
                // Local leases are released in reverse order of acquisition. CloseSession then
                // hides an owned view and releases leases already moved to fields, for example
                // when ShowDialogue throws. Only the first cleanup exception is logged, and the
                // original exception is rethrown.
                Exception? cleanupException = null;
                TryDisposeLease(ref cancelRouteLease, ref cleanupException);
                TryDisposeLease(ref freezeLease, ref cleanupException);
                TryDisposeLease(ref inputLease, ref cleanupException);
                CloseSession();

                if (cleanupException is not null)
                {
                    Debug.LogException(cleanupException);
                }

                throw;
            }
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            // Unity может вызвать Dispose до полного VContainer Start,
            // поэтому производные временные bindings очищаются безусловно.
            RollbackBindings();

            // When Start failed, its catch has already removed the handlers, so they are removed
            // here only after a successful Start.
            if (_isInitialized)
            {
                UnsubscribeView();
                _isInitialized = false;
            }

            // This also ends a session with a completion still pending; the version changes, so
            // that completion ignores its result.
            CloseSession();
        }

        private void OnChoiceSelected(DialogueId dialogueId)
        {
            if (!CanProcessUiInput())
            {
                return;
            }

            // Ids missing from the catalog or from this session's set are ignored.
            if (
                !_catalog.TryGet(dialogueId, out DialogueDefinition definition)
                || !ContainsSessionDialogue(dialogueId)
            )
            {
                return;
            }

            // If the chosen dialogue became unavailable after the list was shown, the list is
            // rebuilt, or the session closes when nothing remains.
            if (!IsDialogueAvailable(definition))
            {
                ShowAvailableChoicesOrClose();
                return;
            }

            ShowDialogue(dialogueId);
        }

        private void OnAdvanceRequested()
        {
            // Advance requests are ignored while the choice list is shown, because no dialogue is
            // active then.
            if (!CanProcessUiInput() || !_activeDialogueId.IsInitialized)
            {
                return;
            }

            DialogueDefinition definition = _catalog.Get(_activeDialogueId);
            int nextLineIndex = _activeLineIndex + 1;

            // Example: with LineCount 3 and index 2, the next index 3 is not below 3, so the
            // dialogue completes.
            if (nextLineIndex < definition.LineCount)
            {
                _activeLineIndex = nextLineIndex;
                _view.ShowLine(_activeDialogueId, _activeLineIndex);
                return;
            }

            // The flag is set and interaction disabled before the async step starts, so repeated
            // advance or close requests are ignored until it finishes.
            _isCompletionPending = true;
            _view.SetInteractionEnabled(false);

            int completionVersion = _sessionVersion;
            // Storing the task lets HasAvailableDialogue and CanProcessUiInput see that a
            // completion is still running.
            _activeOperation = CompleteDialogueAndReportAsync(
                definition,
                completionVersion
            );
        }

        private void OnCloseRequested()
        {
            if (!CanClose())
            {
                return;
            }

            CloseSession();
        }

        /// <summary>
        /// Registered as the cancel route in OpenAsync, this uses the same rule as the close
        /// button: nothing closes while a completion is pending.
        /// </summary>
        private void OnCancelWhileOpen()
        {
            if (!CanClose())
            {
                return;
            }

            CloseSession();
        }

        private async Task CompleteDialogueAndReportAsync(
            DialogueDefinition definition,
            int sessionVersion
        )
        {
            try
            {
                await CompleteDialogueAsync(definition, sessionVersion);
            }
            catch (OperationCanceledException)
                when (_sceneLifetime.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);

                if (IsCurrentSession(sessionVersion))
                {
                    CloseSession();
                }
            }
            finally
            {
                // Interaction comes back only if the session is still current; otherwise
                // CloseSession has already reset the state.
                if (IsCurrentSession(sessionVersion))
                {
                    _isCompletionPending = false;
                    _view.SetInteractionEnabled(true);
                }
            }
        }

        private async Task CompleteDialogueAsync(
            DialogueDefinition definition,
            int sessionVersion
        )
        {
            if (definition is null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            if (definition.HasCompletionInteraction)
            {
                // The scene lifetime token is used here, not the token passed to OpenAsync.
                var completionResult =
                    await _metaProgressionCoordinator.CompleteNarrativeInteractionAsync(
                        definition.CompletionInteractionId,
                        _sceneLifetime.Token
                    );

                // The session may have been closed or disposed during the await; in that case the
                // result is dropped.
                if (!IsCurrentSession(sessionVersion))
                {
                    return;
                }

                // A failed save closes the session instead of continuing to the end behaviour.
                if (completionResult.IsFailure)
                {
                    Debug.LogError(
                        $"Не удалось сохранить завершение " +
                        $"dialogue '{definition.Id}'. " +
                        $"Failure: {completionResult.Error}"
                    );
                    CloseSession();
                    return;
                }
            }

            if (!IsCurrentSession(sessionVersion))
            {
                return;
            }

            // ReturnToChoiceList filters the set again, so a dialogue with HideAfterCompletion
            // drops out once its completion is recorded. An unknown value throws; the wrapper logs
            // it and closes the session.
            switch (definition.EndBehaviour)
            {
                case DialogueEndBehaviour.Close:
                    CloseSession();
                    break;
                case DialogueEndBehaviour.ReturnToChoiceList:
                    ShowAvailableChoicesOrClose();
                    break;
                default:
                    throw new InvalidOperationException(
                        $"Dialogue '{definition.Id}' " +
                        $"содержит неподдерживаемый End Behaviour " +
                        $"'{definition.EndBehaviour}'."
                    );
            }
        }

        private void ShowDialogue(DialogueId dialogueId)
        {
            DialogueDefinition definition = _catalog.Get(dialogueId);

            // OnChoiceSelected checks availability first, and an exception from OpenAsync closes
            // the session in its catch.
            if (!IsDialogueAvailable(definition))
            {
                throw new InvalidOperationException(
                    $"Dialogue '{dialogueId}' сейчас " +
                    "недоступен."
                );
            }

            _activeDialogueId = dialogueId;
            _activeLineIndex = 0;
            _view.ShowLine(dialogueId, _activeLineIndex);
        }

        private void ShowAvailableChoicesOrClose()
        {
            // The full session set is filtered against the current narrative state, not against
            // the list shown earlier.
            DialogueId[] availableDialogueIds = CollectAvailableDialogues(
                _sessionDialogueIds
            );

            if (availableDialogueIds.Length == 0)
            {
                CloseSession();
                return;
            }

            _activeDialogueId = default;
            _activeLineIndex = -1;
            _isCompletionPending = false;
            _view.SetInteractionEnabled(true);
            _view.ShowChoices(availableDialogueIds);
        }

        private bool IsDialogueAvailable(DialogueDefinition definition)
        {
            if (definition is null)
            {
                return false;
            }

            // Every required interaction must be completed; a dialogue with no requirements passes
            // this loop.
            for (
                int requirementIndex = 0;
                requirementIndex < definition.RequiredInteractionCount;
                requirementIndex++
            )
            {
                NarrativeInteractionId requiredId =
                    definition.GetRequiredInteractionAt(requirementIndex);

                if (!_narrativeState.HasCompleted(requiredId))
                {
                    return false;
                }
            }

            // A dialogue is hidden only when all three conditions hold. For example, with
            // HideAfterCompletion set but no completion interaction, it stays available.
            if (
                definition.HideAfterCompletion
                && definition.HasCompletionInteraction
                && _narrativeState.HasCompleted(
                    definition.CompletionInteractionId
                )
            )
            {
                return false;
            }

            return true;
        }

        private DialogueId[] CollectAvailableDialogues(
            IReadOnlyList<DialogueId> dialogueIds
        )
        {
            if (dialogueIds is null || dialogueIds.Count == 0)
            {
                return Array.Empty<DialogueId>();
            }

            List<DialogueId> availableDialogueIds =
                new List<DialogueId>(dialogueIds.Count);

            for (int index = 0; index < dialogueIds.Count; index++)
            {
                DialogueId dialogueId = dialogueIds[index];

                // The input order is kept, and duplicates are not removed.
                if (
                    _catalog.TryGet(dialogueId, out DialogueDefinition definition)
                    && IsDialogueAvailable(definition)
                )
                {
                    availableDialogueIds.Add(dialogueId);
                }
            }

            return availableDialogueIds.ToArray();
        }

        private bool ContainsSessionDialogue(DialogueId dialogueId)
        {
            for (int index = 0; index < _sessionDialogueIds.Length; index++)
            {
                if (_sessionDialogueIds[index] == dialogueId)
                {
                    return true;
                }
            }

            return false;
        }

        private bool CanProcessUiInput()
        {
            return !_isDisposed
                && _isInitialized
                && _ownsView
                && _view.IsVisible
                && !_isCompletionPending
                && _activeOperation.IsCompleted;
        }

        /// <summary>
        /// Unlike CanProcessUiInput, this does not require Start or a finished task; the pending
        /// flag alone blocks closing during a completion.
        /// </summary>
        private bool CanClose()
        {
            return !_isDisposed
                && _ownsView
                && _view.IsVisible
                && !_isCompletionPending;
        }

        /// <summary>
        /// A session is current only if the version matches, the view is still owned and visible,
        /// and the scene is not ending.
        /// </summary>
        private bool IsCurrentSession(int sessionVersion)
        {
            return !_isDisposed
                && _ownsView
                && _view.IsVisible
                && !_sceneLifetime.IsCancellationRequested
                && sessionVersion == _sessionVersion;
        }

        private void CloseSession()
        {
            // The version changes first, so any in-flight completion stops treating this session
            // as its own. CloseSession can also run when no session is open.
            _sessionVersion++;
            _isCompletionPending = false;
            _activeDialogueId = default;
            _activeLineIndex = -1;
            _sessionDialogueIds = Array.Empty<DialogueId>();

            Exception? cleanupException = null;

            // Hide is called only when this controller owns the view. A failure in Hide does not
            // stop the leases from being released.
            if (_ownsView)
            {
                try
                {
                    _view.Hide();
                }
                catch (Exception exception)
                {
                    cleanupException = exception;
                }
            }

            _ownsView = false;

            // Leases are released in reverse order of acquisition. Only the first failure is
            // logged, and none is thrown.
            TryDisposeLease(ref _cancelRouteLease, ref cleanupException);
            TryDisposeLease(ref _freezeLease, ref cleanupException);
            TryDisposeLease(ref _inputLease, ref cleanupException);

            if (cleanupException is not null)
            {
                Debug.LogException(cleanupException);
            }
        }

        private void RollbackBindings()
        {
            // Interactables are unbound in reverse order of binding, and Unity's null check skips
            // destroyed ones.
            for (int index = _boundInteractables.Count - 1; index >= 0; index--)
            {
                DialogueInteractable2D interactable = _boundInteractables[index];

                if (interactable != null)
                {
                    interactable.Unbind();
                }
            }

            _boundInteractables.Clear();
        }

        private void UnsubscribeView()
        {
            _view.ChoiceSelected -= OnChoiceSelected;
            _view.AdvanceRequested -= OnAdvanceRequested;
            _view.CloseRequested -= OnCloseRequested;
        }

        private static DialogueId[] CloneDialogueIds(
            IReadOnlyList<DialogueId> source
        )
        {
            var clone = new DialogueId[source.Count];

            for (int index = 0; index < source.Count; index++)
            {
                clone[index] = source[index];
            }

            return clone;
        }

        private static void TryDisposeLease(
            ref IDisposable? lease,
            ref Exception? cleanupException
        )
        {
            // The field is cleared before Dispose, so a lease that throws is not disposed a second
            // time.
            IDisposable? currentLease = lease;
            lease = null;

            if (currentLease is null)
            {
                return;
            }

            try
            {
                currentLease.Dispose();
            }
            catch (Exception exception)
            {
                // Only the first cleanup exception is kept, and later ones are dropped.
                cleanupException ??= exception;
            }
        }

        private void EnsureReady()
        {
            EnsureNotDisposed();

            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    "DialogueSceneController ещё не инициализирован."
                );
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(
                    nameof(DialogueSceneController)
                );
            }
        }
    }
}
