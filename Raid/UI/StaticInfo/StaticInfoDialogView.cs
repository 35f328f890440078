/*
 * Builds the static info dialog from a UI template in the app's modal layer and switches it
 * between hidden, controls and credits. Show and Hide only record the logical state. ApplyState
 * pushes that state to the elements once Rebind, registered as the root view's reload callback,
 * has cloned and looked them up. Texts come from an optional localization, each with a built-in
 * fallback, and are refreshed whenever state or localization changes. The close button raises
 * CloseRequested only while the dialog is visible. Dispose unregisters the reload callback,
 * detaches the tree and drops every subscriber.
 */
namespace Raid.UI.StaticInfo
{
    using System;
    using Raid.Application.Localization;
    using Raid.UI.Assets;
    using Raid.UI.Localization;
    using Raid.UI.Shell;
    using Raid.UI.Templates;
    using UnityEngine.UIElements;

    /// <summary>
    /// Presentation-only Static Info, созданный из Figma-template. Окно не владеет сценой
    /// и не блокирует ввод.
    /// </summary>
    public sealed class StaticInfoDialogView : IUiLocalizationTarget, IDisposable
    {
        /// <summary>
        /// Names of elements that must exist in the cloned template. If any is missing or has the
        /// wrong type, Rebind throws.
        /// </summary>
        private const string RootName = "static-info-dialog";
        private const string TitleName = "static-info-title";
        private const string CloseButtonName = "static-info-close";
        private const string ControlsContentName = "static-info-controls";
        private const string CreditsContentName = "static-info-credits";
        private const string CreditsBodyName = "static-info-credits-body";

        private readonly AppUiRootView _appUiRootView;
        private readonly IUiTemplateFactory _templateFactory;

        /// <summary>
        /// The host element that the template factory returns and Rebind adds to the modal layer.
        /// This field and the element fields below are null until Rebind runs and again after
        /// UnbindVisualTree.
        /// </summary>
        private VisualElement _instanceRoot;
        private VisualElement _root;
        private VisualElement _controlsContent;
        private VisualElement _creditsContent;
        private Label _titleLabel;
        private Label _creditsBodyLabel;
        private Button _closeButton;
        private Label _movementLabel;
        private Label _jumpLabel;
        private Label _dashLabel;
        private Label _bloodClotLabel;
        private Label _bloodFlowLabel;
        private Label _interactionLabel;
        private Label _overviewLabel;
        private Label _pauseLabel;
        private Label _creditsMadeByLabel;
        private Label _creditsLeadRoleLabel;
        private Label _creditsLeadNameLabel;
        private Label _creditsProgrammingRoleLabel;
        private Label _creditsProgrammingNameLabel;
        private Label _creditsArtRoleLabel;
        private Label _creditsArtistOneNameLabel;
        private Label _creditsArtistTwoNameLabel;
        private Label _creditsComposerRoleLabel;
        private Label _creditsComposerNameLabel;
        /// <summary>
        /// Stays null until SetLocalization is called; while it is null, ApplyLocalization leaves
        /// every label's text as the template defines it.
        /// </summary>
        private ILocalization _localization;

        /// <summary>
        /// The logical state lives outside the visual tree, so it survives Rebind and is reapplied
        /// to each rebuilt instance.
        /// </summary>
        private StaticInfoDialogKind _kind;
        private bool _isVisible;
        private bool _isDisposed;

        /// <summary>
        /// Raised only from a click on the close button while visible. Dispose clears all handlers
        /// at once.
        /// </summary>
        public event Action CloseRequested;

        public StaticInfoDialogView(
            AppUiRootView appUiRootView,
            IUiTemplateFactory templateFactory)
        {
            _appUiRootView = appUiRootView
                ?? throw new ArgumentNullException(nameof(appUiRootView));
            _templateFactory = templateFactory
                ?? throw new ArgumentNullException(nameof(templateFactory));

            // Rebind is not called here, so no elements exist until the root view invokes the
            // registered callback.
            _appUiRootView.RegisterReloadCallback(Rebind);
        }

        public void Show(StaticInfoDialogKind kind)
        {
            EnsureNotDisposed();

            if (kind == StaticInfoDialogKind.None)
            {
                throw new ArgumentOutOfRangeException(nameof(kind));
            }

            // Because the state is recorded before ApplyState, a Show before the first Rebind
            // still takes effect once the tree is built.
            _kind = kind;
            _isVisible = true;
            ApplyState();
        }

        public void Hide()
        {
            // Unlike Show and SetLocalization, Hide returns silently after dispose instead of
            // throwing.
            if (_isDisposed)
            {
                return;
            }

            _isVisible = false;
            // Resetting the kind to None hides both content sections and makes ApplyLocalization
            // clear the title.
            _kind = StaticInfoDialogKind.None;
            ApplyState();
        }

