/*
 * Drives the main menu screen: builds its UI from a template, forwards button clicks as events,
 * and mirrors a MainMenuViewState onto the visual elements. Elements are created and bound only in
 * OnUiReload, which runs whenever the app UI root signals a reload. Every reload throws away the
 * previous instance and builds a fresh one, then reapplies the last state and localization.
 * ApplyState and SetLocalization can be called before any elements exist, because each Apply step
 * skips missing elements and the stored values are applied on the next reload. Dispose detaches
 * from the reload signal, removes the UI and clears all subscribers.
 */
using System;
using Raid.Application.Localization;
using Raid.UI.Assets;
using Raid.UI.Localization;
using UnityEngine.UIElements;
using Raid.UI.Shell;
using Raid.UI.Templates;

namespace Raid.UI.MainMenu
{
    public sealed class MainMenuView : IUiLocalizationTarget, IDisposable
    {
        private const string RootName = "main-menu";
        private const string NewGameButtonName = "main-menu-new-game";
        private const string ContinueButtonName = "main-menu-continue";
        private const string ExitButtonName = "main-menu-exit";
        private const string StatusName = "main-menu-status";
        private const string HiddenClass = "main-menu--hidden";
        private const string StatusHiddenClass = "main-menu__status--hidden";
        private const string StatusWarningClass = "main-menu__status--warning";
        private const string StatusErrorClass = "main-menu__status--error";
        private const string SettingsButtonName = "main-menu-settings";
        private const string ControlsButtonName = "main-menu-controls";
        private const string CreditsButtonName = "main-menu-credits";

        private readonly IUiSpriteProvider _spriteProvider;
        private readonly AppUiRootView _appUiRootView;
        private readonly IUiTemplateFactory _templateFactory;

        /// <summary>
        /// The template instance added to the screen layer. It is kept separately from _root, which
        /// is found inside it, so that unbinding can remove the whole instance from the hierarchy.
        /// </summary>
        private VisualElement _instanceRoot;
        private Button _controlsButton;
        private Button _creditsButton;

        private VisualElement _root;
        private Button _newGameButton;
        private Button _continueButton;
        private Button _exitButton;
        private Button _settingsButton;
        private Label _statusLabel;
        private ILocalization _localization;
        /// <summary>
        /// Until ApplyState is called this holds the default value, which has every flag false and
        /// a null message. A freshly built menu is therefore hidden, all its buttons are disabled,
        /// and the status label stays hidden.
        /// </summary>
        private MainMenuViewState _state;
        private bool _isDisposed;

        public MainMenuView(
            AppUiRootView appUiRootView,
            IUiTemplateFactory templateFactory,
            IUiSpriteProvider spriteProvider)
        {
            _appUiRootView = appUiRootView
                             ?? throw new ArgumentNullException(nameof(appUiRootView));
            _templateFactory = templateFactory
                               ?? throw new ArgumentNullException(nameof(templateFactory));
            _spriteProvider = spriteProvider
                              ?? throw new ArgumentNullException(nameof(spriteProvider));

            // No elements exist until the first reload callback fires, so the view is not visible
            // before then.
            _appUiRootView.RegisterReloadCallback(OnUiReload);
        }

        public event Action NewGameRequested;
        public event Action ContinueRequested;
        public event Action ExitRequested;
        public event Action SettingsRequested;
        public event Action ControlsRequested;
        public event Action CreditsRequested;

        /// <summary>
        /// Stores the state before applying it, so that a later rebuild in OnUiReload can reapply
        /// it. If nothing is bound yet, the three Apply calls do nothing.
        /// </summary>
        public void ApplyState(MainMenuViewState state)
        {
            EnsureNotDisposed();
            _state = state;

            ApplyVisibilityState();
            ApplyInteractionState();
            ApplyStatusState();
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;

            // The flag is set first, so a second Dispose returns immediately and any later
            // ApplyState, SetLocalization or reload throws ObjectDisposedException.
            _isDisposed = true;

            _appUiRootView.UnregisterReloadCallback(OnUiReload);

            UnbindVisualElements();

            // Dropping the subscribers releases whatever objects they refer to and stops any
            // further event delivery.
            SettingsRequested = null;
            NewGameRequested = null;
            ContinueRequested = null;
            ExitRequested = null;
            ControlsRequested = null;
            CreditsRequested = null;
        }

