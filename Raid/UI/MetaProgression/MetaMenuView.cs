/*
 * Builds and drives a full-screen meta-progression menu on the root view's modal layer. Rebind
 * creates the template and fills five branches of four card nodes, with connector elements between
 * tiers, and ApplyState projects a MetaMenuViewState onto the labels, nodes, connectors and
 * tooltip. Node hover, unlock and toggle input and the close button are passed outward as events;
 * the view itself decides nothing about progression. Show and hide run a dissolve motion guarded
 * by a motion version counter. Card texts load asynchronously under a separate localization
 * version counter, so a superseded continuation drops its result instead of overwriting newer
 * state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Raid.Application.Localization;
using Raid.Core.MetaProgression;
using Raid.Gameplay.MetaProgression;
using Raid.UI.Assets;
using Raid.UI.Localization;
using Raid.UI.Motion;
using Raid.UI.Shell;
using Raid.UI.Text;
using Raid.UI.Templates;
using UnityEngine;
using UnityEngine.UIElements;

namespace Raid.UI.MetaProgression
{
    /// <summary>
    /// Полноэкранное меню постоянной системы развития.
    /// Спроецированным состоянием меню является только MetaMenuViewState.
    /// Decision State не хранит карточки, порядок веток, доступность,
    /// hover, press, tooltip и layout карточек.
    /// </summary>
    public sealed class MetaMenuView :
        IDisposable,
        IUiLocalizationTarget
    {
        /// <summary>
        /// Names looked up in the instantiated template by RequireElement; if any one is missing or
        /// has the wrong element type, Rebind throws InvalidOperationException.
        /// </summary>
        private const string MenuName = "meta-menu";
        private const string PanelName = "meta-menu-panel";
        private const string CloseName = "meta-menu-close";
        private const string TitleName = "meta-menu-title";
        private const string ExperienceCaptionName = "meta-menu-experience-caption";
        private const string ExperienceValueName = "meta-menu-experience-value";
        private const string SkillsCaptionName = "meta-menu-skills-caption";
        private const string SkillsValueName = "meta-menu-skills-value";
        private const string TooltipName = "meta-menu-tooltip";
        private const string TooltipTitleName = "meta-menu-tooltip-title";
        private const string TooltipDescriptionName = "meta-menu-tooltip-description";
        private const string TooltipCostName = "meta-menu-tooltip-cost";
        private const string TooltipHintName = "meta-menu-tooltip-hint";

        /// <summary>
        /// Added to the hint label when IsTooltipHintBlocked reports that the shown action cannot
        /// currently be performed.
        /// </summary>
        private const string TooltipHintBlockedClass = "meta-menu-tooltip__hint--blocked";

        /// <summary>
        /// Connector classes are set from the state of the card above the connector, so a connector
        /// reflects the higher-tier card it leads to.
        /// </summary>
        private const string ConnectionUnlockedClass =
            "meta-menu__connection--unlocked";

        private const string ConnectionActiveClass =
            "meta-menu__connection--active";

        /// <summary>
        /// Durations in seconds handed to the dissolve motion for reveal and hide.
        /// </summary>
        private const float RevealDurationSeconds = 0.42f;
        private const float HideDurationSeconds = 0.36f;
        /// <summary>
        /// TooltipOffset is the gap between a node edge and the tooltip; TooltipPanelPadding is the
        /// minimum margin to the panel edges, and it is also the extra room a side needs before
        /// PositionTooltip prefers it.
        /// </summary>
        private const float TooltipOffset = 18f;
        private const float TooltipPanelPadding = 12f;

        private readonly AppUiRootView _appUiRootView;
        private readonly IUiTemplateFactory _templateFactory;
        private readonly MetaCardCatalog _catalog;
        private readonly MetaCardPresentationCatalog _presentationCatalog;
        private readonly ILocalizationTextLoader _localizationTextLoader;

        /// <summary>
        /// Keyed by card id, filled in BuildBranch and emptied by UnbindVisualTree, so it only has
        /// entries while a tree is bound.
        /// </summary>
        private readonly Dictionary<MetaCardId, MetaCardNodeView> _nodes =
            new();

        /// <summary>
        /// Only tiers 2 to 4 get an entry, keyed by that upper card; tier 1 has no connector above
        /// it.
        /// </summary>
        private readonly Dictionary<MetaCardId, VisualElement> _connectionsByUpperCard =
            new();

        private readonly Dictionary<MetaCardId, MetaCardDefinition> _definitions =
            new();

        /// <summary>
        /// Unlike the other dictionaries, this one is not cleared by UnbindVisualTree, so loaded
        /// texts survive a Rebind; it is replaced as a whole when a localization load completes.
        /// </summary>
        private readonly Dictionary<MetaCardId, PreparedCardText> _cardTexts =
            new();

        /// <summary>
        /// Required material for the panel dissolve; _nodeMaterial below is looked up with TryGet
        /// and passed to every node view.
        /// </summary>
        private readonly Material _menuDissolveMaterial;

        private readonly Material _nodeMaterial;

        /// <summary>
        /// Template references are null until Rebind runs and are reset to null again by
        /// UnbindVisualTree.
        /// </summary>
        private VisualElement? _instanceRoot;
        private VisualElement? _menu;
        private VisualElement? _panel;
        private Button? _closeButton;
        private Label? _title;
        private Label? _experienceCaption;
        private Label? _experienceValue;
        private Label? _skillsCaption;
        private Label? _skillsValue;
        private VisualElement? _tooltip;
        private Label? _tooltipTitle;
        private Label? _tooltipDescription;
        private Label? _tooltipCost;
        private Label? _tooltipHint;
        private UiSubtreeDissolveMotion? _dissolveMotion;
        private ILocalization? _localization;
        /// <summary>
        /// Last projected state; it is kept across rebinds so a rebuilt tree can be filled at once.
        /// </summary>
        private MetaMenuViewState? _state;
        /// <summary>
        /// The card whose tooltip is currently shown; a default value, for which IsInitialized is
        /// false, means no tooltip.
        /// </summary>
        private MetaCardId _tooltipCardId;
        /// <summary>
        /// Incremented by every show, hide, rebind and dispose; each async motion captures its own
        /// value and stops touching flags once the two differ.
        /// </summary>
        private int _motionVersion;
        /// <summary>
        /// Incremented by every SetLocalization and by Dispose, so only the newest card-text load
        /// is applied.
        /// </summary>
        private int _localizationVersion;
        private bool _isVisible;
        /// <summary>
        /// True while a dissolve runs; OnUiTick skips node ticks during that time.
        /// </summary>
        private bool _isMenuMotionActive;
        private bool _isDisposed;

        /// <summary>
        /// Validates every dependency up front and resolves the materials, then hooks Rebind and
        /// OnUiTick into the root view.
        /// </summary>
        public MetaMenuView(
            AppUiRootView appUiRootView,
            IUiTemplateFactory templateFactory,
            MetaCardCatalog catalog,
            MetaCardPresentationCatalog presentationCatalog,
            IUiMaterialProvider materialProvider,
            ILocalizationTextLoader localizationTextLoader)
        {
            _appUiRootView =
                appUiRootView ??
                throw new ArgumentNullException(nameof(appUiRootView));

            _templateFactory =
                templateFactory ??
                throw new ArgumentNullException(nameof(templateFactory));

            _catalog =
                catalog ??
                throw new ArgumentNullException(nameof(catalog));

            _presentationCatalog =
                presentationCatalog ??
                throw new ArgumentNullException(nameof(presentationCatalog));

            if (materialProvider is null)
            {
                throw new ArgumentNullException(
                    nameof(materialProvider));
            }

            _menuDissolveMaterial =
                materialProvider.GetRequired(
                    UiMaterialId.RunCardDissolve);

            materialProvider.TryGet(
                UiMaterialId.MetaCardNode,
                out _nodeMaterial);

            _localizationTextLoader =
                localizationTextLoader ??
                throw new ArgumentNullException(
                    nameof(localizationTextLoader));

            // No visual tree exists until the root view invokes Rebind; until then ShowAsync and
            // ApplyState only store the state and the visibility flag.
            _appUiRootView.RegisterReloadCallback(Rebind);
            _appUiRootView.RegisterTickCallback(OnUiTick);
        }

        public event Action? CloseRequested;
        public event Action<MetaCardId>? UnlockRequested;
        public event Action<MetaCardId>? ToggleRequested;
        public bool IsVisible => _isVisible;

        /// <summary>
        /// Static labels are updated synchronously, while card titles and descriptions are reloaded
        /// in the background under a new localization version.
        /// </summary>
        public void SetLocalization(ILocalization localization)
        {
            EnsureNotDisposed();

            _localization =
                localization ??
                throw new ArgumentNullException(nameof(localization));

            ApplyStaticLocalization();
            var version = ++_localizationVersion;

            // Result intentionally discarded; the guarded method catches its own exceptions and
            // checks the version before writing anything.
            _ = RefreshCardLocalizationGuardedAsync(version);
        }

        /// <summary>
        /// Stores the state, marks the menu visible and projects the state before any animation, so
        /// the content is correct when the reveal starts.
        /// </summary>
        public async Task ShowAsync(MetaMenuViewState state)
        {
            EnsureNotDisposed();

            _state =
                state ??
                throw new ArgumentNullException(nameof(state));

            var version = ++_motionVersion;

            _isVisible = true;
            ApplyState();

            // Without a tree the call ends here with _isVisible already true, and a later Rebind
            // then shows the menu immediately without motion.
            if (_instanceRoot is null) return;

            _instanceRoot.style.display = DisplayStyle.Flex;
            _instanceRoot.pickingMode = PickingMode.Position;
            _instanceRoot.BringToFront();
            // Input is disabled and any tooltip cleared for the length of the reveal; interaction
            // is only re-enabled after a completed reveal.
            SetInteractionEnabled(false);
            HideTooltip();

            _isMenuMotionActive = true;
            // The panel is forced fully hidden so the reveal always starts from the same point,
            // even if a hide was interrupted partway.
            _dissolveMotion!.SetHiddenImmediate();

            // Yields once before starting the reveal; a ShowAsync, HideAsync, Rebind or Dispose
            // issued during the yield bumps the version, and the callback passed to RevealAsync
            // then reports it.
            await Task.Yield();

            var completed =
                await _dissolveMotion.RevealAsync(
                    RevealDurationSeconds,
                    () => IsMotionInvalid(version));

            // A newer call now owns the flags and the interaction state, so this continuation
            // changes nothing further.
            if (IsMotionInvalid(version)) return;

            _isMenuMotionActive = false;
            // Nodes get their material binding back once the subtree dissolve has finished.
            RestoreNodeMaterials();

            // An incomplete reveal leaves the menu on screen with input disabled.
            if (completed)
            {
                SetInteractionEnabled(true);
            }
        }

        /// <summary>
        /// Unlike the other public members this returns quietly when disposed instead of throwing,
        /// and a hide of an already hidden menu is a no-op.
        /// </summary>
        public async Task HideAsync()
        {
            if (_isDisposed ||
                !_isVisible)
            {
                return;
            }

            var version = ++_motionVersion;

            // Without a dissolve motion there is no tree to animate, so only the flag is cleared.
            if (_dissolveMotion is null)
            {
                _isVisible = false;
                return;
            }

            SetInteractionEnabled(false);
            HideTooltip();
            _isMenuMotionActive = true;

            var completed =
                await _dissolveMotion!.HideAsync(
                    HideDurationSeconds,
                    () => IsMotionInvalid(version));

            // Superseded by a newer show, hide, rebind or dispose; that call now owns the menu
            // state.
            if (IsMotionInvalid(version))
            {
                return;
            }

            _isMenuMotionActive = false;

            // An interrupted hide keeps _isVisible true and leaves the root displayed with input
            // disabled.
            if (!completed)
            {
                return;
            }

            _isVisible = false;

            // Hiding the root and switching picking to Ignore stops the modal layer from catching
            // pointer input while the menu is closed.
            if (_instanceRoot is not null)
            {
                _instanceRoot.style.display = DisplayStyle.None;
                _instanceRoot.pickingMode = PickingMode.Ignore;
            }
        }

        /// <summary>
        /// Stores and projects a new state; the private ApplyState throws if the state lacks any
        /// card that has a node.
        /// </summary>
        public void ApplyState(MetaMenuViewState state)
        {
            EnsureNotDisposed();

            _state =
                state ??
                throw new ArgumentNullException(nameof(state));

            ApplyState();
        }

        /// <summary>
        /// Ids without a node, including any call made before Rebind, are ignored silently; the
        /// same applies to PlayRejectMotion and PlayAttentionPulse.
        /// </summary>
        public void RejectUnlock(MetaCardId cardId)
        {
            EnsureNotDisposed();

            if (_nodes.TryGetValue(
                cardId,
                out var node))
            {
                node.RejectUnlock();
            }
        }

        public void PlayRejectMotion(MetaCardId cardId)
        {
            EnsureNotDisposed();

            if (_nodes.TryGetValue(
                cardId,
                out var node))
            {
                node.PlayRejectMotion();
            }
        }

        public void PlayAttentionPulse(MetaCardId cardId)
        {
            EnsureNotDisposed();

            if (_nodes.TryGetValue(cardId, out var node))
            {
                node.PlayAttentionPulse();
            }
        }

        /// <summary>
        /// Restarts a short attention class on the experience caption and value; it does nothing
        /// while no tree is bound because the labels are null.
        /// </summary>
        public void PulseExperience()
        {
            EnsureNotDisposed();

            PulseResource(
                _experienceCaption,
                _experienceValue);
        }

        public void PulseSkillCapacity()
        {
            EnsureNotDisposed();

            PulseResource(
                _skillsCaption,
                _skillsValue);
        }

        /// <summary>
        /// Both classes last 260 milliseconds and are removed by the schedule in
        /// RestartTransientClass.
        /// </summary>
        private static void PulseResource(
            VisualElement? caption,
            VisualElement? value)
        {
            RestartTransientClass(
                caption,
                "meta-menu__resource-caption--attention",
                260);

            RestartTransientClass(
                value,
                "meta-menu__resource-value--attention",
                260);
        }

        /// <summary>
        /// Removing the class before adding it again lets a pulse restart while the previous one is
        /// still active.
        /// </summary>
        private static void RestartTransientClass(
            VisualElement? target,
            string className,
            long durationMilliseconds)
        {
            if (target is null) return;

            target.RemoveFromClassList(className);
            target.AddToClassList(className);

            target.schedule
                .Execute(() =>
                {
                    // Skips the removal when the element has been detached from its panel, for
                    // example after a Rebind removed the old tree.
                    if (target.panel is null) return;

                    target.RemoveFromClassList(className);
                })
                .StartingIn(durationMilliseconds);
        }

        /// <summary>
        /// Idempotent. Bumping both versions makes pending motion and localization continuations
        /// return early, and clearing the events drops every external subscriber.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _motionVersion++;
            _localizationVersion++;

            _appUiRootView.UnregisterReloadCallback(Rebind);
            _appUiRootView.UnregisterTickCallback(OnUiTick);
            UnbindVisualTree();

            CloseRequested = null;
            UnlockRequested = null;
            ToggleRequested = null;
        }

        /// <summary>
        /// Tears down any previous tree and builds a new one; the version bump makes a running show
        /// or hide stop changing flags.
        /// </summary>
        private void Rebind()
        {
            EnsureNotDisposed();

            _motionVersion++;
            UnbindVisualTree();

            _instanceRoot =
                _templateFactory.Create(UiAssetId.MetaMenu);

            // The root is attached to the modal layer before the lookups; RequireElement queries
            // the new subtree directly.
            _appUiRootView.ModalLayer.Add(_instanceRoot);

            _menu =
                RequireElement<VisualElement>(
                    _instanceRoot,
                    MenuName);

            _panel =
                RequireElement<VisualElement>(
                    _instanceRoot,
                    PanelName);

            _closeButton =
                RequireElement<Button>(
                    _instanceRoot,
                    CloseName);

            _title =
                RequireElement<Label>(
                    _instanceRoot,
                    TitleName);

            _experienceCaption =
                RequireElement<Label>(
                    _instanceRoot,
                    ExperienceCaptionName);

            _experienceValue =
                RequireElement<Label>(
                    _instanceRoot,
                    ExperienceValueName);

            _skillsCaption =
                RequireElement<Label>(
                    _instanceRoot,
                    SkillsCaptionName);

            _skillsValue =
                RequireElement<Label>(
                    _instanceRoot,
                    SkillsValueName);

            _tooltip =
                RequireElement<VisualElement>(
                    _instanceRoot,
                    TooltipName);

            _tooltipTitle =
                RequireElement<Label>(
                    _instanceRoot,
                    TooltipTitleName);

            _tooltipDescription =
                RequireElement<Label>(
                    _instanceRoot,
                    TooltipDescriptionName);

            _tooltipCost =
                RequireElement<Label>(
                    _instanceRoot,
                    TooltipCostName);

            _tooltipHint =
                RequireElement<Label>(
                    _instanceRoot,
                    TooltipHintName);

            // Only the title and description labels render rich text, matching the
            // UiRichTextFormatter output prepared in LoadCardTextAsync.
            _tooltipTitle.enableRichText = true;
            _tooltipDescription.enableRichText = true;

            _closeButton.clicked += OnCloseClicked;
            _panel.RegisterCallback<GeometryChangedEvent>(
                OnPanelGeometryChanged);

            // The branch order here is the order in which their nodes are added to _nodes and the
            // connector map.
            BuildBranch(
                MetaCardBranch.Health,
                "meta-menu-branch-health-title",
                "meta-menu-branch-health-nodes");

            BuildBranch(
                MetaCardBranch.Ranged,
                "meta-menu-branch-ranged-title",
                "meta-menu-branch-ranged-nodes");

            BuildBranch(
                MetaCardBranch.Laser,
                "meta-menu-branch-laser-title",
                "meta-menu-branch-laser-nodes");

            BuildBranch(
                MetaCardBranch.SkillCapacity,
                "meta-menu-branch-skills-title",
                "meta-menu-branch-skills-nodes");

            BuildBranch(
                MetaCardBranch.Utility,
                "meta-menu-branch-utility-title",
                "meta-menu-branch-utility-nodes");

            // The dissolve covers the panel subtree, not the whole root.
            _dissolveMotion =
                new UiSubtreeDissolveMotion(
                    _panel,
                    _menuDissolveMaterial);

            // Static texts, state and visibility are reapplied in this order so a tree rebuilt
            // while the menu is open looks the same as before the rebuild.
            ApplyStaticLocalization();

            if (_state is not null)
            {
                ApplyState();
            }

            // A menu that was visible is restored at full visibility without a reveal animation,
            // and its input is enabled at once.
            if (_isVisible)
            {
                _instanceRoot.style.display = DisplayStyle.Flex;
                _dissolveMotion.SetVisibleImmediate();
                RestoreNodeMaterials();
                SetInteractionEnabled(true);
            }
            else
            {
                _instanceRoot.style.display = DisplayStyle.None;
                _instanceRoot.pickingMode = PickingMode.Ignore;
            }
        }

        /// <summary>
        /// Each branch must contain cards for tiers 1 to 4 in the catalog; duplicate card ids make
        /// the dictionary Add calls throw.
        /// </summary>
        private void BuildBranch(
            MetaCardBranch branch,
            string titleName,
            string containerName)
        {
            // Заголовок уже лежит в статическом UXML.
            // Дополнительный Q здесь является обязательной проверкой контракта.
            RequireElement<Label>(
                _instanceRoot!,
                titleName);

            // Nodes are added from tier 4 down to tier 1 with a connector after every tier above
            // 1, so a container holds node 4, connector 4, node 3, connector 3, node 2, connector
            // 2, node 1, and each connector sits just below the card it is keyed by.
            var container =
                RequireElement<VisualElement>(
                    _instanceRoot!,
                    containerName);

            for (var tier = 4; tier >= 1; tier--)
            {
                var definition =
                    _catalog.Get(branch, tier);

                var presentation =
                    _presentationCatalog.Get(definition.Id);

                var nodeElement =
                    _templateFactory.CreateInline(
                        UiAssetId.MetaCardNode);

                container.Add(nodeElement);

                var node =
                    new MetaCardNodeView(
                        nodeElement,
                        _nodeMaterial);

                // The node gets only the id, tier and icon here; its unlocked or active look comes
                // later from ApplyState.
                node.Bind(
                    definition.Id,
                    definition.Tier,
                    presentation.Icon);

                node.HoverStarted += OnNodeHoverStarted;
                node.HoverEnded += OnNodeHoverEnded;
                node.UnlockRequested += OnNodeUnlockRequested;
                node.ToggleRequested += OnNodeToggleRequested;

                _nodes.Add(definition.Id, node);
                _definitions.Add(definition.Id, definition);

                // Connectors ignore picking so they never intercept hover or clicks meant for the
                // nodes.
                if (tier > 1)
                {
                    var connection =
                        new VisualElement
                        {
                            pickingMode = PickingMode.Ignore
                        };

                    connection.AddToClassList(
                        "meta-menu__connection");

                    container.Add(connection);

                    _connectionsByUpperCard.Add(
                        definition.Id,
                        connection);
                }
            }
        }

        /// <summary>
        /// Projects _state onto the bound tree and refreshes an open tooltip; the experience value
        /// is culture-formatted, for example 12345 becomes "12,345" in en-US, and the skill line
        /// reads used over capacity, such as "3 / 5".
        /// </summary>
        private void ApplyState()
        {
            // Without a bound tree only the state is kept. Rebind applies it once the tree exists.
            if (_state is null ||
                _instanceRoot is null)
            {
                return;
            }

            _experienceValue!.text =
                FormatExperience(_state.ExperienceBalance);

            _skillsValue!.text =
                _state.UsedSkillPoints + " / " +
                _state.SkillCapacity;

            // Every node must have a matching card in the state, otherwise
            // InvalidOperationException is thrown.
            foreach (var pair in _nodes)
            {
                if (!_state.TryGetCard(
                    pair.Key,
                    out var cardState))
                {
                    throw new InvalidOperationException(
                        "Meta Menu state не содержит " +
                        $"карточку '{pair.Key}'.");
                }

                pair.Value.ApplyState(cardState);
            }

            // Connector classes follow the upper card: when it is unlocked the unlocked class is
            // present, and when it is active the active class is present.
            foreach (var pair in _connectionsByUpperCard)
            {
                _state.TryGetCard(pair.Key, out var upperState);

                SetClassState(
                    pair.Value,
                    ConnectionUnlockedClass,
                    upperState.IsUnlocked);

                SetClassState(
                    pair.Value,
                    ConnectionActiveClass,
                    upperState.IsActive);
            }

            // Состояние карточки могло измениться под неподвижной рамкой:
            // успешное изучение открывает следующую карточку,
            // а запрет toggle меняет причину и текст.
            // Предъявленная тематическая подпись обязана пересчитаться сразу.
            if (_tooltipCardId.IsInitialized)
            {
                RefreshTooltipContent();
            }
        }

        /// <summary>
        /// Node ticks run only while the menu is visible and no dissolve is running.
        /// </summary>
        private void OnUiTick(UiTickContext context)
        {
            if (!_isVisible || _isMenuMotionActive)
            {
                return;
            }

            foreach (var node in _nodes.Values)
            {
                node.Tick(context);
            }
        }

        /// <summary>
        /// The tooltip is filled and given Flex display but kept invisible, so layout can size it
        /// before ScheduleTooltipPosition places it and makes it visible.
        /// </summary>
        private void OnNodeHoverStarted(MetaCardNodeView node)
        {
            if (!_isVisible) return;

            _tooltipCardId = node.CardId;
            RefreshTooltipContent();

            _tooltip!.style.display = DisplayStyle.Flex;
            _tooltip.style.visibility = Visibility.Hidden;

            ScheduleTooltipPosition(node);
        }

        /// <summary>
        /// A hover end from a card that no longer owns the tooltip is ignored, for example when
        /// leaving card A arrives after entering card B.
        /// </summary>
        private void OnNodeHoverEnded(MetaCardNodeView node)
        {
            if (_tooltipCardId != node.CardId)
            {
                return;
            }

            HideTooltip();
        }

        /// <summary>
        /// Fills the tooltip for _tooltipCardId; before the card texts have loaded, the title falls
        /// back to the id string and the description stays empty.
        /// </summary>
        private void RefreshTooltipContent()
        {
            if (!_tooltipCardId.IsInitialized ||
                !_definitions.TryGetValue(
                    _tooltipCardId,
                    out var definition))
            {
                return;
            }

            if (_cardTexts.TryGetValue(
                _tooltipCardId,
                out var text))
            {
                _tooltipTitle!.text = text.Title;
                _tooltipDescription!.text = text.Description;
            }
            else
            {
                _tooltipTitle!.text =
                    _tooltipCardId.ToString();

                _tooltipDescription!.text = string.Empty;
            }

            MetaCardNodeViewState nodeState = default;

            var hasNodeState = _state is not null &&
                               _state.TryGetCard(
                                   _tooltipCardId,
                                   out nodeState);

            // The experience cost is shown only while the card is not unlocked; when the state
            // lacks the card, it is treated as locked.
            var costUnlocked = hasNodeState && nodeState.IsUnlocked;

            _tooltipCost!.text =
                BuildCostText(
                    definition,
                    costUnlocked);

            // The cost row is hidden when there is nothing to show, for example for an unlocked
            // card with a SkillPointCost of 0.
            _tooltipCost.style.display =
                string.IsNullOrEmpty(_tooltipCost.text)
                    ? DisplayStyle.None
                    : DisplayStyle.Flex;

            if (!hasNodeState)
            {
                // Пустая явная строка исключает подсказку,
                // показывающую ложное доступное действие
                // в ещё не спроецированных карточках.
                _tooltipHint!.text = string.Empty;
                _tooltipHint.style.display = DisplayStyle.None;
                return;
            }

            // The blocked class is applied after the text so the styling matches the hint that is
            // actually shown.
            _tooltipHint!.text =
                BuildTooltipHintText(
                    definition,
                    nodeState);

            _tooltipHint.style.display =
                string.IsNullOrEmpty(_tooltipHint.text)
                    ? DisplayStyle.None
                    : DisplayStyle.Flex;

            SetClassState(
                _tooltipHint,
                TooltipHintBlockedClass,
                IsTooltipHintBlocked(nodeState));
        }

        /// <summary>
        /// The captured id lets the delayed callback drop itself when the tooltip has since moved
        /// to another card or been hidden.
        /// </summary>
        private void ScheduleTooltipPosition(
            MetaCardNodeView node)
        {
            var expectedCardId = node.CardId;

            // Tooltip скрыт и не участвует в picking.
            // Маленькая задержка даёт Panel'у финализировать
            // flex-layout нового текста до вычисления слева/справа;
            // видимую строку откладывает только единичная позиция.
            _tooltip!.schedule
                .Execute(() =>
                {
                    if (_isDisposed ||
                        !_tooltipCardId.IsInitialized ||
                        _tooltipCardId != expectedCardId)
                    {
                        return;
                    }

                    PositionTooltip(node);
                    _tooltip.style.visibility = Visibility.Visible;
                })
                .StartingIn(1);
        }

        /// <summary>
        /// Works in panel-local coordinates, obtained by subtracting the panel's world origin from
        /// the node bounds. Example: with a panel width of 1000, a node spanning local x 700 to 800
        /// and a tooltip width of 260, rightSpace is 182, below the 272 required, and leftSpace is
        /// 682, so left becomes 700 - 18 - 260 = 422.
        /// </summary>
        private void PositionTooltip(MetaCardNodeView node)
        {
            if (_panel is null || _tooltip is null)
            {
                return;
            }

            var panelBounds = _panel.worldBound;
            var nodeBounds = node.TooltipAnchor.worldBound;
            var tooltipWidth = _tooltip.resolvedStyle.width;
            var tooltipHeight = _tooltip.resolvedStyle.height;

            // Unity может не успеть обновить resolvedStyle
            // в первом асинхронном проходе layout.
            // Ширина выбирает сторону, поэтому её отсутствие
            // запрещено интерпретировать как 0.
            if (!IsPositiveFinite(tooltipWidth)) tooltipWidth = 260f;
            if (!IsPositiveFinite(tooltipHeight)) tooltipHeight = 150f;

            // Only the horizontal side is chosen; vertically the tooltip is centred on the node,
            // with top equal to centerY minus half the height.
            var localNodeLeft =
                nodeBounds.xMin - panelBounds.xMin;

            var localNodeRight =
                nodeBounds.xMax - panelBounds.xMin;

            var localNodeCenterY =
                nodeBounds.center.y - panelBounds.yMin;

            var panelWidth = panelBounds.width;
            var panelHeight = panelBounds.height;

            var rightSpace =
                panelWidth - localNodeRight - TooltipOffset;

            var leftSpace =
                localNodeLeft - TooltipOffset;

            float left;

            if (rightSpace >= tooltipWidth + TooltipPanelPadding)
            {
                left = localNodeRight + TooltipOffset;
            }
            else if (leftSpace >= tooltipWidth + TooltipPanelPadding)
            {
                left =
                    localNodeLeft -
                    TooltipOffset -
                    tooltipWidth;
            }
            else
            {
                // Ветки находятся в центре.
                // Если обе стороны тесны, выбирается сторона
                // с большим освобождённым пространством.
                left = rightSpace >= leftSpace
                    ? localNodeRight + TooltipOffset
                    : localNodeLeft - TooltipOffset - tooltipWidth;
            }

            var top =
                localNodeCenterY - tooltipHeight * 0.5f;

            // The inner Max keeps the upper bound at or above the padding when the tooltip is
            // wider than the panel. For example, with a panel width of 200 and a tooltip width of
            // 260, the bound is max(12, -72) = 12, so left becomes 12.
            left = Mathf.Clamp(
                left,
                TooltipPanelPadding,
                Mathf.Max(
                    TooltipPanelPadding,
                    panelWidth -
                    tooltipWidth -
                    TooltipPanelPadding));

            top = Mathf.Clamp(
                top,
                TooltipPanelPadding,
                Mathf.Max(
                    TooltipPanelPadding,
                    panelHeight -
                    tooltipHeight -
                    TooltipPanelPadding));

            _tooltip.style.left = left;
            _tooltip.style.top = top;
        }

        /// <summary>
        /// The id is reset before the null check, so the tooltip counts as closed even when no tree
        /// is bound.
        /// </summary>
        private void HideTooltip()
        {
            _tooltipCardId = default;

            if (_tooltip is null)
            {
                return;
            }

            _tooltip.style.display = DisplayStyle.None;
            _tooltip.style.visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Re-positions an open tooltip when the panel's geometry changes, for example on resize.
        /// </summary>
        private void OnPanelGeometryChanged(
            GeometryChangedEvent _)
        {
            if (!_tooltipCardId.IsInitialized ||
                !_nodes.TryGetValue(
                    _tooltipCardId,
                    out var node))
            {
                return;
            }

            ScheduleTooltipPosition(node);
        }

        private void OnNodeUnlockRequested(MetaCardId cardId)
        {
            UnlockRequested?.Invoke(cardId);
        }

        private void OnNodeToggleRequested(MetaCardId cardId)
        {
            ToggleRequested?.Invoke(cardId);
        }

        /// <summary>
        /// Clicks that arrive while the menu is hidden or hiding are not forwarded.
        /// </summary>
        private void OnCloseClicked()
        {
            if (!_isVisible)
            {
                return;
            }

            CloseRequested?.Invoke();
        }

        /// <summary>
        /// Called after a reveal finishes and after a visible Rebind.
        /// </summary>
        private void RestoreNodeMaterials()
        {
            foreach (var node in _nodes.Values)
            {
                node.RestoreMaterialBinding();
            }
        }

        /// <summary>
        /// Public, so a caller can lock input, for example while a request is being handled; it
        /// affects all nodes and the close button.
        /// </summary>
        public void SetInteractionEnabled(bool enabled)
        {
            foreach (var node in _nodes.Values)
            {
                node.SetInteractionEnabled(enabled);
            }

            _closeButton?.SetEnabled(enabled);
        }

        /// <summary>
        /// Starts one load for every catalog entry at once and waits for all of them; a single
        /// failure faults the whole batch and no texts are applied.
        /// </summary>
        private async Task RefreshCardLocalizationGuardedAsync(
            int version)
        {
            try
            {
                var tasks =
                    new Task<PreparedCardText>[
                        _catalog.Count];

                for (var i = 0;
                     i < _catalog.Count;
                     i++)
                {
                    var definition =
                        _catalog.GetAt(i);

                    tasks[i] =
                        LoadCardTextAsync(definition);
                }

                var loaded =
                    await Task.WhenAll(tasks);

                // Results from a superseded SetLocalization or from a disposed view are discarded
                // without touching _cardTexts.
                if (_isDisposed ||
                    version != _localizationVersion)
                {
                    return;
                }

                // The dictionary is replaced as a whole, so titles from the previous language do
                // not mix with the new one.
                _cardTexts.Clear();

                for (var i = 0; i < loaded.Length; i++)
                {
                    _cardTexts[loaded[i].CardId] = loaded[i];
                }

                if (_tooltipCardId.IsInitialized)
                {
                    RefreshTooltipContent();
                }
            }
            catch (Exception exception)
            {
                // Failures from stale loads are swallowed; only an error from the current load is
                // logged.
                if (_isDisposed ||
                    version != _localizationVersion)
                {
                    return;
                }

                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Loads the title and description from the "Content" table. An empty key uses a fallback
        /// without loading: the id string for the title and an empty description.
        /// </summary>
        private async Task<PreparedCardText> LoadCardTextAsync(
            MetaCardDefinition definition)
        {
            var presentation =
                _presentationCatalog.Get(definition.Id);

            var titleTask =
                string.IsNullOrEmpty(
                    presentation.TitleLocalizationKey)
                    ? Task.FromResult(definition.Id.ToString())
                    : _localizationTextLoader.LoadAsync(
                        "Content",
                        presentation.TitleLocalizationKey,
                        definition.Id.ToString());

            var descriptionTask =
                string.IsNullOrEmpty(
                    presentation
                        .DescriptionLocalizationKey)
                    ? Task.FromResult(string.Empty)
                    : _localizationTextLoader.LoadAsync(
                        "Content",
                        presentation
                            .DescriptionLocalizationKey,
                        string.Empty);

            await Task.WhenAll(
                titleTask,
                descriptionTask);

            // The language is read after the loads complete; with no localization set, English is
            // used to format the description.
            var language = _localization is null
                ? GameLanguage.English
                : _localization.CurrentLanguage;

            // The description template is formatted with the card definition before the rich-text
            // pass.
            var description =
                MetaCardTextFormatter.FormatDescription(
                    descriptionTask.Result,
                    definition,
                    language);

            return new PreparedCardText(
                definition.Id,
                UiRichTextFormatter.Format(
                    titleTask.Result),
                UiRichTextFormatter.Format(
                    description));
        }

        /// <summary>
        /// Needs both a localization and a bound tree; it is called from both SetLocalization and
        /// Rebind, so the second of the two to run fills the labels.
        /// </summary>
        private void ApplyStaticLocalization()
        {
            if (_localization is null ||
                _instanceRoot is null)
            {
                return;
            }

            _title!.text =
                T(
                    "meta_menu.title",
                    "Метапрогрессия");

            _experienceCaption!.text =
                T(
                    "meta_menu.experience",
                    "META XP");

            _skillsCaption!.text =
                T(
                    "meta_menu.skill_points",
                    "ОЧКИ НАВЫКОВ");

            SetBranchTitle(
                "meta-menu-branch-health-title",
                "meta_menu.branch.health",
                "ЖИВУЧЕСТЬ");

            SetBranchTitle(
                "meta-menu-branch-ranged-title",
                "meta_menu.branch.ranged",
                "СГУСТОК КРОВИ");

            SetBranchTitle(
                "meta-menu-branch-laser-title",
                "meta_menu.branch.laser",
                "ПОТОК КРОВИ");

            SetBranchTitle(
                "meta-menu-branch-skills-title",
                "meta_menu.branch.skills",
                "ЁМКОСТЬ");

            SetBranchTitle(
                "meta-menu-branch-utility-title",
                "meta_menu.branch.utility",
                "ВЫЖИВАЕМОСТЬ");
        }

        /// <summary>
        /// Uses Q instead of RequireElement because BuildBranch has already required these labels;
        /// a missing one is skipped here.
        /// </summary>
        private void SetBranchTitle(
            string elementName,
            string localizationKey,
            string fallback)
        {
            var title =
                _instanceRoot!.Q<Label>(elementName);

            if (title is not null)
            {
                title.text = T(localizationKey, fallback);
            }
        }

        /// <summary>
        /// A locked card shows the learn hint plus the reason it cannot be learned. An unlocked
        /// SkillCapacity card shows only the permanent text. Any other unlocked card shows activate
        /// or deactivate plus the toggle failure reason.
        /// </summary>
        private string BuildTooltipHintText(
            MetaCardDefinition definition,
            MetaCardNodeViewState state)
        {
            if (!state.IsUnlocked)
            {
                var learnHint = T(
                    "meta_menu.hint.learn",
                    "Удерживайте ЛКМ — изучить");

                switch (state.UnlockFailure)
                {
                    case MetaCardLoadoutFailure.None:
                        return learnHint;

                    case MetaCardLoadoutFailure.PrerequisiteLocked:
                        return CombineTooltipHint(
                            learnHint,
                            FormatPrerequisiteHint(
                                definition,
                                "meta_menu.hint.learn_prerequisite",
                                "Сначала изучите: {0}"));

                    case MetaCardLoadoutFailure.InsufficientExperience:
                        return CombineTooltipHint(
                            learnHint,
                            T(
                                "meta_menu.hint.insufficient_experience",
                                "Недостаточно Meta XP"));

                    default:
                        return learnHint;
                }
            }

            // The SkillCapacity branch check comes before the ToggleFailure switch, so such cards
            // never show an activate or deactivate action.
            if (definition.Branch == MetaCardBranch.SkillCapacity)
            {
                return T(
                    "meta_menu.hint.permanent",
                    "Постоянный эффект");
            }

            var action = state.IsActive
                ? T(
                    "meta_menu.hint.deactivate",
                    "ЛКМ — деактивировать")
                : T(
                    "meta_menu.hint.activate",
                    "ЛКМ — активировать");

            switch (state.ToggleFailure)
            {
                case MetaCardLoadoutFailure.None:
                    return action;

                case MetaCardLoadoutFailure.PrerequisiteInactive:
                    return CombineTooltipHint(
                        action,
                        FormatPrerequisiteHint(
                            definition,
                            "meta_menu.hint.activate_prerequisite",
                            "Сначала активируйте: {0}"));

                case MetaCardLoadoutFailure.InsufficientSkillCapacity:
                    return CombineTooltipHint(
                        action,
                        T(
                            "meta_menu.hint.insufficient_capacity",
                            "Недостаточно Skill Capacity"));

                case MetaCardLoadoutFailure.DependentCardActive:
                    return CombineTooltipHint(
                        action,
                        T(
                            "meta_menu.hint.dependent_active",
                            "Сначала деактивируйте следующий уровень"));

                case MetaCardLoadoutFailure.PermanentCard:
                    return T(
                        "meta_menu.hint.permanent",
                        "Постоянный эффект");

                default:
                    return action;
            }
        }

        /// <summary>
        /// Returns an empty string when the card has no prerequisite; CombineTooltipHint then
        /// returns the action text alone.
        /// </summary>
        private string FormatPrerequisiteHint(
            MetaCardDefinition definition,
            string localizationKey,
            string fallback)
        {
            if (!definition.PrerequisiteCardId.HasValue)
            {
                return string.Empty;
            }

            var prerequisite =
                ResolveCardTitle(
                    definition.PrerequisiteCardId.Value);

            // The localized template is expected to contain a {0} placeholder, which receives the
            // prerequisite card's title.
            return string.Format(
                GetCulture(),
                T(localizationKey, fallback),
                prerequisite);
        }

        /// <summary>
        /// Falls back to the id string when texts have not loaded yet or the loaded title is empty.
        /// </summary>
        private string ResolveCardTitle(MetaCardId cardId)
        {
            if (_cardTexts.TryGetValue(
                cardId,
                out var prepared) &&
                !string.IsNullOrEmpty(prepared.Title))
            {
                return prepared.Title;
            }

            return cardId.ToString();
        }

        /// <summary>
        /// The action and the reason are placed on separate lines.
        /// </summary>
        private static string CombineTooltipHint(
            string action,
            string detail)
        {
            return string.IsNullOrEmpty(detail)
                ? action
                : action + "\n" + detail;
        }

        /// <summary>
        /// A locked card is blocked on any unlock failure. An unlocked card is blocked on any
        /// toggle failure except PermanentCard, which only changes the wording.
        /// </summary>
        private static bool IsTooltipHintBlocked(
            MetaCardNodeViewState state)
        {
            return state.IsUnlocked
                ? state.ToggleFailure !=
                  MetaCardLoadoutFailure.None &&
                  state.ToggleFailure !=
                  MetaCardLoadoutFailure.PermanentCard
                : state.UnlockFailure !=
                  MetaCardLoadoutFailure.None;
        }

        /// <summary>
        /// For a locked card that costs 1500 experience and 2 skill points, the en-US result is
        /// "1,500 META XP  ·  2 SP"; an unlocked card with no skill-point cost yields an empty
        /// string.
        /// </summary>
        private string BuildCostText(
            MetaCardDefinition definition,
            bool isUnlocked)
        {
            var parts = new List<string>(2);

            if (!isUnlocked)
            {
                parts.Add(
                    definition.UnlockExperienceCost
                        .ToString("N0", GetCulture()) +
                    " META XP");
            }

            if (definition.SkillPointCost > 0)
            {
                parts.Add(
                    definition.SkillPointCost +
                    " SP");
            }

            return string.Join("  ·  ", parts);
        }

        private string FormatExperience(long value)
        {
            return value.ToString("N0", GetCulture());
        }

        /// <summary>
        /// Russian uses ru-RU number formatting; any other language, and the case with no
        /// localization set, uses en-US.
        /// </summary>
        private CultureInfo GetCulture()
        {
            return _localization is not null &&
                   _localization.CurrentLanguage ==
                   GameLanguage.Russian
                ? CultureInfo.GetCultureInfo("ru-RU")
                : CultureInfo.GetCultureInfo("en-US");
        }

        /// <summary>
        /// Looks up the "UI" table, and uses the fallback when no localization is set or the lookup
        /// returns null.
        /// </summary>
        private string T(string key, string fallback)
        {
            return _localization?.Get(
                "UI",
                key,
                fallback) ?? fallback;
        }

        private bool IsMotionInvalid(int version)
        {
            return _isDisposed || version != _motionVersion;
        }

        /// <summary>
        /// Detaches every handler, disposes the nodes and the dissolve motion, and removes the
        /// root. _state, _isVisible, _tooltipCardId and _cardTexts are left untouched, which lets
        /// Rebind restore the menu.
        /// </summary>
        private void UnbindVisualTree()
        {
            if (_closeButton is not null)
            {
                _closeButton.clicked -= OnCloseClicked;
            }

            if (_panel is not null)
            {
                _panel.UnregisterCallback<GeometryChangedEvent>(
                    OnPanelGeometryChanged);
            }

            _dissolveMotion?.Dispose();
            _dissolveMotion = null;

            foreach (var node in _nodes.Values)
            {
                node.HoverStarted -= OnNodeHoverStarted;
                node.HoverEnded -= OnNodeHoverEnded;
                node.UnlockRequested -= OnNodeUnlockRequested;
                node.ToggleRequested -= OnNodeToggleRequested;
                node.Dispose();
            }

            _nodes.Clear();
            _connectionsByUpperCard.Clear();
            _definitions.Clear();

            _instanceRoot?.RemoveFromHierarchy();
            _instanceRoot = null;

            _menu = null;
            _panel = null;
            _closeButton = null;
            _title = null;
            _experienceCaption = null;
            _experienceValue = null;
            _skillsCaption = null;
            _skillsValue = null;
            _tooltip = null;
            _tooltipTitle = null;
            _tooltipDescription = null;
            _tooltipCost = null;
            _tooltipHint = null;
        }

        private static void SetClassState(
            VisualElement element,
            string className,
            bool enabled)
        {
            if (enabled)
            {
                element.AddToClassList(className);
            }
            else
            {
                element.RemoveFromClassList(className);
            }
        }

        /// <summary>
        /// Rejects NaN, infinities, zero and negative values, which are what an unresolved layout
        /// can report.
        /// </summary>
        private static bool IsPositiveFinite(float value)
        {
            return !float.IsNaN(value) &&
                   !float.IsInfinity(value) &&
                   value > 0f;
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(
                    nameof(MetaMenuView));
            }
        }

        /// <summary>
        /// Turns a missing template element into an exception that names the element and the
        /// expected type.
        /// </summary>
        private static T RequireElement<T>(
            VisualElement root,
            string name)
            where T : VisualElement
        {
            var element =
                root.Q<T>(name);

            if (element is null)
            {
                throw new InvalidOperationException(
                    "UI template не содержит " +
                    $"'{name}' типа {typeof(T).Name}.");
            }

            return element;
        }

        /// <summary>
        /// Holds one card's formatted title and description; null inputs are stored as empty
        /// strings.
        /// </summary>
        private readonly struct PreparedCardText
        {
            public PreparedCardText(
                MetaCardId cardId,
                string title,
                string description)
            {
                CardId = cardId;
                Title = title ?? string.Empty;
                Description = description ?? string.Empty;
            }

            public MetaCardId CardId { get; }
            public string Title { get; }
            public string Description { get; }
        }
    }
}