        public void SetLocalization(ILocalization localization)
        {
            EnsureNotDisposed();
            _localization = localization
                ?? throw new ArgumentNullException(nameof(localization));

            // Applied immediately. Before Rebind, the null checks in ApplyLocalization skip every
            // label, and ApplyState repeats the work after the tree exists.
            ApplyLocalization();
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            // The callback is unregistered before the tree is removed, so a later reload cannot
            // rebuild a disposed view. Nulling the event drops every subscriber, including the
            // dialog service.
            _appUiRootView.UnregisterReloadCallback(Rebind);
            UnbindVisualTree();
            CloseRequested = null;
        }

        private void Rebind()
        {
            EnsureNotDisposed();
            // Tearing down the previous instance first keeps repeated reloads from leaving two
            // copies in the modal layer or two click handlers on old buttons.
            UnbindVisualTree();

            // Each reload clones a new tree. If a RequireElement lookup below throws, the instance
            // is already in the modal layer, and some element fields may be set while later ones
            // are still null.
            _instanceRoot = _templateFactory.Create(UiAssetId.StaticInfoDialog);
            _appUiRootView.ModalLayer.Add(_instanceRoot);

            _root = RequireElement<VisualElement>(_instanceRoot, RootName);
            _titleLabel = RequireElement<Label>(_root, TitleName);
            _closeButton = RequireElement<Button>(_root, CloseButtonName);
            _controlsContent = RequireElement<VisualElement>(_root, ControlsContentName);
            _creditsContent = RequireElement<VisualElement>(_root, CreditsContentName);
            _creditsMadeByLabel = RequireElement<Label>(_root, "static-info-credits-made-by");
            _creditsLeadRoleLabel = RequireElement<Label>(_root, "static-info-credits-lead-role");
            _creditsLeadNameLabel = RequireElement<Label>(_root, "static-info-credits-lead-name");
            _creditsProgrammingRoleLabel = RequireElement<Label>(_root, "static-info-credits-programming-role");
            _creditsProgrammingNameLabel = RequireElement<Label>(_root, "static-info-credits-programming-name");
            _creditsArtRoleLabel = RequireElement<Label>(_root, "static-info-credits-art-role");
            _creditsArtistOneNameLabel = RequireElement<Label>(_root, "static-info-credits-artist-one-name");
            _creditsArtistTwoNameLabel = RequireElement<Label>(_root, "static-info-credits-artist-two-name");
            _creditsComposerRoleLabel = RequireElement<Label>(_root, "static-info-credits-composer-role");
            _creditsComposerNameLabel = RequireElement<Label>(_root, "static-info-credits-composer-name");
            _movementLabel = RequireElement<Label>(_root, "static-info-control-movement");
            _jumpLabel = RequireElement<Label>(_root, "static-info-control-jump");
            _dashLabel = RequireElement<Label>(_root, "static-info-control-dash");
            _bloodClotLabel = RequireElement<Label>(_root, "static-info-control-blood-clot");
            _bloodFlowLabel = RequireElement<Label>(_root, "static-info-control-blood-flow");
            _interactionLabel = RequireElement<Label>(_root, "static-info-control-interaction");
            _overviewLabel = RequireElement<Label>(_root, "static-info-control-overview");
            _pauseLabel = RequireElement<Label>(_root, "static-info-control-pause");

            // Subscribed only after every lookup has succeeded. UnbindVisualTree removes the
            // handler before the next rebuild or on dispose.
            _closeButton.clicked += OnCloseClicked;
            // Restores the remembered visibility, kind and localized texts on the freshly built
            // tree.
            ApplyState();
        }

        private void ApplyState()
        {
            // Before the first Rebind there is nothing to update; the recorded state is applied
            // when the tree appears.
            if (_instanceRoot == null)
            {
                return;
            }

            // A hidden instance is both undisplayed and set to ignore picking, so it neither
            // renders nor intercepts pointer events meant for elements beneath it.
            _instanceRoot.style.display = _isVisible ? DisplayStyle.Flex : DisplayStyle.None;
            _instanceRoot.pickingMode = _isVisible ? PickingMode.Position : PickingMode.Ignore;
            _root.pickingMode = _isVisible ? PickingMode.Position : PickingMode.Ignore;

            // At most one section is shown. Example: Show(Credits) gives controls None and credits
            // Flex; Hide sets both to None.
            var showControls = _isVisible && _kind == StaticInfoDialogKind.Controls;
            var showCredits = _isVisible && _kind == StaticInfoDialogKind.Credits;
            _controlsContent.style.display = showControls
                ? DisplayStyle.Flex
                : DisplayStyle.None;
            _creditsContent.style.display = showCredits
                ? DisplayStyle.Flex
                : DisplayStyle.None;
            ApplyLocalization();

            if (_isVisible)
            {
                // BringToFront moves the instance to the end of its parent's children, so it draws
                // above other elements in the modal layer.
                _instanceRoot.BringToFront();
            }
        }