        private void OnUiReload()
        {
            EnsureNotDisposed();

            // Detaches the old buttons and removes the previous instance, so repeated reloads
            // neither stack several menus on the screen layer nor leave stale click handlers.
            UnbindVisualElements();

            var new_instance_root = _templateFactory.Create(UiAssetId.MainMenu);

            _appUiRootView.ScreenLayer.Add(new_instance_root);

            // The instance is recorded before binding, so that if a required element is missing,
            // the cleanup below can still remove the half-bound instance from the screen.
            _instanceRoot = new_instance_root;

            try
            {
                BindVisualElements(new_instance_root);
            }
            catch
            {
                // Removes the instance and clears any fields that were already assigned, then
                // rethrows, leaving the view with nothing bound.
                UnbindVisualElements();
                throw;
            }

            // The new elements start with the template's defaults, so the stored state and
            // localization are applied to them again here.
            ApplyVisibilityState();
            ApplyInteractionState();
            ApplyStatusState();
            ApplyLocalization();
        }

        public void SetLocalization(ILocalization localization)
        {
            EnsureNotDisposed();
            _localization = localization
                           ?? throw new ArgumentNullException(nameof(localization));
            ApplyLocalization();
        }

        /// <summary>
        /// Every element is looked up before any click handler is attached, so a missing element
        /// throws before any subscription happens.
        /// </summary>
        private void BindVisualElements(VisualElement instanceRoot)
        {
            _root = RequireElement<VisualElement>(instanceRoot, RootName);
            _newGameButton = RequireElement<Button>(_root, NewGameButtonName);
            _continueButton = RequireElement<Button>(_root, ContinueButtonName);
            _settingsButton = RequireElement<Button>(_root, SettingsButtonName);
            _controlsButton = RequireElement<Button>(_root, ControlsButtonName);
            _creditsButton = RequireElement<Button>(_root, CreditsButtonName);
            _exitButton = RequireElement<Button>(_root, ExitButtonName);
            _statusLabel = RequireElement<Label>(_root, StatusName);

            _newGameButton.clicked += OnNewGameClicked;
            _continueButton.clicked += OnContinueClicked;
            _settingsButton.clicked += OnSettingsClicked;
            _controlsButton.clicked += OnControlsClicked;
            _creditsButton.clicked += OnCreditsClicked;
            _exitButton.clicked += OnExitClicked;

            ApplyVisualAssets();
        }

        /// <summary>
        /// Controls and Credits share the CanOpenSettings permission with Settings. Each click
        /// handler checks the state again, so an event is raised only if the current state still
        /// allows the action, whatever the button's enabled flag says.
        /// </summary>
        private void OnControlsClicked()
        {
            if (!_state.IsVisible || !_state.CanOpenSettings)
                return;

            ControlsRequested?.Invoke();
        }

        private void OnCreditsClicked()
        {
            if (!_state.IsVisible || !_state.CanOpenSettings)
                return;

            CreditsRequested?.Invoke();
        }

        /// <summary>
        /// Throws if the sprite provider has no background sprite, which in turn causes the reload
        /// to unbind and rethrow.
        /// </summary>
        private void ApplyVisualAssets()
        {
            _root.style.backgroundImage = new StyleBackground(
                _spriteProvider.GetRequired(UiSpriteId.MainMenuBackground)
            );
        }

        /// <summary>
        /// Does nothing until a localization is set. Each button is checked for null because this
        /// can run before any elements are bound or after they are unbound.
        /// </summary>
        private void ApplyLocalization()
        {
            if (_localization == null)
                return;

            if (_newGameButton != null)
                _newGameButton.text = T("main_menu.new_game", "Новый забег");

            if (_continueButton != null)
                _continueButton.text = T("main_menu.continue", "Продолжить");

            if (_settingsButton != null)
                _settingsButton.text = T("common.settings", "Настройки");

            if (_controlsButton != null)
                _controlsButton.text = T("common.controls", "Управление");

            if (_creditsButton != null)
                _creditsButton.text = T("common.credits", "Авторы");

            if (_exitButton != null)
                _exitButton.text = T("main_menu.exit", "Выход");
        }

        /// <summary>
        /// Uses the localized text from the "UI" table and falls back to the built-in Russian text
        /// when the localization returns null.
        /// </summary>
        private string T(string key, string fallback) =>
            _localization?.Get("UI", key, fallback) ?? fallback;

        private void OnNewGameClicked()
        {
            if (!_state.IsVisible || !_state.CanStartNew)
                return;

            NewGameRequested?.Invoke();
        }

        private void OnSettingsClicked()
        {
            if (!_state.IsVisible || !_state.CanOpenSettings)
                return;

            SettingsRequested?.Invoke();
        }

        private void OnContinueClicked()
        {
            if (!_state.IsVisible || !_state.CanContinue)
                return;

            ContinueRequested?.Invoke();
        }

        private void OnExitClicked()
        {
            if (!_state.IsVisible || !_state.CanExit)
                return;

            ExitRequested?.Invoke();
        }

