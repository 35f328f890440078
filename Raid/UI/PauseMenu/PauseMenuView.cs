/*
 * Builds the pause menu from its template onto the app root's modal layer each time the root
 * reloads, finds the required title and buttons by name and wires the button clicks. Show and Hide
 * only flip a visibility flag, and ApplyState pushes it onto the tree when one exists, so calls
 * made before the first reload take effect once Rebind runs. Localization works the same way: a
 * stored ILocalization is applied again on every rebind. Clicks become ResumeRequested or
 * RestartRequested only while the menu is meant to be visible.
 */
using System;
using Raid.Application.Localization;
using Raid.UI.Assets;
using Raid.UI.Localization;
using Raid.UI.Shell;
using Raid.UI.Templates;
using UnityEngine.UIElements;

namespace Raid.UI.PauseMenu
{
    /// <summary>
    /// Presentation-only pause menu on the modal layer: a title and the Resume and Restart buttons.
    /// It raises requests only; pausing and the run are the controller's.
    /// </summary>
    public sealed class PauseMenuView : IUiLocalizationTarget, IDisposable
    {
        private const string RootName = "pause-menu";
        private const string TitleName = "pause-menu-title";
        private const string ResumeButtonName = "pause-menu-resume";
        private const string RestartButtonName = "pause-menu-restart";

        private readonly AppUiRootView _appUiRootView;
        private readonly IUiTemplateFactory _templateFactory;

        /// <summary>
        /// _instanceRoot is the template instance added to the modal layer, and _root is the named
        /// pause-menu element inside it; both are null while no tree is bound.
        /// </summary>
        private VisualElement _instanceRoot;
        private VisualElement _root;
        private Label _titleLabel;
        private Button _resumeButton;
        private Button _restartButton;
        private ILocalization _localization;
        private bool _isVisible;
        private bool _isDisposed;

        public PauseMenuView(AppUiRootView appUiRootView, IUiTemplateFactory templateFactory)
        {
            _appUiRootView = appUiRootView ?? throw new ArgumentNullException(nameof(appUiRootView));
            _templateFactory = templateFactory ?? throw new ArgumentNullException(nameof(templateFactory));

            // The tree is built only on reload; until then Show and Hide only record state.
            _appUiRootView.RegisterReloadCallback(Rebind);
        }

        public event Action ResumeRequested;

        public event Action RestartRequested;

        public void Show()
        {
            EnsureNotDisposed();
            _isVisible = true;
            ApplyState();
        }

        /// <summary>
        /// Does nothing after Dispose, so teardown may call it without checking.
        /// </summary>
        public void Hide()
        {
            if (_isDisposed)
            {
                return;
            }

            _isVisible = false;
            ApplyState();
        }

        public void SetLocalization(ILocalization localization)
        {
            EnsureNotDisposed();
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            ApplyLocalization();
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            // Unregistering first keeps a later reload from calling Rebind, which would throw once
            // the view is disposed.
            _appUiRootView.UnregisterReloadCallback(Rebind);
            UnbindVisualTree();
            ResumeRequested = null;
            RestartRequested = null;
        }

        private void Rebind()
        {
            EnsureNotDisposed();
            // Removes the previous instance and its click handlers, so repeated reloads leave one
            // menu and one subscription per button.
            UnbindVisualTree();

            _instanceRoot = _templateFactory.Create(UiAssetId.PauseMenu);
            _appUiRootView.ModalLayer.Add(_instanceRoot);
            _root = RequireElement<VisualElement>(_instanceRoot, RootName);
            _titleLabel = RequireElement<Label>(_root, TitleName);
            _resumeButton = RequireElement<Button>(_root, ResumeButtonName);
            _restartButton = RequireElement<Button>(_root, RestartButtonName);
            _resumeButton.clicked += OnResumeClicked;
            _restartButton.clicked += OnRestartClicked;
            // The fresh tree carries none of the earlier text or visibility, so both are reapplied
            // from the stored state.
            ApplyLocalization();
            ApplyState();
        }

        private void ApplyState()
        {
            if (_instanceRoot == null)
            {
                return;
            }

            _instanceRoot.style.display = _isVisible ? DisplayStyle.Flex : DisplayStyle.None;
            // A hidden menu must not swallow clicks on the modal layer.
            _instanceRoot.pickingMode = _isVisible ? PickingMode.Position : PickingMode.Ignore;
            _root.pickingMode = _isVisible ? PickingMode.Position : PickingMode.Ignore;
            if (_isVisible)
            {
                // Moves the instance above its siblings on the modal layer so the menu is drawn
                // over other modal content.
                _instanceRoot.BringToFront();
            }
        }

        private void ApplyLocalization()
        {
            // A null label means no tree is bound yet; Rebind calls this again once one is.
            if (_localization == null || _titleLabel == null)
            {
                return;
            }

            _titleLabel.text = T("pause.title", "Пауза");
            _resumeButton.text = T("pause.resume", "Продолжить");
            _restartButton.text = T("pause.restart", "Перезапустить");
        }

        private string T(string key, string fallback)
        {
            // Looks the key up in the UI table; a null answer also falls back to the built-in
            // text.
            return _localization.Get("UI", key, fallback) ?? fallback;
        }

        private void OnResumeClicked()
        {
            // A click that reaches a hidden menu raises nothing.
            if (_isVisible)
            {
                ResumeRequested?.Invoke();
            }
        }

        private void OnRestartClicked()
        {
            if (_isVisible)
            {
                RestartRequested?.Invoke();
            }
        }

        private void UnbindVisualTree()
        {
            if (_resumeButton != null)
            {
                _resumeButton.clicked -= OnResumeClicked;
            }

            if (_restartButton != null)
            {
                _restartButton.clicked -= OnRestartClicked;
            }

            // Detaches the instance from the modal layer; the fields are then cleared so
            // ApplyState and ApplyLocalization return early until the next Rebind.
            _instanceRoot?.RemoveFromHierarchy();
            _instanceRoot = null;
            _root = null;
            _titleLabel = null;
            _resumeButton = null;
            _restartButton = null;
        }

        private static TElement RequireElement<TElement>(VisualElement root, string elementName)
            where TElement : VisualElement
        {
            // A missing or wrongly typed element fails Rebind with the element name and the
            // expected type instead of leaving a null field.
            return root.Q<TElement>(elementName) ?? throw new InvalidOperationException(
                "Pause Menu UXML не содержит обязательный элемент '" + elementName + "' типа " +
                typeof(TElement).Name + ".");
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(PauseMenuView));
            }
        }
    }
}