        private void ApplyLocalization()
        {
            // Each label is null-checked below, so this works before Rebind and after
            // UnbindVisualTree. Both sections' texts are refreshed regardless of which one is
            // visible.
            if (_localization == null)
            {
                return;
            }

            if (_titleLabel != null)
            {
                // Only the controls kind gets a title text; credits, None and any other kind clear
                // it.
                switch (_kind)
                {
                    case StaticInfoDialogKind.Controls:
                        _titleLabel.text = T("common.controls", "Управление");
                        break;
                    case StaticInfoDialogKind.Credits:
                        _titleLabel.text = string.Empty;
                        break;
                    default:
                        _titleLabel.text = string.Empty;
                        break;
                }
            }

            if (_movementLabel != null)
            {
                _movementLabel.text = T("controls.movement", "Движение");
            }

            if (_jumpLabel != null)
            {
                _jumpLabel.text = T("controls.jump", "Прыжок / двойной прыжок");
            }

            if (_dashLabel != null)
            {
                _dashLabel.text = T("controls.dash", "Рывок");
            }

            if (_bloodClotLabel != null)
            {
                _bloodClotLabel.text = T("controls.blood_clot", "Сгусток крови");
            }

            if (_bloodFlowLabel != null)
            {
                _bloodFlowLabel.text = T("controls.blood_flow", "Поток крови");
            }

            if (_interactionLabel != null)
            {
                _interactionLabel.text = T("controls.interaction", "Взаимодействие");
            }

            if (_overviewLabel != null)
            {
                _overviewLabel.text = T("controls.run_overview", "Обзор забега");
            }

            if (_pauseLabel != null)
            {
                _pauseLabel.text = T("controls.pause_close", "Пауза / закрыть");
            }

            if (_creditsMadeByLabel != null)
            {
                _creditsMadeByLabel.text = T("credits.made_by", "Made by Example Studio");
            }

            if (_creditsLeadRoleLabel != null)
            {
                _creditsLeadRoleLabel.text = T("credits.project_lead.role", "Руководитель проекта");
            }

            if (_creditsLeadNameLabel != null)
            {
                _creditsLeadNameLabel.text = T("credits.project_lead.name", "Игорь Лебедев «Northwind»");
            }

            if (_creditsProgrammingRoleLabel != null)
            {
                _creditsProgrammingRoleLabel.text = T("credits.programming.role", "Программирование");
            }

            if (_creditsProgrammingNameLabel != null)
            {
                _creditsProgrammingNameLabel.text = T("credits.programming.name", "Олег Соколов «Pixel»");
            }

            if (_creditsArtRoleLabel != null)
            {
                _creditsArtRoleLabel.text = T("credits.art.role", "Художники");
            }

            if (_creditsArtistOneNameLabel != null)
            {
                _creditsArtistOneNameLabel.text = T("credits.art.artist_one", "—");
            }

            if (_creditsArtistTwoNameLabel != null)
            {
                _creditsArtistTwoNameLabel.text = T("credits.art.artist_two", "—");
            }

            if (_creditsComposerRoleLabel != null)
            {
                _creditsComposerRoleLabel.text = T("credits.composer.role", "Композитор");
            }

            if (_creditsComposerNameLabel != null)
            {
                _creditsComposerNameLabel.text = T("credits.composer.name", "—");
            }
        }

        private string T(string key, string fallback)
        {
            // Looks the key up in the "UI" table. Both a missing localization and a null result
            // from Get fall back to the given text.
            return _localization?.Get("UI", key, fallback) ?? fallback;
        }

        private void OnCloseClicked()
        {
            // Clicks while hidden are ignored, so a hidden instance never raises CloseRequested.
            if (!_isVisible)
            {
                return;
            }

            CloseRequested?.Invoke();
        }

        private void UnbindVisualTree()
        {
            // The click handler is removed before the button reference is dropped. The instance is
            // then detached from its parent, while _kind and _isVisible are kept for the next
            // Rebind.
            if (_closeButton != null)
            {
                _closeButton.clicked -= OnCloseClicked;
            }

            _instanceRoot?.RemoveFromHierarchy();
            _instanceRoot = null;
            _root = null;
            _controlsContent = null;
            _creditsContent = null;
            _titleLabel = null;
            _creditsBodyLabel = null;
            _closeButton = null;
            _movementLabel = null;
            _jumpLabel = null;
            _dashLabel = null;
            _bloodClotLabel = null;
            _bloodFlowLabel = null;
            _interactionLabel = null;
            _overviewLabel = null;
            _creditsMadeByLabel = null;
            _creditsLeadRoleLabel = null;
            _creditsLeadNameLabel = null;
            _creditsProgrammingRoleLabel = null;
            _creditsProgrammingNameLabel = null;
            _creditsArtRoleLabel = null;
            _creditsArtistOneNameLabel = null;
            _creditsArtistTwoNameLabel = null;
            _creditsComposerRoleLabel = null;
            _creditsComposerNameLabel = null;
            _pauseLabel = null;
        }

        private static TElement RequireElement<TElement>(
            VisualElement root,
            string elementName)
            where TElement : VisualElement
        {
            // Q returns the first descendant with this name and type, or null. A missing element
            // fails with the name and expected type in the message.
            var element = root.Q<TElement>(elementName);
            if (element != null)
            {
                return element;
            }

            throw new InvalidOperationException(
                "Static Info UXML не содержит обязательный элемент '" +
                elementName + "' типа " + typeof(TElement).Name + ".");
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(StaticInfoDialogView));
            }
        }
    }
}
