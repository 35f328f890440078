/*
 * Drives the main menu. It turns the view's button events into asynchronous actions: new run,
 * continue, exit, settings, controls and credits. It follows the run coordinator's state and the
 * save's availability, and Render rebuilds a MainMenuViewState and pushes it to the view after
 * each change. Initialize attaches the event handlers, and then either starts a save check or
 * renders once. Each action passes through TryBeginAction, its async body and CompleteAction,
 * which share _isActionRunning; results show as a status override that ResolveStatus puts ahead of
 * the save text. Dispose detaches the handlers and makes any pending save-check result be dropped.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using Raid.Application.Lifetime;
using Raid.Application.Localization;
using Raid.Application.Run;
using Raid.Application.Save;
using Raid.UI.Confirm;
using Raid.UI.Settings;
using Raid.UI.StaticInfo;

namespace Raid.UI.MainMenu
{
    public sealed class MainMenuController : IDisposable
    {
        private readonly MainMenuView _view;
        private readonly AppRunCoordinator _runCoordinator;
        private readonly IRunSaveStatusQuery _saveStatusQuery;
        private readonly IUiConfirmService _confirmService;
        private readonly IApplicationExit _applicationExit;
        private readonly AppLifetime _appLifetime;
        private readonly ISettingsDialogService _settingsDialogService;
        private readonly IStaticInfoDialogService _staticInfoDialogService;
        private readonly ILocalization _localization;

        /// <summary>
        /// The action task most recently started, kept only so Dispose can log its exception if it
        /// has already faulted.
        /// </summary>
        private Task _actionTask;
        /// <summary>
        /// The save-check task most recently started, kept for the same logging in Dispose.
        /// </summary>
        private Task _saveStatusTask;
        /// <summary>
        /// Last state received from the coordinator; only Host enables actions and save checks.
        /// </summary>
        private AppRunState _runState;
        /// <summary>
        /// Null while the availability is unknown, including during a check, because
        /// BeginSaveStatusRefresh resets it to null before querying.
        /// </summary>
        private RunSaveAvailability? _saveAvailability;
        /// <summary>
        /// Status override: when its kind is not None and its message is not blank, it replaces the
        /// save-status text. The message doubles as the fallback, and a non-empty key makes
        /// ResolveStatus look the text up again on every render.
        /// </summary>
        private MainMenuStatusKind _statusOverrideKind;
        private string _statusOverrideMessage = string.Empty;
        private string _statusOverrideLocalizationKey = string.Empty;
        /// <summary>
        /// Raised at each refresh start and in Dispose; a query applies its result only if the
        /// generation it captured still matches. Example: check 1 starts (generation 1), and
        /// settings then close and start check 2 (generation 2); when check 1 finishes, 1 != 2, so
        /// its result is dropped.
        /// </summary>
        private int _saveStatusGeneration;
        /// <summary>
        /// Blocks overlapping actions; set only in TryBeginAction and cleared only in
        /// CompleteAction.
        /// </summary>
        private bool _isActionRunning;
        /// <summary>
        /// True from BeginSaveStatusRefresh until a matching result is applied; New Game and
        /// Continue stay disabled while it is set.
        /// </summary>
        private bool _isSaveStatusRefreshing;
        private bool _isInitialized;
        private bool _isDisposed;

        /// <summary>
        /// An invalid save still asks for confirmation because starting a new run replaces it; only
        /// Missing, ReadFailure or an unknown state skip the prompt.
        /// </summary>
        private bool RequiresNewGameConfirmation => _saveAvailability is
            RunSaveAvailability.AvailablePrimary or
            RunSaveAvailability.AvailableBackup or
            RunSaveAvailability.Invalid;

        /// <summary>
        /// Only stores the dependencies and rejects nulls; nothing is subscribed or rendered until
        /// Initialize.
        /// </summary>
        public MainMenuController(
            MainMenuView view,
            ILocalization localization,
            AppRunCoordinator runCoordinator,
            IRunSaveStatusQuery saveStatusQuery,
            IUiConfirmService confirmService,
            ISettingsDialogService settingsDialogService,
            IStaticInfoDialogService staticInfoDialogService,
            IApplicationExit applicationExit,
            AppLifetime appLifetime)
        {
            _view = view
                ?? throw new ArgumentNullException(nameof(view));

            _localization = localization
                ?? throw new ArgumentNullException(nameof(localization));

            _runCoordinator = runCoordinator
                ?? throw new ArgumentNullException(nameof(runCoordinator));

            _saveStatusQuery = saveStatusQuery
                ?? throw new ArgumentNullException(nameof(saveStatusQuery));

            _confirmService = confirmService
                ?? throw new ArgumentNullException(nameof(confirmService));

            _settingsDialogService = settingsDialogService??throw new ArgumentNullException(nameof(settingsDialogService));
            _staticInfoDialogService = staticInfoDialogService??throw new ArgumentNullException(nameof(staticInfoDialogService));

            _applicationExit = applicationExit
                ?? throw new ArgumentNullException(nameof(applicationExit));

            _appLifetime = appLifetime
                ?? throw new ArgumentNullException(nameof(appLifetime));
        }

        /// <summary>
        /// Throws once disposed; repeated calls after the first return without subscribing twice.
        /// </summary>
        public void Initialize()
        {
            EnsureNotDisposed();

            if (_isInitialized)
                return;

            _isInitialized = true;

            _view.NewGameRequested += OnNewGameRequested;
            _view.ContinueRequested += OnContinueRequested;
            _view.ExitRequested += OnExitRequested;
            _view.SettingsRequested += OnSettingsRequested;
            _view.ControlsRequested += OnControlsRequested;
            _view.CreditsRequested += OnCreditsRequested;

            _runCoordinator.StateChanged += OnRunStateChanged;

            // Read after subscribing to StateChanged, so the controller starts from the
            // coordinator's current state and later changes arrive through OnRunStateChanged.
            _runState = _runCoordinator.State;
            _localization.LanguageChanged += OnLanguageChanged;

            // In Host state the first render happens inside BeginSaveStatusRefresh and shows the
            // checking text; in other states a plain Render shows the menu with every action
            // disabled.
            if (_runState == AppRunState.Host)
            {
                BeginSaveStatusRefresh();
                return;
            }

            Render();
        }

        /// <summary>
        /// A second call returns at once.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            // Any save query still running now fails the generation check in
            // RefreshSaveStatusAsync and leaves the view untouched.
            _saveStatusGeneration++;

            // Handlers were attached only if Initialize ran, so detaching is skipped otherwise.
            if (_isInitialized)
            {
                _view.NewGameRequested -= OnNewGameRequested;
                _view.ContinueRequested -= OnContinueRequested;
                _view.ExitRequested -= OnExitRequested;
                _runCoordinator.StateChanged -= OnRunStateChanged;
                _view.SettingsRequested -= OnSettingsRequested;
                _view.ControlsRequested -= OnControlsRequested;
                _view.CreditsRequested -= OnCreditsRequested;
                _localization.LanguageChanged -= OnLanguageChanged;
            }

            // Only tasks that have already faulted are logged; running tasks are neither awaited
            // nor cancelled, and their later steps stop on _isDisposed.
            ObserveCompletedTask(_actionTask);
            ObserveCompletedTask(_saveStatusTask);
        }

        private void OnLanguageChanged()
        {
            if (_isDisposed)
                return;

            // Re-rendering repeats every T lookup, so the texts, including a keyed status
            // override, switch to the new language.
            Render();
        }

        private void OnSettingsRequested()
        {
            // Each button handler returns silently when TryBeginAction refuses because the
            // controller is disposed, the state is not Host, or another action is running.
            // Otherwise the handler stores the task it starts.
            if (!TryBeginAction())
                return;

            _actionTask = OpenSettingsAsync();
        }

        private void OnControlsRequested()
        {
            if (!TryBeginAction())
                return;

            _actionTask = OpenStaticInfoAsync(
                StaticInfoDialogKind.Controls);
        }

        private void OnCreditsRequested()
        {
            if (!TryBeginAction())
                return;

            _actionTask = OpenStaticInfoAsync(
                StaticInfoDialogKind.Credits);
        }

        private async Task OpenStaticInfoAsync(
            StaticInfoDialogKind kind)
        {
            try
            {
                await _staticInfoDialogService.OpenAsync(
                    kind,
                    _appLifetime.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation caused by app shutdown, or arriving after disposal, is silent; any
                // other cancellation leaves an info status. The other catch logs the exception and
                // may show an error, and finally always clears the running flag.
                if (!_isDisposed &&
                    !_appLifetime.Token.IsCancellationRequested)
                {
                    SetLocalizedStatusOverride(
                        "main_menu.status.info_cancelled",
                        "Открытие окна было отменено.",
                        MainMenuStatusKind.Info);
                }
            }
            catch (Exception exception)
            {
                HandleUnexpectedFailure(exception);
            }
            finally
            {
                CompleteAction();
            }
        }

        private void OnNewGameRequested()
        {
            // New Game is also refused during a save check, because whether a confirmation is
            // needed depends on _saveAvailability.
            if (_isSaveStatusRefreshing || !TryBeginAction())
                return;

            _actionTask = ConfirmAndStartNewAsync();
        }
        private void OnContinueRequested()
        {
            // Rechecked here because the view's button state may lag behind; Continue needs a save
            // known to be primary or backup.
            if (!IsContinueAvailable || !TryBeginAction())
                return;

            _actionTask = ContinueAsync();
        }

        private void OnExitRequested()
        {
            if (!TryBeginAction())
                return;

            _actionTask = ConfirmExitAsync();
        }

        private async Task ConfirmAndStartNewAsync()
        {
            try
            {
                // Confirmation is asked only when a save exists or is invalid. An invalid save
                // gets its own message, since it is replaced rather than ended.
                if (RequiresNewGameConfirmation)
                {
                    string confirmationMessage = _saveAvailability == RunSaveAvailability.Invalid
                        ? T(
                            "confirm.new_game.invalid_save.message",
                            "Сохранение повреждено или несовместимо и не может быть продолжено. Начало новой игры заменит его новым сохранением.")
                        : T(
                            "confirm.new_game.message",
                            "Текущий забег будет завершён. Заработанный Meta XP будет сохранён перед началом нового забега.");

                    UiConfirmDecision decision = await _confirmService.ConfirmAsync(
                        new UiConfirmRequest(
                            T("confirm.new_game.title", "Начать новый забег?"),
                            confirmationMessage,
                            T("confirm.new_game.accept", "Новый забег"),
                            T("common.cancel", "Отмена"),
                            true),
                        _appLifetime.Token);

                    // A declined dialog, or disposal during it, ends the action here without
                    // starting a run; finally still clears the running flag.
                    if (_isDisposed || decision != UiConfirmDecision.Accepted)
                        return;
                }

                var result = await _runCoordinator.StartNewAsync(
                    _appLifetime.Token);

                // The controller may have been disposed while the coordinator worked, so nothing
                // further is rendered.
                if (_isDisposed)
                    return;

                if (result.IsFailure)
                {
                    ShowFailure(result.Error);
                    return;
                }

                // On success the only follow-up here is a warning when the room-entry checkpoint
                // failed.
                LogCheckpointFailure("Новая игра", result.Value.CheckpointOutcome);
            }
            catch (OperationCanceledException)
            {
                if (!_isDisposed &&
                    !_appLifetime.Token.IsCancellationRequested)
                {
                    SetLocalizedStatusOverride(
                        "main_menu.status.new_game_cancelled",
                        "Запуск нового забега был отменён.",
                        MainMenuStatusKind.Info);
                }
            }
            catch (Exception exception)
            {
                HandleUnexpectedFailure(exception);
            }
            finally
            {
                CompleteAction();
            }
        }

        /// <summary>
        /// Stores the key and the fallback so that ResolveStatus can translate the text at render
        /// time. A blank fallback sets the kind to None, which hides the override even when a key
        /// is given: key "x" with fallback "" falls through to the save status.
        /// </summary>
        private void SetLocalizedStatusOverride(
            string key,
            string fallback,
            MainMenuStatusKind statusKind)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException(
                    "Ключ локализации не может быть пустым.",
                    nameof(key));

            _statusOverrideLocalizationKey = key;
            _statusOverrideMessage = fallback ?? string.Empty;

            _statusOverrideKind =
                string.IsNullOrWhiteSpace(_statusOverrideMessage)
                    ? MainMenuStatusKind.None
                    : statusKind;

            Render();
        }

        private async Task OpenSettingsAsync()
        {
            try
            {
                await _settingsDialogService.OpenAsync(
                    _appLifetime.Token);

                // After the dialog closes, the save status is checked again, but only while still
                // in Host state.
                if (_isDisposed ||
                    _runState != AppRunState.Host)
                {
                    return;
                }

                BeginSaveStatusRefresh();
            }
            catch (OperationCanceledException)
            {
                if (!_isDisposed &&
                    !_appLifetime.Token.IsCancellationRequested)
                {
                    SetLocalizedStatusOverride(
                        "main_menu.status.settings_cancelled",
                        "Открытие настроек было отменено.",
                        MainMenuStatusKind.Info);
                }
            }
            catch (Exception exception)
            {
                HandleUnexpectedFailure(exception);
            }
            finally
            {
                CompleteAction();
            }
        }

        private async Task ContinueAsync()
        {
            try
            {
                // This method has no separate cancellation catch, so an OperationCanceledException
                // reaches HandleUnexpectedFailure and shows the generic error when in Host state.
                var result = await _runCoordinator.ContinueAsync(
                    _appLifetime.Token);

                if (_isDisposed)
                    return;

                if (result.IsFailure)
                    ShowFailure(result.Error);
                else LogCheckpointFailure("Continue", result.Value.CheckpointOutcome);
            }
            catch (Exception exception)
            {
                HandleUnexpectedFailure(exception);
            }
            finally
            {
                CompleteAction();
            }
        }

        /// <summary>
        /// Warns only when the transition succeeded but the checkpoint outcome reports a failure;
        /// operationName is just a label in the log line.
        /// </summary>
        private static void LogCheckpointFailure(
            string operationName, RunEntryCheckpointOutcome checkpointOutcome)
        {
            if (!checkpointOutcome.IsFailure)
                return;

            Debug.LogWarning(
                $"{operationName}: переход зафиксирован, но room-entry checkpoint не сохранён: " +
                $"{checkpointOutcome.Failure}.");
        }

        private async Task ConfirmExitAsync()
        {
            try
            {
                UiConfirmDecision decision = await _confirmService.ConfirmAsync(
                    new UiConfirmRequest(
                        T("confirm.exit.title", "Выйти из игры?"),
                        T(
                            "confirm.unsaved_progress.message",
                            "Несохранённый прогресс после последней контрольной точки будет потерян."),
                        T("confirm.exit.accept", "Выйти"),
                        T("common.cancel", "Отмена"),
                        true),
                    _appLifetime.Token);

                // RequestExit runs only after an explicit Accepted decision; a decline or disposal
                // returns and lets finally re-enable the menu.
                if (_isDisposed || decision != UiConfirmDecision.Accepted)
                    return;

                _applicationExit.RequestExit();
            }
            catch (OperationCanceledException)
            {
                if (!_isDisposed &&
                    !_appLifetime.Token.IsCancellationRequested)
                {
                    SetLocalizedStatusOverride(
                        "main_menu.status.exit_cancelled",
                        "Выход из игры был отменён.",
                        MainMenuStatusKind.Info);
                }
            }
            catch (Exception exception)
            {
                HandleUnexpectedFailure(exception);
            }
            finally
            {
                CompleteAction();
            }
        }

        /// <summary>
        /// Entering Host clears any old status and starts a fresh save check. Any other state just
        /// re-renders, which disables every action.
        /// </summary>
        private void OnRunStateChanged(AppRunState state)
        {
            if (_isDisposed)
                return;

            _runState = state;

            if (state == AppRunState.Host)
            {
                ClearStatusOverride();
                BeginSaveStatusRefresh();
                return;
            }

            Render();
        }

        private void BeginSaveStatusRefresh()
        {
            if (_isDisposed || _runState != AppRunState.Host)
                return;

            // Pre-increment: the task captures the new value, which is also the current one, so
            // only this latest check can apply its result.
            int generation = ++_saveStatusGeneration;
            // Clearing the availability turns Continue off and removes the old save text until the
            // new result arrives.
            _saveAvailability = null;
            _isSaveStatusRefreshing = true;
            Render();
            _saveStatusTask = RefreshSaveStatusAsync(generation);
        }

        private async Task RefreshSaveStatusAsync(int generation)
        {
            RunSaveAvailability availability;

            try
            {
                availability = await _saveStatusQuery.GetAvailabilityAsync(
                    _appLifetime.Token);
            }
            catch (OperationCanceledException)
            {
                // On cancellation nothing is applied; the refreshing flag and the null
                // availability stay as BeginSaveStatusRefresh set them.
                return;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                // A failed query is treated as ReadFailure so the menu still leaves the checking
                // state and shows an error.
                availability = RunSaveAvailability.ReadFailure;
            }

            // Results from a disposed controller or from a superseded check are dropped.
            if (_isDisposed || generation != _saveStatusGeneration)
                return;

            _saveAvailability = availability;
            _isSaveStatusRefreshing = false;
            Render();
        }

        /// <summary>
        /// Clears the previous status override and renders straight away, so the buttons are
        /// disabled before the async work begins.
        /// </summary>
        private bool TryBeginAction()
        {
            if (_isDisposed ||
                _runState != AppRunState.Host ||
                _isActionRunning)
            {
                return false;
            }

            _isActionRunning = true;
            ClearStatusOverride();
            Render();
            return true;
        }

        /// <summary>
        /// Does nothing after disposal; otherwise it re-enables the actions through Render.
        /// </summary>
        private void CompleteAction()
        {
            if (_isDisposed)
                return;

            _isActionRunning = false;
            Render();
        }

        private void Render()
        {
            if (_isDisposed)
                return;

            // Example: in Host state with no action running, a finished check and AvailableBackup,
            // every flag is true and the backup warning is shown; with Missing, only the Continue
            // flag turns false.
            bool isRunStateAvailable = _runState == AppRunState.Host;
            bool canMutate = isRunStateAvailable && !_isActionRunning;

            ResolveStatus(out string statusMessage, out MainMenuStatusKind statusKind);

            // The second and third flags also wait for the save check to finish, and the third
            // additionally needs a usable save; the fourth and fifth depend only on canMutate.
            var state = new MainMenuViewState(
                isRunStateAvailable,
                canMutate && !_isSaveStatusRefreshing,
                canMutate && !_isSaveStatusRefreshing && IsContinueAvailable,
                canMutate,
                canMutate,
                statusMessage,
                statusKind);

            _view.ApplyState(state);
        }

        /// <summary>
        /// Priority: a non-empty override comes first, then the checking text during a refresh,
        /// then empty when the availability is unknown, and finally the text for the known
        /// availability.
        /// </summary>
        private void ResolveStatus(
            out string statusMessage,
            out MainMenuStatusKind statusKind)
        {
            if (_statusOverrideKind != MainMenuStatusKind.None &&
                !string.IsNullOrWhiteSpace(_statusOverrideMessage))
            {
                // A keyed override is looked up again on each call, and the stored message is used
                // as the fallback.
                statusMessage =
                    string.IsNullOrWhiteSpace(_statusOverrideLocalizationKey)
                        ? _statusOverrideMessage
                        : T(
                            _statusOverrideLocalizationKey,
                            _statusOverrideMessage);

                statusKind = _statusOverrideKind;
                return;
            }

            if (_isSaveStatusRefreshing)
            {
                statusMessage = T(
                    "main_menu.status.checking_save",
                    "Проверка сохранения...");

                statusKind = MainMenuStatusKind.Info;
                return;
            }

            if (_saveAvailability is null)
            {
                statusMessage = string.Empty;
                statusKind = MainMenuStatusKind.None;
                return;
            }

            switch (_saveAvailability.Value)
            {
                case RunSaveAvailability.Missing:
                    statusMessage = T(
                        "main_menu.status.no_save",
                        "Сохранение отсутствует.");

                    statusKind = MainMenuStatusKind.Info;
                    return;

                case RunSaveAvailability.AvailablePrimary:
                    statusMessage = string.Empty;
                    statusKind = MainMenuStatusKind.None;
                    return;

                case RunSaveAvailability.AvailableBackup:
                    statusMessage = T(
                        "main_menu.status.backup_save",
                        "Будет использована резервная копия сохранения.");

                    statusKind = MainMenuStatusKind.Warning;
                    return;

                case RunSaveAvailability.Invalid:
                    statusMessage =
                        "Сохранение повреждено или несовместимо.";
                    statusKind = MainMenuStatusKind.Error;
                    return;

                case RunSaveAvailability.ReadFailure:
                    statusMessage =
                        "Не удалось проверить сохранение.";
                    statusKind = MainMenuStatusKind.Error;
                    return;

                // Reached only for an availability value outside the five cases above.
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(_saveAvailability),
                        _saveAvailability.Value,
                        "Неизвестное состояние checkpoint.");
            }
        }

        /// <summary>
        /// Uses a fixed message with no localization key, so a language change does not retranslate
        /// it.
        /// </summary>
        private void ShowFailure(AppRunOperationFailure failure)
        {
            SetStatusOverride(
                GetFailureMessage(failure),
                MainMenuStatusKind.Error);
        }

        /// <summary>
        /// Always logs the exception. The error is shown only while the controller is alive and in
        /// Host state, because outside Host the menu offers no actions.
        /// </summary>
        private void HandleUnexpectedFailure(Exception exception)
        {
            Debug.LogException(exception);

            if (_isDisposed)
                return;

            if (_runState != AppRunState.Host)
                return;

            SetStatusOverride(
                "Операция не выполнена из-за непредвиденной ошибки.",
                MainMenuStatusKind.Error);
        }

        private void SetStatusOverride(
            string message,
            MainMenuStatusKind statusKind)
        {
            // Clearing the key makes ResolveStatus show the message exactly as given.
            _statusOverrideLocalizationKey = string.Empty;
            _statusOverrideMessage = message ?? string.Empty;

            _statusOverrideKind =
                string.IsNullOrWhiteSpace(_statusOverrideMessage)
                    ? MainMenuStatusKind.None
                    : statusKind;

            Render();
        }

        /// <summary>
        /// Does not render; its callers render right after it.
        /// </summary>
        private void ClearStatusOverride()
        {
            _statusOverrideMessage = string.Empty;
            _statusOverrideLocalizationKey = string.Empty;
            _statusOverrideKind = MainMenuStatusKind.None;
        }

        /// <summary>
        /// False while the availability is unknown, so Continue stays off until a check confirms a
        /// usable save.
        /// </summary>
        private bool IsContinueAvailable =>
            _saveAvailability is
                RunSaveAvailability.AvailablePrimary or
                RunSaveAvailability.AvailableBackup;

        /// <summary>
        /// Maps each failure to a fixed text; any unlisted value gets the generic message.
        /// </summary>
        private static string GetFailureMessage(AppRunOperationFailure failure)
        {
            switch (failure)
            {
                case AppRunOperationFailure.Busy:
                    return "Другая операция уже выполняется.";
                case AppRunOperationFailure.Cancelled:
                    return "Операция была отменена.";
                case AppRunOperationFailure.HostUnavailable:
                    return "Главное меню доступно только в технической сцене приложения.";
                case AppRunOperationFailure.RunAlreadyActive:
                    return "Игровая сессия уже запущена.";
                case AppRunOperationFailure.NoCurrentRun:
                    return "Активная игровая сессия отсутствует.";
                case AppRunOperationFailure.SaveNotFound:
                    return "Сохранение не найдено.";
                case AppRunOperationFailure.InvalidSave:
                    return "Сохранение повреждено или несовместимо.";
                case AppRunOperationFailure.SaveReadFailed:
                    return "Не удалось прочитать сохранение.";
                case AppRunOperationFailure.InvalidSceneTarget:
                    return "Целевая игровая сцена недоступна.";
                case AppRunOperationFailure.SceneAlreadyActive:
                    return "Целевая игровая сцена уже активна.";
                case AppRunOperationFailure.SceneTransitionFailed:
                    return "Не удалось открыть игровую сцену.";
                default:
                    return "Операция не выполнена.";
            }
        }

        /// <summary>
        /// Reading Exception on a faulted task also counts as observing it for .NET's unobserved
        /// task exception reporting.
        /// </summary>
        private static void ObserveCompletedTask(Task task)
        {
            if (task is null || !task.IsFaulted || task.Exception is null)
                return;

            Debug.LogException(task.Exception);
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(MainMenuController));
        }

        /// <summary>
        /// Every lookup uses the "UI" table and passes the given fallback text along with the key.
        /// </summary>
        private string T(string key, string fallback)
            => _localization.Get("UI", key, fallback);
    }
}
