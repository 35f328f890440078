/*
 * Drives a modal end-of-run screen for three cases: death, a completed run, or a restart
 * confirmation. Rebind is registered as the root view's reload callback. It builds a fresh
 * template instance in the modal layer, looks up each named element, wires the two buttons and
 * sets the enemy icons. Public methods only store state (mode, statistics, busy flag, error text,
 * localization) and push it through the Apply methods. Each Apply method skips its work while no
 * template is bound, so stored state is applied once Rebind runs. Button clicks become
 * RestartRequested or MainMenuRequested unless the view is busy.
 */
using System;
using Raid.Application.Localization;
using Raid.Application.Save;
using Raid.Gameplay.Enemies.Composition;
using Raid.UI.Assets;
using Raid.UI.Localization;
using Raid.UI.Shell;
using Raid.UI.Templates;
using UnityEngine.UIElements;
using Image = UnityEngine.UIElements.Image;

namespace Raid.UI.PlayerDeath
{
    public sealed class PlayerDeathView : IUiLocalizationTarget, IDisposable
    {
        /// <summary>
        /// Element names looked up by RequireElement; each one must exist in the template with the
        /// matching element type, or Rebind throws.
        /// </summary>
        private const string RootName = "player-death";
        private const string TitleName = "player-death-title";
        private const string MessageName = "player-death-message";
        private const string StatisticsTitleName = "player-death-statistics-title";

        private const string DamageDealtName = "player-death-damage-dealt";
        private const string DamageTakenName = "player-death-damage-taken";
        private const string TotalDefeatedName = "player-death-total-defeated";

        private const string MeleeIconName = "player-death-melee-icon";
        private const string MeleeCountName = "player-death-melee-count";

        private const string RangedIconName = "player-death-ranged-icon";
        private const string RangedCountName = "player-death-ranged-count";

        private const string ThrowerIconName = "player-death-thrower-icon";
        private const string ThrowerCountName = "player-death-thrower-count";

        private const string BomberIconName = "player-death-bomber-icon";
        private const string BomberCountName = "player-death-bomber-count";

        private const string SummonerIconName = "player-death-summoner-icon";
        private const string SummonerCountName = "player-death-summoner-count";

        private const string RestartButtonName = "player-death-restart";
        private const string MainMenuButtonName = "player-death-main-menu";
        private const string ErrorLabelName = "player-death-error";

        /// <summary>
        /// USS class toggled on the inner root only in Completed mode, so the stylesheet can style
        /// a finished run differently from the other two modes.
        /// </summary>
        private const string CompletedClass = "player-death--completed";

        private readonly AppUiRootView _appUiRootView;
        private readonly IUiTemplateFactory _templateFactory;
        private readonly IUiSpriteProvider _spriteProvider;

        /// <summary>
        /// Outer element returned by the template factory and added to the modal layer; it is the
        /// element shown, hidden and removed. The named root inside it holds every other element.
        /// </summary>
        private VisualElement _instanceRoot;
        private VisualElement _root;

        private Label _titleLabel;
        private Label _messageLabel;
        private Label _statisticsTitleLabel;

        private Label _damageDealtLabel;
        private Label _damageTakenLabel;
        private Label _totalDefeatedLabel;

        private Image _meleeIcon;
        private Label _meleeCountLabel;

        private Image _rangedIcon;
        private Label _rangedCountLabel;

        private Image _throwerIcon;
        private Label _throwerCountLabel;

        private Image _bomberIcon;
        private Label _bomberCountLabel;

        private Image _summonerIcon;
        private Label _summonerCountLabel;

        private Label _errorLabel;
        private Button _restartButton;
        private Button _mainMenuButton;

        /// <summary>
        /// Stays null until SetLocalization; until then ApplyLocalization does nothing and T
        /// returns the built-in fallback texts.
        /// </summary>
        private ILocalization _localization;

        private bool _isVisible;
        private bool _isBusy;
        private bool _isDisposed;

        /// <summary>
        /// Defaults let ApplyState and ApplyStatistics run safely if Rebind happens before the
        /// first Show.
        /// </summary>
        private PlayerRunTerminalMode _mode = PlayerRunTerminalMode.Death;
        private RunCombatStatisticsSaveDocument _statistics = RunCombatStatisticsSaveDocument.Empty;
        private string _errorMessage = string.Empty;

        public event Action RestartRequested;
        public event Action MainMenuRequested;

