/*
 * Runs the full-screen scene transition overlay: a curtain drawn through a runtime material, a
 * panel with a title and message, and an error panel with an optional return button. Callers pass
 * a transition id to ShowLoadingAsync, then to SetStageAsync, and end with HideAsync or
 * ShowErrorAsync; calls whose id is not the active transition return without effect, and
 * ShowLoadingAsync also ignores ids that are not newer than the last one it accepted. Every visual
 * change is first stored in fields, and ApplyState writes those fields onto the UI Toolkit
 * elements that OnUiReload binds, so the state carries over a UI reload. One game freeze lease is
 * held while the overlay covers the game, and only the transition that currently owns it releases
 * it. Each curtain animation carries a version number, so a newer animation, a fail-safe hide or
 * Dispose stops an older one at its next check.
 */
#nullable enable

using System;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.Audio;
using Raid.Application.Freeze;
using Raid.Application.Localization;
using Raid.Application.SceneFlow;
using Raid.UI.Assets;
using Raid.UI.Localization;
using Raid.UI.Motion;
using UnityEngine;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace Raid.UI.Shell
{
    /// <summary>
    /// Каноничный оверлей перехода: затемнение, загрузка, ошибка и явный возврат.
    /// </summary>
    public sealed class TransitionOverlayView :
        ITransitionOverlay,
        IUiLocalizationTarget,
        IDisposable
    {
        /// <summary>
        /// OnUiReload looks up each of these element names. The overlay must contain the content
        /// and curtain elements, and the content must contain the title, message and return button,
        /// or RequireElement throws.
        /// </summary>
        private const string OverlayName = "transition-overlay";
        private const string ContentName = "transition-content";
        private const string CurtainName = "transition-curtain";
        private const string TitleName = "transition-title";
        private const string MessageName = "transition-message";
        private const string ReturnButtonName = "transition-return-button";

        /// <summary>
        /// ApplyState sets the hidden class whenever the overlay is not visible, and the error
        /// class only while the overlay is visible and showing an error.
        /// </summary>
        private const string HiddenClass = "transition-overlay--hidden";
        private const string ErrorClass = "transition-overlay--error";

        /// <summary>
        /// The loading title is a fallback passed through localization, while the two error titles
        /// are shown exactly as written.
        /// </summary>
        private const string LoadingTitle = "Загрузка";
        private const string ErrorTitle = "Ошибка перехода";
        private const string CriticalErrorTitle = "Критическая ошибка";
        /// <summary>
        /// ValidateConfiguration requires these durations to be finite and non-negative; a duration
        /// of zero makes AnimateCurtainAsync jump straight to the final state.
        /// </summary>
        private const float DefaultCurtainCoverSeconds = 0.50f;
        private const float DefaultCurtainRevealSeconds = 0.70f;

        private readonly AppUiRootView _uiRoot;
        private readonly IGameFreeze _gameFreeze;
        private readonly IUiSpriteProvider _spriteProvider;
        private readonly IAudioCuePlayer _audioCuePlayer;
        private ILocalization? _localization;
        /// <summary>
        /// Only one lease exists at a time, and the owner id records which transition may release
        /// it. When a later transition acquires, it takes over ownership, and a release by the
        /// earlier transition then does nothing.
        /// </summary>
        private IDisposable? _visibilityFreezeLease;
        private SceneTransitionId _visibilityFreezeOwnerTransitionId;

        private VisualElement? _overlay;
        private VisualElement? _content;
        private VisualElement? _curtain;
        private Label? _title;
        private Label? _message;
        private Button? _returnButton;
        private UiTransitionCurtainMaterial? _curtainMaterial;
        private IAudioCueLoopHandle? _loadingSoundLoop;

        private SceneTransitionStage _currentStage;
        /// <summary>
        /// ShowLoadingAsync records the newest id it accepted in the latest id, and nothing ever
        /// clears it. The active id is the transition the overlay currently serves, and it is reset
        /// to default once the overlay hides.
        /// </summary>
        private SceneTransitionId _latestTransitionId;
        private SceneTransitionId _activeTransitionId;
        private float _curtainCoverSeconds = DefaultCurtainCoverSeconds;
        private float _curtainRevealSeconds = DefaultCurtainRevealSeconds;
        private string _currentTitle = string.Empty;
        private string _currentMessage = string.Empty;
        private UiTransitionCurtainMode _curtainMode = UiTransitionCurtainMode.Reveal;
        /// <summary>
        /// Progress runs from 0 to 1 in both modes; the mode decides whether 1 means fully covered
        /// or fully revealed.
        /// </summary>
        private float _curtainProgress = 1f;
        /// <summary>
        /// Every new curtain animation, FailSafeHide and Dispose increment this value. A running
        /// animation compares the value it captured with this field and stops when they differ.
        /// </summary>
        private int _curtainAnimationVersion;
        private bool _isVisible;
        private bool _isContentVisible;
        private bool _isCurtainVisible;
        private bool _isError;
        private bool _isDisposed;
        private bool _canReturnFromError;
        private bool _isReturnActionRunning;
        /// <summary>
        /// Holds the hide that the return button started most recently.
        /// </summary>
        private Task _returnActionTask = Task.CompletedTask;

        /// <summary>
        /// Throws if any dependency is null, checks the curtain durations, and then registers for
        /// UI reloads.
        /// </summary>
        public TransitionOverlayView(
            AppUiRootView uiRoot,
            IGameFreeze gameFreeze,
            IAudioCuePlayer audioCuePlayer,
            IUiSpriteProvider spriteProvider)
        {
            _uiRoot = uiRoot ?? throw new ArgumentNullException(nameof(uiRoot));
            _gameFreeze = gameFreeze ?? throw new ArgumentNullException(nameof(gameFreeze));
            _audioCuePlayer = audioCuePlayer ?? throw new ArgumentNullException(nameof(audioCuePlayer));
            _spriteProvider = spriteProvider ?? throw new ArgumentNullException(nameof(spriteProvider));
            ValidateConfiguration();
            // Element bindings and the curtain material are created only in OnUiReload, so public
            // calls fail in EnsureBindingsReady until that callback has run.
            _uiRoot.RegisterReloadCallback(OnUiReload);
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            // Incrementing the version makes any running curtain loop exit at its next check, and
            // _isDisposed makes IsActiveTransition false for every pending await.
            _curtainAnimationVersion++;
            StopLoadingSound();
            // The freeze is released in finally, so the game is unfrozen even if unregistering or
            // clearing the bindings throws.
            try
            {
                _uiRoot.UnregisterReloadCallback(OnUiReload);
                ClearBindings();
            }
            finally
            {
                TryReleaseVisibilityFreeze();
            }
        }

        public void SetLocalization(ILocalization localization)
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(TransitionOverlayView));

            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            // Rebuilds the loading texts right away; error texts are not localized and stay as
            // they are.
            ApplyLocalization();
        }

        public async Task ShowLoadingAsync(
            SceneTransitionId transitionId,
            SceneTransitionStage initialStage,
            CancellationToken cancellationToken)
        {
            ValidateTransitionId(transitionId);
            ValidateStage(initialStage);

            // Rejects ids that are not newer than the last accepted one. With latest 5, ids 4 and
            // 5 return at once and id 6 proceeds, so a repeated or stale show cannot restart the
            // overlay.
            if (IsOlderOrCompleted(transitionId))
                return;

            cancellationToken.ThrowIfCancellationRequested();
            EnsureBindingsReady();
            // Stops any loop left over from a previous transition, so StartLoadingSound requests a
            // fresh loop after the cover.
            StopLoadingSound();

            // The freeze is taken before any await, so the game stops while the curtain is still
            // closing. On success the lease stays held until HideAsync releases it.
            AcquireVisibilityFreeze(transitionId);
            try
            {
                _latestTransitionId = transitionId;
                _activeTransitionId = transitionId;
                _canReturnFromError = false;
                _isReturnActionRunning = false;
                _currentStage = initialStage;
                _currentTitle = T("transition.loading", LoadingTitle);
                _currentMessage = GetStageMessage(initialStage);
                _isVisible = true;
                // The panel stays hidden while the curtain closes, but the title and message are
                // still stored, so ApplyState writes them to the labels.
                _isContentVisible = false;
                _isError = false;
                ApplyState();

                await AnimateCurtainAsync(
                    transitionId,
                    UiTransitionCurtainMode.Cover,
                    _curtainCoverSeconds,
                    cancellationToken);
                // During the animation a newer transition, a fail-safe hide or Dispose may have
                // replaced this one; in that case the sound must not start.
                if (!IsActiveTransition(transitionId))
                    return;

                // Waits until a frame is drawn with the curtain fully closed, and only then starts
                // the loading loop.
                await CommitVisualFrameAsync(transitionId, cancellationToken);
                StartLoadingSound();
            }
            catch
            {
                // On failure or cancellation, the sound is stopped and the freeze is released if
                // this transition still owns it; the exception then reaches the caller.
                StopLoadingSound();
                TryReleaseVisibilityFreeze(transitionId);
                throw;
            }
        }

        private void StartLoadingSound()
        {
            try
            {
                // A handle that stopped on its own is disposed and dropped, so a new loop can be
                // requested. A handle that is still active is kept, so repeated calls never start
                // a second loop.
                if (_loadingSoundLoop is not null && !_loadingSoundLoop.IsActive)
                {
                    _loadingSoundLoop.Dispose();
                    _loadingSoundLoop = null;
                }

                if (_loadingSoundLoop is not null)
                    return;

                IAudioCueLoopHandle handle;
                // If the player does not start the loop, no handle is kept and the next call tries
                // again.
                if (!_audioCuePlayer.TryPlayLoop(AudioCueId.UiLoading, out handle))
                    return;

                _loadingSoundLoop = handle;
            }
            catch (Exception exception)
            {
                // Audio failures are logged and never propagate, so a sound problem cannot fail
                // the transition. The handle is disposed and cleared so the next start begins
                // clean.
                Debug.LogException(exception);
                try
                {
                    _loadingSoundLoop?.Dispose();
                }
                catch (Exception disposeException)
                {
                    Debug.LogException(disposeException);
                }
                _loadingSoundLoop = null;
            }
        }

        private void StopLoadingSound()
        {
            // The field is cleared before Dispose runs, so a Dispose that throws still leaves no
            // handle behind, and a second call finds nothing to stop.
            var handle = _loadingSoundLoop;
            _loadingSoundLoop = null;
            handle?.Dispose();
        }

        /// <summary>
        /// Changes only the stage message of the active transition. Every path finishes
        /// synchronously and returns a completed task.
        /// </summary>
        public Task SetStageAsync(
            SceneTransitionId transitionId,
            SceneTransitionStage stage,
            CancellationToken cancellationToken)
        {
            ValidateTransitionId(transitionId);
            ValidateStage(stage);

            // Unlike ShowLoadingAsync, this checks only the active id, so stage updates for a
            // transition that already hid or was replaced are dropped silently.
            if (!IsActiveTransition(transitionId))
                return Task.CompletedTask;

            cancellationToken.ThrowIfCancellationRequested();
            EnsureBindingsReady();

            // После показа ошибки поздние обновления стадии не перезаписывают её текст.
            if (_isError)
                return Task.CompletedTask;

            // The title is left unchanged; the message for the new stage goes through
            // localization.
            _currentStage = stage;
            _currentMessage = GetStageMessage(stage);
            ApplyState();
            return Task.CompletedTask;
        }

        public async Task ShowErrorAsync(
            SceneTransitionId transitionId,
            SceneTransitionFailure failure,
            CancellationToken cancellationToken)
        {
            ValidateTransitionId(transitionId);
            ValidateFailure(failure);

            // An error for a transition that is not active is ignored, so ShowErrorAsync cannot
            // open the overlay on its own.
            if (!IsActiveTransition(transitionId))
                return;

            cancellationToken.ThrowIfCancellationRequested();
            EnsureBindingsReady();

            // Acquires the freeze or takes over ownership of it. On success the lease stays held,
            // and only HideAsync releases it; the return button starts that call.
            AcquireVisibilityFreeze(transitionId);
            try
            {
                // The curtain closes first, so the switch from loading to error content happens
                // behind it.
                await EnsureCurtainCoveredAsync(transitionId, cancellationToken);
                if (!IsActiveTransition(transitionId))
                    return;

                StopLoadingSound();
                var isCriticalFailure = IsCriticalFailure(failure);
                // The stage is cleared because the error text replaces any stage message.
                _currentStage = default;
                _currentTitle = isCriticalFailure ? CriticalErrorTitle : ErrorTitle;
                _currentMessage = GetFailureMessage(failure);
                _isVisible = true;
                _isContentVisible = true;
                _isError = true;
                // Critical failures get no return button, so the overlay stays up until a restart.
                // RollbackFailed and PreviousCleanupFailed count as critical.
                _canReturnFromError = !isCriticalFailure;
                _isReturnActionRunning = false;
                Debug.LogWarning($"[SceneFlow] Переход {transitionId.Value} завершён с ошибкой {failure}.");
                ApplyState();

                // The error panel must be drawn under the closed curtain before the curtain opens,
                // so the old content never shows through.
                await CommitVisualFrameAsync(transitionId, cancellationToken);
                // After the reveal the curtain element is hidden, but the overlay stays visible
                // with the error panel until HideAsync runs.
                await AnimateCurtainAsync(
                    transitionId,
                    UiTransitionCurtainMode.Reveal,
                    _curtainRevealSeconds,
                    cancellationToken);
            }
            catch
            {
                TryReleaseVisibilityFreeze(transitionId);
                throw;
            }
        }

        /// <summary>
        /// Hides in steps: close the curtain, clear the content behind it, draw one frame, release
        /// the freeze, open the curtain, and finally mark everything hidden and clear the active
        /// id.
        /// </summary>
        public async Task HideAsync(SceneTransitionId transitionId, CancellationToken cancellationToken)
        {
            ValidateTransitionId(transitionId);

            // An id that is not active has nothing to hide, which includes a second hide of the
            // same transition.
            if (!IsActiveTransition(transitionId))
                return;

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                EnsureBindingsReady();

                // After ShowLoadingAsync the curtain is normally already closed, and in that case
                // the cover animation is skipped.
                await EnsureCurtainCoveredAsync(transitionId, cancellationToken);
                if (!IsActiveTransition(transitionId))
                    return;

                StopLoadingSound();
                _isContentVisible = false;
                _isError = false;
                _canReturnFromError = false;
                _isReturnActionRunning = false;
                _currentStage = default;
                _currentTitle = string.Empty;
                _currentMessage = string.Empty;
                ApplyState();

                await CommitVisualFrameAsync(transitionId, cancellationToken);
                if (!IsActiveTransition(transitionId))
                    return;

                // Завеса закрыта, содержимое скрыто: заморозку снимаем до раскрытия завесы.
                ReleaseVisibilityFreeze(transitionId);
                // The freeze was released just before this, so the reveal plays while the game is
                // running again.
                await AnimateCurtainAsync(
                    transitionId,
                    UiTransitionCurtainMode.Reveal,
                    _curtainRevealSeconds,
                    cancellationToken);
                if (!IsActiveTransition(transitionId))
                    return;

                _isVisible = false;
                _isContentVisible = false;
                _isCurtainVisible = false;
                _isError = false;
                _canReturnFromError = false;
                _isReturnActionRunning = false;
                // Clearing the active id ends the transition; later SetStageAsync, ShowErrorAsync
                // or HideAsync calls with this id do nothing.
                _activeTransitionId = default;
                ApplyState();
            }
            catch
            {
                // On any failure the overlay is forced hidden so the app stays usable, and then
                // the exception is rethrown.
                FailSafeHide(transitionId);
                throw;
            }
            finally
            {
                // Covers early returns and failures that happen before ReleaseVisibilityFreeze
                // runs. It does nothing if the lease was already released or a newer transition
                // owns it.
                TryReleaseVisibilityFreeze(transitionId);
            }
        }

        private void AcquireVisibilityFreeze(SceneTransitionId transitionId)
        {
            // The ??= keeps an existing lease instead of acquiring a second one; only the owner
            // changes.
            _visibilityFreezeLease ??= _gameFreeze.Acquire(GameFreezeReason.SceneTransition);
            _visibilityFreezeOwnerTransitionId = transitionId;
        }

        private void ReleaseVisibilityFreeze(SceneTransitionId transitionId)
        {
            // Only the owning transition releases the lease; a transition that was replaced leaves
            // the lease to the newer one.
            if (_visibilityFreezeLease is null || _visibilityFreezeOwnerTransitionId != transitionId)
                return;

            ReleaseVisibilityFreeze();
        }

        /// <summary>
        /// Releases without checking the owner, which is how Dispose frees the lease. Both fields
        /// are cleared before the lease is disposed, so a Dispose that throws still leaves no stale
        /// lease.
        /// </summary>
        private void ReleaseVisibilityFreeze()
        {
            var lease = _visibilityFreezeLease;
            _visibilityFreezeLease = null;
            _visibilityFreezeOwnerTransitionId = default;
            lease?.Dispose();
        }

        // Для вызовов из catch и finally: сбой снятия заморозки только записывается в лог.
        private void TryReleaseVisibilityFreeze(SceneTransitionId transitionId)
        {
            if (_visibilityFreezeLease is null || _visibilityFreezeOwnerTransitionId != transitionId)
                return;

            TryReleaseVisibilityFreeze();
        }

        private void TryReleaseVisibilityFreeze()
        {
            try
            {
                ReleaseVisibilityFreeze();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        // Последний рубеж: показать приложение, если скрытие перехода завершилось сбоем.
        private void FailSafeHide(SceneTransitionId transitionId)
        {
            // Does nothing after disposal or while another transition is active, so a failing hide
            // of an old transition cannot hide the overlay of a newer one.
            if (_isDisposed || _activeTransitionId != transitionId)
                return;

            StopLoadingSound();
            // Stops any running curtain loop. Mode and progress are then set to a finished reveal,
            // and the curtain is marked hidden, so the next animation starts from zero.
            _curtainAnimationVersion++;
            _activeTransitionId = default;
            _isVisible = false;
            _isContentVisible = false;
            _isCurtainVisible = false;
            _isError = false;
            _canReturnFromError = false;
            _isReturnActionRunning = false;
            _currentStage = default;
            _currentTitle = string.Empty;
            _currentMessage = string.Empty;
            _curtainMode = UiTransitionCurtainMode.Reveal;
            _curtainProgress = 1f;

            // ApplyState is guarded because this runs inside a catch, and an exception here would
            // replace the one being rethrown.
            try
            {
                ApplyState();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        private void OnReturnRequested()
        {
            // Accepts clicks only while a returnable error is shown for an initialized active
            // transition and no return is running, so a double click starts only one hide.
            if (_isDisposed ||
                !_isVisible || !_isContentVisible || !_isError ||
                !_canReturnFromError || _isReturnActionRunning ||
                !_activeTransitionId.IsInitialized)
                return;

            // ApplyState disables the button at once, before the hide begins.
            _isReturnActionRunning = true;
            ApplyState();
            _returnActionTask = HideErrorAfterReturnAsync(_activeTransitionId);
        }

        private async Task HideErrorAfterReturnAsync(SceneTransitionId transitionId)
        {
            try
            {
                // The call has no cancellation token, so once it starts, the hide triggered by the
                // return button runs to the end.
                await HideAsync(transitionId, CancellationToken.None);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                // Exceptions are logged here. The button is enabled again only if the view is not
                // disposed and this transition is still active.
                if (_isDisposed || !IsActiveTransition(transitionId))
                    return;

                _isReturnActionRunning = false;
                ApplyState();
            }
        }

        /// <summary>
        /// Shows the loading panel with its texts without touching the curtain, the freeze or the
        /// sound.
        /// </summary>
        private void SetLoadingContent(SceneTransitionStage stage)
        {
            _currentStage = stage;
            _currentTitle = T("transition.loading", LoadingTitle);
            _currentMessage = GetStageMessage(stage);
            _isVisible = true;
            _isContentVisible = true;
            _isError = false;
            ApplyState();
        }

        private async Task AnimateCurtainAsync(
            SceneTransitionId transitionId,
            UiTransitionCurtainMode mode,
            float durationSeconds,
            CancellationToken cancellationToken)
        {
            // The pre-increment captures this animation's version. Any later animation changes the
            // field, and this loop then stops.
            var animationVersion = ++_curtainAnimationVersion;
            // The animation continues from the current progress only when the curtain is already
            // shown in the same mode. For example, a cover stopped at 0.4 and started again as a
            // cover resumes at 0.4, while a switch from cover to reveal starts at 0.
            var startProgress = _isCurtainVisible && _curtainMode == mode ? _curtainProgress : 0f;
            _curtainMode = mode;
            _curtainProgress = startProgress;
            _isCurtainVisible = true;
            ApplyState();

            // The material may not be ready when the animation starts. One frame is waited, and a
            // second failure throws.
            if (!TryApplyCurtainMaterial())
            {
                await Awaitable.NextFrameAsync();
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsAnimationCurrent(transitionId, animationVersion))
                    return;

                if (!TryApplyCurtainMaterial())
                    throw new InvalidOperationException("Transition curtain не смог создать runtime material.");
            }

            // With a duration of zero the curtain goes straight to the final state without waiting
            // for a frame.
            if (durationSeconds <= 0f)
            {
                CompleteCurtainMotion(transitionId, animationVersion, mode);
                return;
            }

            // Uses real time since startup, so the animation runs at its set speed even while game
            // time is frozen or scaled.
            var startedAt = Time.realtimeSinceStartupAsDouble;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsAnimationCurrent(transitionId, animationVersion))
                    return;

                var elapsed = Time.realtimeSinceStartupAsDouble - startedAt;
                // Example: with a duration of 0.5 s and 0.25 s elapsed, normalized is 0.5. A cover
                // eases that to 0.5 and a reveal to 1 − 0.5³ = 0.875; progress is then
                // interpolated from the start value toward 1.
                var normalized = Mathf.Clamp01((float)(elapsed / durationSeconds));
                var eased = mode == UiTransitionCurtainMode.Cover
                    ? EaseInOutCubic(normalized)
                    : EaseOutCubic(normalized);
                _curtainProgress = Mathf.Lerp(startProgress, 1f, eased);
                if (!TryApplyCurtainMaterial())
                    throw new InvalidOperationException("Не удалось обновить material transition curtain.");

                // The loop applies the value for normalized 1 before it exits, so the last frame
                // always shows the end state.
                if (normalized >= 1f)
                    break;

                await Awaitable.NextFrameAsync();
            }

            CompleteCurtainMotion(transitionId, animationVersion, mode);
        }

        private void CompleteCurtainMotion(
            SceneTransitionId transitionId,
            int animationVersion,
            UiTransitionCurtainMode mode)
        {
            // An animation that was replaced leaves the newer animation's state untouched.
            if (!IsAnimationCurrent(transitionId, animationVersion))
                return;

            _curtainProgress = 1f;
            // A finished reveal hides the curtain element. A finished cover stays visible at
            // progress 1, which is the state EnsureCurtainCoveredAsync checks for.
            if (mode == UiTransitionCurtainMode.Reveal)
                _isCurtainVisible = false;
            ApplyState();
        }

        private async Task CommitVisualFrameAsync(SceneTransitionId transitionId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsActiveTransition(transitionId))
                return;

            // Ждём полный кадр, чтобы изменения успели отрисоваться.
            // После ожидания сверяется текущий transition перед следующим действием.
            await Awaitable.NextFrameAsync();
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsActiveTransition(transitionId))
                return;

            // Waits until the current frame has been rendered; this step checks only for
            // cancellation, not whether the transition is still active.
            await Awaitable.EndOfFrameAsync();
            cancellationToken.ThrowIfCancellationRequested();
        }

        private void OnUiReload()
        {
            // The old material and click handler are released first, so a reload does not keep the
            // old material or leave the handler on the old button.
            ReleaseCurtainMaterial();
            UnbindReturnButton();

            var transitionLayer = _uiRoot.TransitionLayer;
            _overlay = RequireElement<VisualElement>(transitionLayer, OverlayName);
            _content = RequireElement<VisualElement>(_overlay, ContentName);
            _curtain = RequireElement<VisualElement>(_overlay, CurtainName);
            _title = RequireElement<Label>(_content, TitleName);
            _message = RequireElement<Label>(_content, MessageName);
            _returnButton = RequireElement<Button>(_content, ReturnButtonName);
            _returnButton.clicked += OnReturnRequested;
            // The curtain material is built from the curtain element and the loading-screen
            // sprite.
            var curtainSprite = _spriteProvider.GetRequired(UiSpriteId.LoadingScreen);
            _curtainMaterial = new UiTransitionCurtainMaterial(_curtain, curtainSprite);
            // This also runs ApplyState, which writes the current visibility, texts and curtain
            // state onto the newly bound elements.
            ApplyLocalization();
        }

        private void ApplyState()
        {
            // Until the elements are bound, state lives only in fields, and OnUiReload writes it
            // out later. OnUiReload assigns the other elements together with _overlay, which is
            // why they are dereferenced with the null-forgiving operator.
            if (_overlay is null)
                return;

            _title!.text = _currentTitle;
            _message!.text = _currentMessage;
            // With picking mode Position the visible overlay catches pointer input, so clicks do
            // not reach the UI beneath it; with Ignore, clicks pass through while the overlay is
            // hidden.
            _overlay.pickingMode = _isVisible ? PickingMode.Position : PickingMode.Ignore;
            _content!.style.display = _isVisible && _isContentVisible ? DisplayStyle.Flex : DisplayStyle.None;
            var showReturnButton = _isVisible &&
                _isContentVisible &&
                _isError &&
                _canReturnFromError;
            _returnButton!.style.display = showReturnButton ? DisplayStyle.Flex : DisplayStyle.None;
            // While a return is running, the button stays shown but disabled.
            _returnButton.SetEnabled(showReturnButton && !_isReturnActionRunning);
            _overlay.EnableInClassList(ErrorClass, _isVisible && _isError);
            _overlay.EnableInClassList(HiddenClass, !_isVisible);
            ApplyCurtainVisibility();
            // A failure to update the material is ignored here; AnimateCurtainAsync reports such
            // failures itself.
            if (_isCurtainVisible)
                TryApplyCurtainMaterial();
        }

        private void ApplyCurtainVisibility()
        {
            if (_curtain is null)
                return;

            if (!_isCurtainVisible)
            {
                _curtain.style.display = DisplayStyle.None;
                _curtain.pickingMode = PickingMode.Ignore;
                return;
            }

            _curtain.style.display = DisplayStyle.Flex;
            _curtain.pickingMode = PickingMode.Position;
        }

        private bool TryApplyCurtainMaterial()
        {
            // A hidden curtain needs no material, so this case counts as success.
            if (!_isCurtainVisible)
                return true;

            return _curtainMaterial is not null &&
                _curtainMaterial.TrySetState(_curtainProgress, _curtainMode);
        }

        private bool IsAnimationCurrent(SceneTransitionId transitionId, int animationVersion)
        {
            return !_isDisposed &&
                animationVersion == _curtainAnimationVersion &&
                IsActiveTransition(transitionId);
        }

        private bool IsActiveTransition(SceneTransitionId transitionId)
        {
            // After disposal no id is active, so every pending await ends quietly.
            return !_isDisposed && _activeTransitionId == transitionId;
        }

        private bool IsOlderOrCompleted(SceneTransitionId transitionId)
        {
            // The CompareTo order of ids decides which is newer; before the first accepted show,
            // no id is rejected.
            return _latestTransitionId.IsInitialized &&
                transitionId.CompareTo(_latestTransitionId) <= 0;
        }

        /// <summary>
        /// Throws until OnUiReload has bound every element and created the material, and again
        /// after ClearBindings.
        /// </summary>
        private void EnsureBindingsReady()
        {
            if (_overlay is not null &&
                _content is not null &&
                _curtain is not null &&
                _title is not null &&
                _message is not null &&
                _returnButton is not null &&
                _curtainMaterial is not null)
                return;

            throw new InvalidOperationException(
                "Transition overlay ещё не связан с актуальным UI visual tree.");
        }

        private void ClearBindings()
        {
            ReleaseCurtainMaterial();
            UnbindReturnButton();
            _overlay = null;
            _content = null;
            _curtain = null;
            _title = null;
            _message = null;
        }

        private void UnbindReturnButton()
        {
            if (_returnButton is null)
                return;

            _returnButton.clicked -= OnReturnRequested;
            _returnButton = null;
        }

        private void ReleaseCurtainMaterial()
        {
            _curtainMaterial?.Dispose();
            _curtainMaterial = null;
        }

        private async Task EnsureCurtainCoveredAsync(
            SceneTransitionId transitionId,
            CancellationToken cancellationToken)
        {
            // A curtain with progress at or above 0.9999 in Cover mode counts as fully closed, so
            // both the animation and the extra frame are skipped.
            if (_isCurtainVisible &&
                _curtainMode == UiTransitionCurtainMode.Cover &&
                _curtainProgress >= 0.9999f)
                return;

            await AnimateCurtainAsync(
                transitionId,
                UiTransitionCurtainMode.Cover,
                _curtainCoverSeconds,
                cancellationToken);
            if (!IsActiveTransition(transitionId))
                return;

            // After a fresh cover, one frame is drawn so the content changes that follow happen
            // behind a curtain that is already on screen.
            await CommitVisualFrameAsync(transitionId, cancellationToken);
        }

        private void ValidateConfiguration()
        {
            if (_uiRoot == null)
                throw new InvalidOperationException("TransitionOverlayView не содержит ссылку на AppUiRootView.");

            ValidateDuration(_curtainCoverSeconds, nameof(_curtainCoverSeconds));
            ValidateDuration(_curtainRevealSeconds, nameof(_curtainRevealSeconds));
        }

        private void ApplyLocalization()
        {
            // Loading texts are rebuilt only when a stage is set and no error is shown, so a
            // hidden overlay keeps its empty title and message.
            if (!_isError && _currentStage != SceneTransitionStage.None)
            {
                _currentTitle = T("transition.loading", LoadingTitle);
                _currentMessage = GetStageMessage(_currentStage);
            }

            if (_returnButton is not null)
                _returnButton.text = T("transition.return", "Вернуться");

            ApplyState();
        }

        private string T(string key, string fallback)
        {
            // Looks the key up in the UI table, and falls back to the given text when no
            // localization is set or Get returns null.
            return _localization?.Get("UI", key, fallback) ?? fallback;
        }

        private string GetStageMessage(SceneTransitionStage stage)
        {
            // None and any unlisted stage throw; the public methods reject None before it can get
            // here.
            return stage switch
            {
                SceneTransitionStage.PreparingTransition => T("transition.stage.preparing", "Подготовка перехода..."),
                SceneTransitionStage.LoadingScene => T("transition.stage.loading_scene", "Загрузка сцены..."),
                SceneTransitionStage.PreparingScene => T("transition.stage.preparing_scene", "Подготовка сцены..."),
                SceneTransitionStage.ActivatingScene => T("transition.stage.activating_scene", "Активация сцены..."),
                SceneTransitionStage.ReturningToMainMenu => T("transition.stage.returning_to_menu", "Возвращение в главное меню..."),
                _ => throw new ArgumentOutOfRangeException(nameof(stage), stage, "Неизвестная стадия перехода.")
            };
        }

        private static bool IsCriticalFailure(SceneTransitionFailure failure)
        {
            return failure == SceneTransitionFailure.RollbackFailed ||
                   failure == SceneTransitionFailure.PreviousCleanupFailed;
        }

        private static string GetFailureMessage(SceneTransitionFailure failure)
        {
            // Failure texts are not localized; any value not listed gets the generic message.
            return failure switch
            {
                SceneTransitionFailure.Busy => "Другой переход уже выполняется.",
                SceneTransitionFailure.Cancelled => "Переход был отменён.",
                SceneTransitionFailure.SourceUnavailable => "Исходная сцена недоступна.",
                SceneTransitionFailure.HostUnavailable => "Техническая сцена приложения недоступна.",
                SceneTransitionFailure.OverlayFailed => "Не удалось подготовить интерфейс перехода.",
                SceneTransitionFailure.TargetLoadFailed => "Не удалось загрузить целевую сцену.",
                SceneTransitionFailure.TargetBootstrapFailed => "Целевая сцена не завершила подготовку.",
                SceneTransitionFailure.CommitFailed => "Не удалось активировать целевую сцену.",
                SceneTransitionFailure.RollbackFailed => "Не удалось восстановить исходное состояние. Перезапустите приложение.",
                SceneTransitionFailure.PreviousCleanupFailed => "Не удалось завершить очистку предыдущей сцены. Перезапустите приложение.",
                _ => "Не удалось выполнить переход сцены."
            };
        }

        private static float EaseOutCubic(float value)
        {
            // Starts fast and ends slowly; for example, 0.5 maps to 1 − 0.5³ = 0.875.
            var clamped = Mathf.Clamp01(value);
            var inverse = 1f - clamped;
            return 1f - inverse * inverse * inverse;
        }

        private static float EaseInOutCubic(float value)
        {
            // The curve is symmetric: 0.25 maps to 4·0.25³ = 0.0625, 0.5 maps to 0.5, and 0.75
            // maps to 1 − 0.5³/2 = 0.9375.
            var clamped = Mathf.Clamp01(value);
            if (clamped < 0.5f)
                return 4f * clamped * clamped * clamped;

            var inverse = -2f * clamped + 2f;
            return 1f - inverse * inverse * inverse * 0.5f;
        }

        private static void ValidateDuration(float value, string fieldName)
        {
            // Zero is allowed and means the curtain changes instantly.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                throw new InvalidOperationException(
                    $"Поле '{fieldName}' должно быть неотрицательным конечным числом.");
            }
        }

        private static void ValidateTransitionId(SceneTransitionId transitionId)
        {
            if (!transitionId.IsInitialized)
                throw new ArgumentException("Идентификатор перехода должен быть инициализирован.", nameof(transitionId));
        }

        private static void ValidateStage(SceneTransitionStage stage)
        {
            if (stage == SceneTransitionStage.None)
                throw new ArgumentException("Стадия перехода не определена.", nameof(stage));
        }

        private static void ValidateFailure(SceneTransitionFailure failure)
        {
            if (failure == SceneTransitionFailure.None)
                throw new ArgumentException("Причина ошибки перехода не определена.", nameof(failure));
        }

        private static TElement RequireElement<TElement>(VisualElement root, string elementName)
            where TElement : VisualElement
        {
            // Q returns the first descendant with this name and type, or null; a null result
            // becomes an exception that names the missing element.
            var element = root.Q<TElement>(elementName);
            if (element != null)
                return element;

            throw new InvalidOperationException(
                $"UXML не содержит обязательный элемент '{elementName}' типа {typeof(TElement).Name}.");
        }
    }
}
