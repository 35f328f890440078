/*
 * Runs a modal audio settings dialog as one awaitable session. OpenAsync initializes the settings
 * coordinator, takes input-block, game-freeze and cancel-route leases, and returns when the
 * session's completion source finishes. While the session is open, view events edit a draft
 * AudioSettings that is previewed live: Apply commits the draft, Cancel restores the committed
 * audio, and Wipe Progress asks for confirmation before deleting progress. A non-null
 * _sessionCompletion marks an open session, and _isBusy blocks edits and cancel while an apply or
 * wipe runs. CloseSession is the shared teardown path that ends the awaited task with a result, an
 * exception or a cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Application.Localization;
using Raid.Application.Progress;
using Raid.Application.Run;
using Raid.Application.Settings;
using Raid.Core.Results;
using Raid.UI.Confirm;
using Raid.UI.Navigation;
using UnityEngine;

namespace Raid.UI.Settings
{
    public sealed class SettingsDialogService : ISettingsDialogService, IDisposable
    {
        private readonly ISettingsDialogView _view;
        private readonly AppSettingsCoordinator _settingsCoordinator;
        private readonly ProgressDataWipeService _progressDataWipeService;
        private readonly IUiConfirmService _confirmService;
        private readonly AppRunCoordinator _appRunCoordinator;
        private readonly ILocalization _localization;
        private readonly IInputGate _inputGate;
        private readonly IGameFreeze _gameFreeze;
        private readonly IUiCancelRouter _cancelRouter;

        /// <summary>
        /// Non-null only while a session is open. OpenAsync awaits its task, and the async
        /// continuations check it against null to detect that the session has already ended.
        /// </summary>
        private TaskCompletionSource<bool> _sessionCompletion;
        /// <summary>
        /// The three leases are held for the whole session and released in reverse order of
        /// acquisition.
        /// </summary>
        private IDisposable _inputLease;
        private IDisposable _freezeLease;
        private IDisposable _cancelRouteLease;
        /// <summary>
        /// Passed to the confirm, wipe and commit calls, so cancelling the caller's token also
        /// cancels those operations; it is reset to default on close.
        /// </summary>
        private CancellationToken _sessionCancellationToken;
        /// <summary>
        /// _committedAudio is the saved audio and _draftAudio is the edited value. Apply is enabled
        /// only when the two differ by Equals.
        /// </summary>
        private AudioSettings _committedAudio = AudioSettings.Default;
        private AudioSettings _draftAudio = AudioSettings.Default;
        /// <summary>
        /// Starts as a completed task so the first Apply or Wipe passes its IsCompleted check.
        /// After that, only one of the two operations can be pending at a time.
        /// </summary>
        private Task _activeOperation = Task.CompletedTask;
        private string _statusMessage = string.Empty;
        private bool _isStatusError;
        private bool _isBusy;
        private bool _isDisposed;

        public SettingsDialogService(
            ISettingsDialogView view,
            AppSettingsCoordinator settingsCoordinator,
            ProgressDataWipeService progressDataWipeService,
            IUiConfirmService confirmService,
            AppRunCoordinator appRunCoordinator,
            ILocalization localization,
            IInputGate inputGate,
            IGameFreeze gameFreeze,
            IUiCancelRouter cancelRouter)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _settingsCoordinator = settingsCoordinator
                ?? throw new ArgumentNullException(nameof(settingsCoordinator));
            _progressDataWipeService = progressDataWipeService
                ?? throw new ArgumentNullException(nameof(progressDataWipeService));
            _confirmService = confirmService
                ?? throw new ArgumentNullException(nameof(confirmService));
            _appRunCoordinator = appRunCoordinator
                ?? throw new ArgumentNullException(nameof(appRunCoordinator));
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _inputGate = inputGate ?? throw new ArgumentNullException(nameof(inputGate));
            _gameFreeze = gameFreeze ?? throw new ArgumentNullException(nameof(gameFreeze));
            _cancelRouter = cancelRouter ?? throw new ArgumentNullException(nameof(cancelRouter));

            _view.AudioChanged += OnAudioChanged;
            _view.DefaultsRequested += OnDefaultsRequested;
            _view.WipeProgressRequested += OnWipeProgressRequested;
            _view.ApplyRequested += OnApplyRequested;
            _view.CancelRequested += OnCancelRequested;
            // The view starts invisible and shows the default audio until a session begins.
            RenderHidden();
        }

        public async Task OpenAsync(CancellationToken cancellationToken)
        {
            EnsureNotDisposed();
            cancellationToken.ThrowIfCancellationRequested();

            // The check is repeated after InitializeAsync because, during that await, a second
            // OpenAsync could have finished initializing and begun its own session.
            if (_sessionCompletion != null)
                throw new InvalidOperationException("Окно настроек уже открыто.");

            await _settingsCoordinator.InitializeAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            if (_sessionCompletion != null)
                throw new InvalidOperationException("Окно настроек уже открыто.");

            // BeginSession sets _sessionCompletion, and WaitForSessionAsync waits on it. If the
            // leases or the first render throw, OpenAsync throws before it waits.
            BeginSession(cancellationToken);
            await WaitForSessionAsync(cancellationToken);
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            _view.AudioChanged -= OnAudioChanged;
            _view.DefaultsRequested -= OnDefaultsRequested;
            _view.WipeProgressRequested -= OnWipeProgressRequested;
            _view.ApplyRequested -= OnApplyRequested;
            _view.CancelRequested -= OnCancelRequested;

            // Dispose ends an open session as cancelled and restores the committed audio. It does
            // not touch the view, whose events were already unhooked above.
            if (_sessionCompletion != null)
                CloseSession(restoreCommittedAudio: true, cancelCompletion: true, renderView: false);

            // Only logs the fault of an apply or wipe that has already finished. An operation that
            // is still running is not awaited.
            ObserveCompletedTask(_activeOperation);
        }

        private void BeginSession(CancellationToken cancellationToken)
        {
            // Locals hold the leases so that a failure partway through disposes only the leases
            // already acquired. The fields are assigned only after all three succeed.
            IDisposable inputLease = null;
            IDisposable freezeLease = null;
            IDisposable cancelRouteLease = null;

            try
            {
                inputLease = _inputGate.Acquire(InputBlockReason.ModalUi);
                freezeLease = _gameFreeze.Acquire(GameFreezeReason.ModalUi);
                cancelRouteLease = _cancelRouter.Register(
                    UiCancelRoute.Handle(OnCancelRequested));

                _inputLease = inputLease;
                _freezeLease = freezeLease;
                _cancelRouteLease = cancelRouteLease;
                _sessionCancellationToken = cancellationToken;
                // RunContinuationsAsynchronously keeps the code awaiting OpenAsync from running
                // inline inside CloseSession while that method completes the source.
                _sessionCompletion = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // The draft starts as a copy of the committed audio, so canApply stays false until
                // the first edit.
                _committedAudio = _settingsCoordinator.Current.Audio;
                _draftAudio = _committedAudio;
                _statusMessage = string.Empty;
                _isStatusError = false;
                _isBusy = false;

                // Render is inside the try so that a view that throws on the first render still
                // gets the leases released by the catch block.
                Render();
            }
            catch
            {
                Exception cleanupException = null;
                // Leases are disposed in reverse order. Any cleanup error is only logged, so the
                // original exception is the one rethrown.
                TryDisposeLease(ref cancelRouteLease, ref cleanupException);
                TryDisposeLease(ref freezeLease, ref cleanupException);
                TryDisposeLease(ref inputLease, ref cleanupException);
                _inputLease = null;
                _freezeLease = null;
                _cancelRouteLease = null;
                _sessionCancellationToken = default;
                _sessionCompletion = null;
                _isBusy = false;
                _isStatusError = false;
                _statusMessage = string.Empty;

                if (cleanupException != null)
                    Debug.LogException(cleanupException);

                throw;
            }
        }

        private async Task WaitForSessionAsync(CancellationToken cancellationToken)
        {
            Task sessionTask = _sessionCompletion.Task;

            // A token that can never be cancelled needs no race, so the method waits on the
            // session task directly.
            if (!cancellationToken.CanBeCanceled)
            {
                await sessionTask;
                return;
            }

            var cancellationSignal = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(() => cancellationSignal.TrySetResult(true)))
            {
                Task winner = await Task.WhenAny(sessionTask, cancellationSignal.Task);
                if (winner == sessionTask)
                {
                    // Awaiting the finished task passes its cancellation or exception on to the
                    // caller of OpenAsync.
                    await sessionTask;
                    return;
                }
            }

            // The token won the race, so a session that is still open is closed as cancelled with
            // the committed audio restored. The next line then throws OperationCanceledException,
            // because the token is already cancelled.
            if (_sessionCompletion != null)
                CloseSession(restoreCommittedAudio: true, cancelCompletion: true);

            cancellationToken.ThrowIfCancellationRequested();
        }

        private void OnAudioChanged(AudioSettings audio)
        {
            // Edits are ignored while no session is open, after disposal, and while an apply or
            // wipe is running.
            if (!CanEditDraft)
                return;

            UpdateDraft(audio);
        }

        private void OnDefaultsRequested()
        {
            if (!CanEditDraft)
                return;

            UpdateDraft(AudioSettings.Default);
        }

        private void OnWipeProgressRequested()
        {
            // A wipe starts only when the run coordinator is in the Host state and no apply or
            // wipe is pending. Render uses the same Host check to set canWipeProgress.
            if (!CanEditDraft
                || _appRunCoordinator.State != AppRunState.Host
                || !_activeOperation.IsCompleted)
            {
                return;
            }

            _activeOperation = ConfirmAndWipeProgressAsync();
        }

        private void OnApplyRequested()
        {
            if (!CanEditDraft
                || _draftAudio.Equals(_committedAudio)
                || !_activeOperation.IsCompleted)
            {
                return;
            }

            _activeOperation = ApplyAsync();
        }

        private void OnCancelRequested()
        {
            // Cancel is ignored while an operation is busy, so a commit or wipe in flight is not
            // torn down by the user. Dispose and cancelling the token still close the session.
            if (_sessionCompletion == null || _isBusy)
                return;

            CloseSession(restoreCommittedAudio: true, cancelCompletion: false);
        }

        private async Task ConfirmAndWipeProgressAsync()
        {
            // Busy is set and rendered before the first await, so the view's controls are disabled
            // while the confirmation dialog is showing.
            _isBusy = true;
            _statusMessage = string.Empty;
            _isStatusError = false;
            Render();

            try
            {
                UiConfirmDecision decision = await _confirmService.ConfirmAsync(
                    new UiConfirmRequest(
                        T("confirm.wipe_progress.title", "Стереть прогресс?"),
                        T(
                            "confirm.wipe_progress.message",
                            "Будут удалены сохранение забега и вся Meta-прогрессия. " +
                            "Настройки останутся без изменений. Это действие нельзя отменить."),
                        T("confirm.wipe_progress.accept", "Стереть"),
                        T("common.cancel", "Отмена"),
                        isDestructive: true),
                    _sessionCancellationToken);

                // The session may have been closed, or the service disposed, during the await. In
                // that case nothing is rendered or changed here.
                if (_isDisposed || _sessionCompletion == null)
                    return;

                if (decision != UiConfirmDecision.Accepted)
                {
                    _isBusy = false;
                    Render();
                    return;
                }

                // The Host state is checked again because it may have changed while the
                // confirmation dialog was open.
                if (_appRunCoordinator.State != AppRunState.Host)
                {
                    _isBusy = false;
                    _isStatusError = true;
                    _statusMessage = T(
                        "settings.wipe_progress.error.unavailable",
                        "Удаление прогресса доступно только в главном меню.");
                    Render();
                    return;
                }

                Result<bool, ProgressDataWipeFailure> result =
                    await _progressDataWipeService.WipeAsync(_sessionCancellationToken);

                if (_isDisposed || _sessionCompletion == null)
                    return;

                // After a wipe, success or failure, the session stays open and only the status
                // line reports the outcome.
                _isBusy = false;

                if (result.IsFailure)
                {
                    _isStatusError = true;
                    _statusMessage = GetWipeFailureMessage(result.Error);
                    Render();
                    return;
                }

                _isStatusError = false;
                _statusMessage = T("settings.wipe_progress.success", "Прогресс удалён.");
                Render();
            }
            catch (OperationCanceledException)
            {
                // A cancelled confirm or wipe leaves an open session in place and only clears
                // busy. Unlike Apply, it does not close the dialog.
                if (_sessionCompletion != null)
                {
                    _isBusy = false;
                    Render();
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);

                if (_isDisposed || _sessionCompletion == null)
                    return;

                _isBusy = false;
                _isStatusError = true;
                _statusMessage = T(
                    "settings.wipe_progress.error.generic",
                    "Не удалось удалить прогресс.");
                Render();
            }
        }

        private async Task ApplyAsync()
        {
            _isBusy = true;
            _statusMessage = string.Empty;
            _isStatusError = false;
            Render();

            try
            {
                // The committed settings are built from the draft audio only.
                var settings = new AppSettings(_draftAudio);
                Result<AppSettings, AppSettingsSaveFailure> result =
                    await _settingsCoordinator.CommitAsync(settings, _sessionCancellationToken);

                if (_isDisposed || _sessionCompletion == null)
                    return;

                if (result.IsFailure)
                {
                    _isBusy = false;
                    _isStatusError = true;
                    _statusMessage = GetSaveFailureMessage(result.Error);
                    Render();
                    return;
                }

                // The committed audio is read back from the coordinator's Current rather than
                // taken from the draft. The session then completes successfully without restoring
                // the earlier audio.
                _committedAudio = _settingsCoordinator.Current.Audio;
                CloseSession(restoreCommittedAudio: false, cancelCompletion: false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled commit closes the session as cancelled and restores the committed
                // audio.
                if (_sessionCompletion != null)
                    CloseSession(restoreCommittedAudio: true, cancelCompletion: true);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);

                if (_isDisposed || _sessionCompletion == null)
                    return;

                _isBusy = false;
                _isStatusError = true;
                _statusMessage = "Не удалось сохранить настройки.";
                Render();
            }
        }

        private void CloseSession(
            bool restoreCommittedAudio,
            bool cancelCompletion,
            bool renderView = true)
        {
            // The field is snapshotted and nulled first, so a re-entrant CloseSession, triggered
            // by the render or by a lease disposal, returns at once and the continuations see the
            // session as closed.
            TaskCompletionSource<bool> completion = _sessionCompletion;
            if (completion == null)
                return;

            _sessionCompletion = null;

            Exception cleanupException = null;
            // A failure to restore the audio is kept rather than thrown, so the hide and the lease
            // releases still run.
            if (restoreCommittedAudio)
            {
                try
                {
                    _settingsCoordinator.RestoreCommittedAudio();
                }
                catch (Exception exception)
                {
                    cleanupException = exception;
                }
            }

            if (renderView)
            {
                try
                {
                    RenderHidden();
                }
                catch (Exception exception)
                {
                    if (cleanupException == null)
                        cleanupException = exception;
                    else
                        Debug.LogException(exception);
                }
            }

            // Leases are released in reverse order of acquisition even if the steps above failed.
            // Each release nulls its field.
            TryDisposeLease(ref _cancelRouteLease, ref cleanupException);
            TryDisposeLease(ref _freezeLease, ref cleanupException);
            TryDisposeLease(ref _inputLease, ref cleanupException);
            _sessionCancellationToken = default;
            _isBusy = false;
            _isStatusError = false;
            _statusMessage = string.Empty;

            // With cancelCompletion, any cleanup error is only logged and the task is cancelled.
            // Otherwise the first cleanup error faults OpenAsync. For example, if Apply saves
            // successfully but RenderHidden throws, OpenAsync throws that exception even though
            // the settings were saved.
            if (cancelCompletion)
            {
                if (cleanupException != null)
                    Debug.LogException(cleanupException);

                completion.TrySetCanceled();
            }
            else if (cleanupException != null)
            {
                completion.TrySetException(cleanupException);
            }
            else
            {
                completion.TrySetResult(true);
            }
        }

        private void Render()
        {
            // After the session closes, any late Render call shows the hidden state instead of the
            // dialog.
            if (_sessionCompletion == null)
            {
                RenderHidden();
                return;
            }

            // canApply example: with busy false and a draft volume different from the committed
            // one, canApply is true; while ApplyAsync runs, it is false whatever the draft.
            _view.ApplyState(new SettingsDialogViewState(
                isVisible: true,
                isBusy: _isBusy,
                canApply: !_isBusy && !_draftAudio.Equals(_committedAudio),
                canWipeProgress: _appRunCoordinator.State == AppRunState.Host,
                audio: _draftAudio,
                statusMessage: _statusMessage,
                isStatusError: _isStatusError));
        }

        private void RenderHidden()
        {
            // The hidden state keeps the current draft audio but clears busy, the flags and the
            // status text.
            _view.ApplyState(new SettingsDialogViewState(
                isVisible: false,
                isBusy: false,
                canApply: false,
                canWipeProgress: false,
                audio: _draftAudio,
                statusMessage: string.Empty,
                isStatusError: false));
        }

        private void UpdateDraft(AudioSettings audio)
        {
            // Each edit clears the previous status, including a wipe success or error message.
            _draftAudio = audio;
            _statusMessage = string.Empty;
            _isStatusError = false;

            try
            {
                // If the preview throws, the failure is logged and shown as an error, but the
                // draft is still updated and can still be applied.
                _settingsCoordinator.PreviewAudio(_draftAudio);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                _statusMessage = "Не удалось применить предпросмотр звука.";
                _isStatusError = true;
            }

            Render();
        }

        /// <summary>
        /// True only while the service is not disposed, a session is open and no operation is busy.
        /// </summary>
        private bool CanEditDraft => !_isDisposed && _sessionCompletion != null && !_isBusy;

        /// <summary>
        /// Any failure value not listed here falls back to the generic wipe error key.
        /// </summary>
        private string GetWipeFailureMessage(ProgressDataWipeFailure failure) =>
            failure switch
            {
                ProgressDataWipeFailure.RunDeleteFailed => T(
                    "settings.wipe_progress.error.run",
                    "Не удалось удалить сохранение забега."),
                ProgressDataWipeFailure.MetaDeleteFailed => T(
                    "settings.wipe_progress.error.meta",
                    "Сохранение забега удалено, но не удалось полностью очистить Meta-прогрессию."),
                _ => T("settings.wipe_progress.error.generic", "Не удалось удалить прогресс.")
            };

        /// <summary>
        /// This method is static and does no localization lookup; its texts are returned as
        /// written.
        /// </summary>
        private static string GetSaveFailureMessage(AppSettingsSaveFailure failure) =>
            failure switch
            {
                AppSettingsSaveFailure.SerializationFailed =>
                    "Не удалось подготовить настройки к сохранению.",
                AppSettingsSaveFailure.AccessDenied =>
                    "Недостаточно прав для сохранения настроек.",
                AppSettingsSaveFailure.IoFailure =>
                    "Не удалось записать файл настроек.",
                _ => "Не удалось сохранить настройки."
            };

        /// <summary>
        /// Looks up the key in the UI table and passes the fallback text along with it.
        /// </summary>
        private string T(string key, string fallback) =>
            _localization.Get("UI", key, fallback);

        private static void TryDisposeLease(
            ref IDisposable lease,
            ref Exception cleanupException)
        {
            // The caller's reference is nulled before Dispose is called, so a throwing Dispose or
            // a second call never disposes the same lease twice.
            IDisposable ownedLease = lease;
            lease = null;
            if (ownedLease == null)
                return;

            try
            {
                ownedLease.Dispose();
            }
            catch (Exception exception)
            {
                // The first exception is kept for the caller to report, and any later ones are
                // only logged.
                if (cleanupException == null)
                    cleanupException = exception;
                else
                    Debug.LogException(exception);
            }
        }

        private static void ObserveCompletedTask(Task task)
        {
            // Only faulted tasks are logged. Tasks that are running, cancelled or completed
            // successfully are ignored.
            if (task == null || !task.IsFaulted || task.Exception == null)
                return;

            Debug.LogException(task.Exception);
        }

        /// <summary>
        /// Guards OpenAsync. The event handlers check _isDisposed through CanEditDraft instead of
        /// this method.
        /// </summary>
        private void EnsureNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(SettingsDialogService));
        }
    }
}