        public PlayerDeathView(
            AppUiRootView appUiRootView,
            IUiTemplateFactory templateFactory,
            IUiSpriteProvider spriteProvider)
        {
            _appUiRootView = appUiRootView ?? throw new ArgumentNullException(nameof(appUiRootView));
            _templateFactory = templateFactory ?? throw new ArgumentNullException(nameof(templateFactory));
            _spriteProvider = spriteProvider ?? throw new ArgumentNullException(nameof(spriteProvider));

            // Rebind runs whenever the root view invokes this callback. Until then every element
            // field is null and the Apply methods return early.
            _appUiRootView.RegisterReloadCallback(Rebind);
        }

        public bool IsVisible =>
            _isVisible;

        /// <summary>
        /// Stores mode and statistics, makes the view visible, and clears any earlier busy flag and
        /// error text. Then everything is redrawn in one pass, so a reopened screen never keeps the
        /// state of its last use.
        /// </summary>
        public void Show(
            PlayerRunTerminalMode mode,
            RunCombatStatisticsSaveDocument statistics)
        {
            EnsureNotDisposed();

            // Validated before any field changes, so an unknown mode leaves the previous state
            // untouched.
            ValidateMode(mode);

            _mode = mode;
            _statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));

            _isVisible = true;
            _isBusy = false;
            _errorMessage = string.Empty;