        /// <summary>
        /// Hiding the menu also sets it to ignore pointer input, so an invisible menu does not take
        /// clicks meant for elements underneath it.
        /// </summary>
        private void ApplyVisibilityState()
        {
            if (_root == null)
                return;

            _root.EnableInClassList(HiddenClass, !_state.IsVisible);
            _root.pickingMode = _state.IsVisible
                ? PickingMode.Position
                : PickingMode.Ignore;
        }

        /// <summary>
        /// Each button is enabled only when the menu is visible and its action is allowed. The
        /// three secondary buttons share one flag.
        /// </summary>
        private void ApplyInteractionState()
        {
            _newGameButton?.SetEnabled(_state.IsVisible && _state.CanStartNew);
            _continueButton?.SetEnabled(_state.IsVisible && _state.CanContinue);

            var canOpenSettings = _state.IsVisible && _state.CanOpenSettings;
            _settingsButton?.SetEnabled(canOpenSettings);
            _controlsButton?.SetEnabled(canOpenSettings);
            _creditsButton?.SetEnabled(canOpenSettings);
            _exitButton?.SetEnabled(_state.IsVisible && _state.CanExit);
        }

        private void ApplyStatusState()
        {
            if (_statusLabel == null)
                return;

            // A status is shown only if it has both a kind other than None and a message that is
            // not blank. For example, a blank message with kind Error hides the label and removes
            // both the warning and error classes.
            var has_status = _state.StatusKind != MainMenuStatusKind.None
                             && !string.IsNullOrWhiteSpace(_state.StatusMessage);

            _statusLabel.text = has_status ? _state.StatusMessage : string.Empty;

            _statusLabel.EnableInClassList(StatusHiddenClass, !has_status);
            _statusLabel.EnableInClassList(
                StatusWarningClass,
                has_status && _state.StatusKind == MainMenuStatusKind.Warning
            );
            _statusLabel.EnableInClassList(
                StatusErrorClass,
                has_status && _state.StatusKind == MainMenuStatusKind.Error
            );
        }

        /// <summary>
        /// Safe to call repeatedly and when nothing is bound, because each step checks for null.
        /// After this call every element field is null, which the Apply methods rely on to skip
        /// their work.
        /// </summary>
        private void UnbindVisualElements()
        {
            if (_newGameButton != null)
                _newGameButton.clicked -= OnNewGameClicked;

            if (_continueButton != null)
                _continueButton.clicked -= OnContinueClicked;

            if (_settingsButton != null)
                _settingsButton.clicked -= OnSettingsClicked;

            if (_controlsButton != null)
                _controlsButton.clicked -= OnControlsClicked;

            if (_creditsButton != null)
                _creditsButton.clicked -= OnCreditsClicked;


            if (_exitButton != null)
                _exitButton.clicked -= OnExitClicked;

            _instanceRoot?.RemoveFromHierarchy();
            _instanceRoot = null;
            _root = null;
            _newGameButton = null;
            _continueButton = null;
            _settingsButton = null;
            _controlsButton = null;
            _creditsButton = null;
            _exitButton = null;
            _statusLabel = null;
        }

        /// <summary>
        /// Fails with the element's name and expected type, so a template that does not match the
        /// expected names is reported when the menu is built rather than when a button is used.
        /// </summary>
        private static TElement RequireElement<TElement>(
            VisualElement root,
            string elementName)
            where TElement : VisualElement
        {
            var element = root.Q<TElement>(elementName);

            if (element != null)
                return element;

            throw new InvalidOperationException(
                $"Main Menu UXML не содержит обязательный элемент '{elementName}' типа {typeof(TElement).Name}."
            );
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(MainMenuView));
        }
    }

    /// <summary>
    /// Нормализованное состояние отображения главного меню.
    /// </summary>
    public readonly struct MainMenuViewState
    {
        /// <summary>
        /// Normalizes its inputs: a null message becomes an empty string, and a blank message
        /// forces StatusKind to None whatever kind was passed, so a kind without text is never
        /// stored.
        /// </summary>
        public MainMenuViewState(
            bool isVisible,
            bool canStartNew,
            bool canContinue,
            bool canOpenSettings,
            bool canExit,
            string statusMessage,
            MainMenuStatusKind statusKind)
        {
            IsVisible = isVisible;
            CanStartNew = canStartNew;
            CanContinue = canContinue;
            CanOpenSettings = canOpenSettings;
            CanExit = canExit;
            StatusMessage = statusMessage ?? string.Empty;
            // Reads the already-normalized StatusMessage property, so a null message counts as
            // blank here too.
            StatusKind = string.IsNullOrWhiteSpace(StatusMessage)
                ? MainMenuStatusKind.None
                : statusKind;
        }

        public bool IsVisible { get; }
        public bool CanStartNew { get; }
        public bool CanContinue { get; }
        public bool CanOpenSettings { get; }
        public bool CanExit { get; }
        public string StatusMessage { get; }
        public MainMenuStatusKind StatusKind { get; }
    }
}