            ApplyState();
        }

        /// <summary>
        /// Unlike the other public methods this returns quietly after disposal, so hiding during
        /// teardown cannot throw.
        /// </summary>
        public void Hide()
        {
            if (_isDisposed)
            {
                return;
            }

            _isVisible = false;
            _isBusy = false;
            _errorMessage = string.Empty;

            ApplyState();
        }

        /// <summary>
        /// Refreshes only the numbers and leaves visibility, mode and buttons as they are. A null
        /// document throws before the stored one is replaced.
        /// </summary>
        public void SetStatistics(
            RunCombatStatisticsSaveDocument statistics)
        {
            EnsureNotDisposed();

            _statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));

            ApplyStatistics();
        }

        /// <summary>
        /// The buttons are disabled while busy, and the click handlers also check this flag, so a
        /// click that is already queued cannot raise an event.
        /// </summary>
        public void SetBusy(bool isBusy)
        {
            EnsureNotDisposed();

            _isBusy = isBusy;
            ApplyInteractionState();
        }

        public void ShowError(string message)
        {
            EnsureNotDisposed();

            // Null becomes empty and surrounding whitespace is cut. A message of only spaces
            // therefore hides the error label instead of showing a blank line.
            _errorMessage = message?.Trim() ?? string.Empty;
            ApplyErrorState();
        }

        public void SetLocalization(ILocalization localization)
        {
            EnsureNotDisposed();

            _localization = localization ?? throw new ArgumentNullException(nameof(localization));

            ApplyLocalization();
            // Statistics are redrawn too because their label prefixes come from the same
            // localization.
            ApplyStatistics();
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // Set first, so that Rebind cannot rebuild the tree while teardown is running.
            _isDisposed = true;

            _appUiRootView.UnregisterReloadCallback(Rebind);
            UnbindVisualTree();

            // Dropping subscribers keeps listeners from being held by a disposed view.
            RestartRequested = null;
            MainMenuRequested = null;
        }

        /// <summary>
        /// Rebuilds the whole tree from scratch. The old instance is detached first so that two
        /// copies never sit in the modal layer at once.
        /// </summary>
        private void Rebind()
        {
            EnsureNotDisposed();

            UnbindVisualTree();

            // A new instance comes on each reload, so every element reference below must be looked
            // up again.
            _instanceRoot = _templateFactory.Create(UiAssetId.PlayerDeath);

            if (_instanceRoot == null)
            {
                throw new InvalidOperationException(
                    "IUiTemplateFactory вернул пустой экземпляр Player Death.");
            }

            _appUiRootView.ModalLayer.Add(_instanceRoot);

            // The other elements are searched under this inner root, not under the outer instance.
            _root =
                RequireElement<VisualElement>(_instanceRoot, RootName);

            _titleLabel =
                RequireElement<Label>(_root, TitleName);

            _messageLabel =
                RequireElement<Label>(_root, MessageName);

            _statisticsTitleLabel =
                RequireElement<Label>(_root, StatisticsTitleName);

            _damageDealtLabel =
                RequireElement<Label>(_root, DamageDealtName);

            _damageTakenLabel =
                RequireElement<Label>(_root, DamageTakenName);

            _totalDefeatedLabel =
                RequireElement<Label>(_root, TotalDefeatedName);

            _meleeIcon =
                RequireElement<Image>(_root, MeleeIconName);

            _meleeCountLabel =
                RequireElement<Label>(_root, MeleeCountName);

            _rangedIcon =
                RequireElement<Image>(_root, RangedIconName);

            _rangedCountLabel =
                RequireElement<Label>(_root, RangedCountName);

            _throwerIcon =
                RequireElement<Image>(_root, ThrowerIconName);

            _throwerCountLabel =
                RequireElement<Label>(_root, ThrowerCountName);

            _bomberIcon =
                RequireElement<Image>(_root, BomberIconName);

            _bomberCountLabel =
                RequireElement<Label>(_root, BomberCountName);

            _summonerIcon =
                RequireElement<Image>(_root, SummonerIconName);

            _summonerCountLabel =
                RequireElement<Label>(_root, SummonerCountName);

            _restartButton =
                RequireElement<Button>(_root, RestartButtonName);

            _mainMenuButton =
                RequireElement<Button>(_root, MainMenuButtonName);

            _errorLabel =
                RequireElement<Label>(_root, ErrorLabelName);

            _restartButton.clicked +=
                OnRestartClicked;

            _mainMenuButton.clicked +=
                OnMainMenuClicked;

            // Icons are set once per bind and not in ApplyStatistics, because the sprite depends
            // only on the enemy kind.
            ConfigureEnemyIcon(
                _meleeIcon,
                EnemySimulationKind.Melee);

            ConfigureEnemyIcon(
                _rangedIcon,
                EnemySimulationKind.Ranged);

            ConfigureEnemyIcon(
                _throwerIcon,
                EnemySimulationKind.Thrower);

            ConfigureEnemyIcon(
                _bomberIcon,
                EnemySimulationKind.Bomber);

            ConfigureEnemyIcon(
                _summonerIcon,
                EnemySimulationKind.Summoner);

            // Pushes any stored state onto the new elements; without this a reload while visible
            // would show the template's default content.
            ApplyState();
        }

        /// <summary>
        /// Safe to call when nothing is bound. Click handlers are removed before the references are
        /// cleared, so an old button cannot raise events after a reload.
        /// </summary>
        private void UnbindVisualTree()
        {
            if (_restartButton != null)
            {
                _restartButton.clicked -=
                    OnRestartClicked;
            }

            if (_mainMenuButton != null)
            {
                _mainMenuButton.clicked -=
                    OnMainMenuClicked;
            }

            _instanceRoot?.RemoveFromHierarchy();

            _instanceRoot = null;
            _root = null;

            _titleLabel = null;
            _messageLabel = null;
            _statisticsTitleLabel = null;

            _damageDealtLabel = null;
            _damageTakenLabel = null;
            _totalDefeatedLabel = null;

            _meleeIcon = null;
            _meleeCountLabel = null;

            _rangedIcon = null;
            _rangedCountLabel = null;

            _throwerIcon = null;
            _throwerCountLabel = null;

            _bomberIcon = null;
            _bomberCountLabel = null;

            _summonerIcon = null;
            _summonerCountLabel = null;

            _errorLabel = null;
            _restartButton = null;
            _mainMenuButton = null;
        }

        /// <summary>
        /// Applies the whole state in a fixed order: visibility and picking, the completed class,
        /// then buttons, error, texts and statistics.
        /// </summary>
        private void ApplyState()
        {
            if (_instanceRoot == null)
            {
                return;
            }

            _instanceRoot.style.display =
                _isVisible
                    ? DisplayStyle.Flex
                    : DisplayStyle.None;

            // A hidden view is set to ignore picking on both the outer and inner root, so it
            // cannot catch pointer input meant for the UI beneath it.
            _instanceRoot.pickingMode =
                _isVisible
                    ? PickingMode.Position
                    : PickingMode.Ignore;

            _root.pickingMode =
                _isVisible
                    ? PickingMode.Position
                    : PickingMode.Ignore;

            _root.EnableInClassList(
                CompletedClass,
                _mode == PlayerRunTerminalMode.Completed);

            ApplyInteractionState();
            ApplyErrorState();
            ApplyLocalization();
            ApplyStatistics();

            // Moving the instance to the end of the modal layer draws it above anything else added
            // there.
            if (_isVisible)
            {
                _instanceRoot.BringToFront();
            }
        }

        private void ApplyInteractionState()
        {
            // Buttons are clickable only when the screen is shown and not busy; Hide therefore
            // also leaves them disabled.
            var canInteract =
                _isVisible &&
                !_isBusy;

            _restartButton?.SetEnabled(canInteract);
            _mainMenuButton?.SetEnabled(canInteract);
        }

        private void ApplyErrorState()
        {
            if (_errorLabel == null)
            {
                return;
            }

            var hasError =
                !string.IsNullOrWhiteSpace(_errorMessage);

            // The text is written even when it is empty, so an old message cannot reappear when
            // the label is shown again.
            _errorLabel.text = _errorMessage;

            _errorLabel.style.display =
                hasError
                    ? DisplayStyle.Flex
                    : DisplayStyle.None;
        }

        private void ApplyLocalization()
        {
            if (_localization == null)
            {
                return;
            }

            string title;
            string message;
            string restartText;
            string mainMenuText;

            // Each mode picks its own title, message and button texts. In ManualRestart the second
            // button reads as cancel but still raises MainMenuRequested, and Completed reuses the
            // death key for the main menu button.
            switch (_mode)
            {
                case PlayerRunTerminalMode.Death:
                    title = T(
                        "death.title",
                        "Вы погибли");

                    message = T(
                        "death.message",
                        "Попытка завершена.");

                    restartText = T(
                        "death.restart",
                        "Перезапустить");

                    mainMenuText = T(
                        "death.main_menu",
                        "Главное меню");

                    break;

                case PlayerRunTerminalMode.Completed:
                    title = T(
                        "run_completed.title",
                        "Забег завершён");

                    message = T(
                        "run_completed.message",
                        "Забег успешно завершён.");

                    restartText = T(
                        "run_completed.restart",
                        "Новый забег");

                    mainMenuText = T(
                        "death.main_menu",
                        "Главное меню");

                    break;

                case PlayerRunTerminalMode.ManualRestart:
                    title = T(
                        "confirm.restart.title",
                        "Перезапустить игру?");

                    message = T(
                        "confirm.restart.message",
                        "Текущая игровая сессия будет завершена.");

                    restartText = T(
                        "confirm.restart.accept",
                        "Перезапустить");

                    mainMenuText = T(
                        "common.cancel",
                        "Отмена");

                    break;

                // Unreachable through Show, which validates the mode first; it guards against a
                // new enum value added without a text set.
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(_mode),
                        _mode,
                        "Неизвестный режим terminal UI.");
            }

            // Null checks allow this to run before any template is bound, for example from
            // SetLocalization.
            if (_titleLabel != null)
            {
                _titleLabel.text = title;
            }

            if (_messageLabel != null)
            {
                _messageLabel.text = message;
            }

            if (_restartButton != null)
            {
                _restartButton.text = restartText;
            }

            if (_mainMenuButton != null)
            {
                _mainMenuButton.text = mainMenuText;
            }

            if (_statisticsTitleLabel != null)
            {
                _statisticsTitleLabel.text =
                    T(
                        "run_statistics.title",
                        "Статистика");
            }
        }

        /// <summary>
        /// Checking only the root is enough here, because Rebind assigns every label in the same
        /// pass that sets the root.
        /// </summary>
        private void ApplyStatistics()
        {
            if (_root == null ||
                _statistics == null)
            {
                return;
            }

            var damageDealtPrefix =
                T(
                    "run_statistics.damage_dealt",
                    "Нанесено урона");

            var damageTakenPrefix =
                T(
                    "run_statistics.damage_taken",
                    "Получено урона");

            var totalDefeatedPrefix =
                T(
                    "run_statistics.total_defeated",
                    "Побеждено врагов");

            _damageDealtLabel.text =
                damageDealtPrefix +
                ": " +
                FormatNumber(_statistics.DamageDealt);

            _damageTakenLabel.text =
                damageTakenPrefix +
                ": " +
                FormatNumber(_statistics.DamageTaken);

            // The checked sum throws OverflowException instead of wrapping to a negative total.
            // For example, counts 3, 2, 0, 1 and 4 show as "Total: 10" with the localized prefix.
            var totalDefeated =
                checked(
                    _statistics.MeleeDefeated +
                    _statistics.RangedDefeated +
                    _statistics.ThrowerDefeated +
                    _statistics.BomberDefeated +
                    _statistics.SummonerDefeated);

            _totalDefeatedLabel.text =
                totalDefeatedPrefix +
                ": " +
                totalDefeated.ToString();

            ApplyEnemyStatistic(
                _meleeCountLabel,
                EnemySimulationKind.Melee);

            ApplyEnemyStatistic(
                _rangedCountLabel,
                EnemySimulationKind.Ranged);

            ApplyEnemyStatistic(
                _throwerCountLabel,
                EnemySimulationKind.Thrower);

            ApplyEnemyStatistic(
                _bomberCountLabel,
                EnemySimulationKind.Bomber);

            ApplyEnemyStatistic(
                _summonerCountLabel,
                EnemySimulationKind.Summoner);
        }

        /// <summary>
        /// Writes the count as "x " plus the number; a count of 7 reads "x 7".
        /// </summary>
        private void ApplyEnemyStatistic(
            Label countLabel,
            EnemySimulationKind simulationKind)
        {
            var count =
                GetDefeatedCount(simulationKind);

            countLabel.text =
                "x " + count.ToString();
        }

        /// <summary>
        /// A missing sprite does not throw: the image is cleared and dimmed to opacity 0.18, so the
        /// layout keeps its place. A found sprite is scaled to fit and shown at full opacity.
        /// </summary>
        private void ConfigureEnemyIcon(
            Image image,
            EnemySimulationKind simulationKind)
        {
            var spriteId =
                ResolveEnemySpriteId(simulationKind);

            if (_spriteProvider.TryGet(
                    spriteId,
                    out var sprite))
            {
                image.sprite = sprite;
                image.scaleMode = UnityEngine.ScaleMode.ScaleToFit;
                image.style.opacity = 1f;

                return;
            }

            image.sprite = null;
            image.style.opacity = 0.18f;
        }

        /// <summary>
        /// Maps each enemy kind to its counter in the statistics document; unsupported kinds throw
        /// rather than show zero.
        /// </summary>
        private int GetDefeatedCount(
            EnemySimulationKind simulationKind)
        {
            switch (simulationKind)
            {
                case EnemySimulationKind.Melee:
                    return _statistics.MeleeDefeated;

                case EnemySimulationKind.Ranged:
                    return _statistics.RangedDefeated;

                case EnemySimulationKind.Thrower:
                    return _statistics.ThrowerDefeated;

                case EnemySimulationKind.Bomber:
                    return _statistics.BomberDefeated;

                case EnemySimulationKind.Summoner:
                    return _statistics.SummonerDefeated;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(simulationKind),
                        simulationKind,
                        "Тип enemy simulation не поддерживается.");
            }
        }

        /// <summary>
        /// Gives the same five kinds as GetDefeatedCount, so every icon has a count label to match.
        /// </summary>
        private static UiSpriteId ResolveEnemySpriteId(
            EnemySimulationKind simulationKind)
        {
            switch (simulationKind)
            {
                case EnemySimulationKind.Melee:
                    return UiSpriteId.MeleeEnemyIcon;

                case EnemySimulationKind.Ranged:
                    return UiSpriteId.RangedEnemyIcon;

                case EnemySimulationKind.Thrower:
                    return UiSpriteId.ThrowerEnemyIcon;

                case EnemySimulationKind.Bomber:
                    return UiSpriteId.BomberEnemyIcon;

                case EnemySimulationKind.Summoner:
                    return UiSpriteId.SummonerEnemyIcon;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(simulationKind),
                        simulationKind,
                        "Тип enemy simulation не поддерживается.");
            }
        }

        /// <summary>
        /// Looks the key up in the "UI" table. The fallback text is used both when no localization
        /// is set and when the lookup returns null.
        /// </summary>
        private string T(
            string key,
            string fallback)
        {
            return _localization?.Get(
                       "UI",
                       key,
                       fallback)
                   ?? fallback;
        }

        /// <summary>
        /// Up to one decimal digit, with trailing zero dropped. Example: 12.34 gives "12.3" and 40
        /// gives "40"; the decimal separator follows the current culture.
        /// </summary>
        private static string FormatNumber(float value)
        {
            return value.ToString("0.#");
        }

        private void OnRestartClicked()
        {
            if (_isBusy)
            {
                return;
            }

            RestartRequested?.Invoke();
        }

        private void OnMainMenuClicked()
        {
            if (_isBusy)
            {
                return;
            }

            MainMenuRequested?.Invoke();
        }

        /// <summary>
        /// Only the three modes that ApplyLocalization has texts for are accepted.
        /// </summary>
        private static void ValidateMode(
            PlayerRunTerminalMode mode)
        {
            if (mode != PlayerRunTerminalMode.Death &&
                mode != PlayerRunTerminalMode.Completed &&
                mode != PlayerRunTerminalMode.ManualRestart)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(mode),
                    mode,
                    "Неизвестный режим terminal UI.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(
                    nameof(PlayerDeathView));
            }
        }

        /// <summary>
        /// Searches by name and type under the given root. A missing or wrongly typed element stops
        /// binding with a message naming the element and its expected type.
        /// </summary>
        private static TElement RequireElement<TElement>(
            VisualElement root,
            string elementName)
            where TElement : VisualElement
        {
            var element =
                root.Q<TElement>(elementName);

            if (element != null)
            {
                return element;
            }

            throw new InvalidOperationException(
                "Player Death UXML не содержит обязательный элемент '" +
                elementName +
                "' типа " +
                typeof(TElement).Name +
                ".");
        }
    }
}
