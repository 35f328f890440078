/*
 * Shows one confirm dialog at a time inside the modal layer of the shared UI root and turns its
 * two buttons into Accepted and Rejected events. Show, Hide and SetInteractionEnabled only update
 * fields. ApplyState and ApplyInteractionState copy those fields onto the visual tree whenever a
 * tree exists. Rebind runs as the root's reload callback: it builds a fresh template instance,
 * looks up the required elements and reapplies the stored state, so a dialog opened before or
 * during a reload reappears with the same text. A submitted flag lets only the first click after
 * each Show raise an event.
 */
using System;
using Raid.UI.Assets;
using Raid.UI.Shell;
using Raid.UI.Templates;
using UnityEngine.UIElements;

namespace Raid.UI.Confirm
{
    /// <summary>
    /// Визуальный Confirm Dialog на общем главном UIDocument.
    /// Отвечает только за UXML/события UI, без game-мутаций и логики других feature modules.
    /// </summary>
    public sealed class UiConfirmDialogView : IUiConfirmDialogView
    {
        /// <summary>
        /// The element names below must exist in the ConfirmDialog template; RequireElement throws
        /// InvalidOperationException for the first one that is missing or has another type.
        /// </summary>
        private const string DialogName = "confirm-dialog";
        private const string TitleName = "confirm-dialog-title";
        private const string MessageName = "confirm-dialog-message";
        private const string AcceptButtonName = "confirm-dialog-accept";
        private const string RejectButtonName = "confirm-dialog-reject";
        private const string DestructiveClass = "confirm-dialog__button--destructive";

        private readonly AppUiRootView _appUiRootView;
        private readonly IUiTemplateFactory _templateFactory;

        /// <summary>
        /// These tree references are null until Rebind runs and again after UnbindVisualTree, so
        /// every UI write checks for null or skips the work.
        /// </summary>
        private VisualElement _instanceRoot;
        private VisualElement _dialog;
        private Label _titleLabel;
        private Label _messageLabel;
        private Button _acceptButton;
        private Button _rejectButton;

        /// <summary>
        /// Logical state is kept apart from the tree, so it survives Rebind and is copied onto the
        /// new elements by ApplyState.
        /// </summary>
        private UiConfirmRequest _request;
        private bool _isVisible;
        private bool _isInteractionEnabled;
        /// <summary>
        /// Set by the first accepted click and cleared by Show and Hide. While it is set, both
        /// buttons stay disabled and further clicks are ignored.
        /// </summary>
        private bool _isDecisionSubmitted;
        private bool _isDisposed;

        public UiConfirmDialogView(AppUiRootView appUiRootView, IUiTemplateFactory templateFactory)
        {
            _appUiRootView = appUiRootView ?? throw new ArgumentNullException(nameof(appUiRootView));
            _templateFactory = templateFactory ?? throw new ArgumentNullException(nameof(templateFactory));

            // Rebind is only reached through this callback, so no elements exist until the root
            // invokes it.
            _appUiRootView.RegisterReloadCallback(Rebind);
        }

        public event Action Accepted;

        public event Action Rejected;

        public void Show(UiConfirmRequest request)
        {
            EnsureNotDisposed();

            if (!request.IsInitialized)
            {
                throw new ArgumentException("Запрос Confirm Dialog должен быть инициализирован.", nameof(request));
            }

            // If the tree is not bound yet, ApplyState returns early and these values are shown on
            // the next Rebind.
            _request = request;
            _isVisible = true;
            _isInteractionEnabled = true;
            _isDecisionSubmitted = false;
            ApplyState();
        }

        public void Hide()
        {
            if (_isDisposed)
            {
                return;
            }

            _isVisible = false;
            _isInteractionEnabled = false;
            _isDecisionSubmitted = false;
            // default(UiConfirmRequest) has null strings and IsInitialized false; it is not
            // rendered because ApplyState stops at the hidden branch.
            _request = default;
            ApplyState();
        }

        public void SetInteractionEnabled(bool isEnabled)
        {
            EnsureNotDisposed();
            _isInteractionEnabled = isEnabled;
            ApplyInteractionState();
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _appUiRootView.UnregisterReloadCallback(Rebind);
            UnbindVisualTree();
            // Clearing the events drops every subscriber, so owners need not unsubscribe after
            // disposal.
            Accepted = null;
            Rejected = null;
        }

        private void Rebind()
        {
            EnsureNotDisposed();
            // Removes the previous instance and its click handlers first, so repeated reloads
            // leave one instance and one handler per button.
            UnbindVisualTree();

            _instanceRoot = _templateFactory.Create(UiAssetId.ConfirmDialog);

            if (_instanceRoot == null)
            {
                throw new InvalidOperationException("IUiTemplateFactory вернул пустой экземпляр Confirm Dialog.");
            }

            _appUiRootView.ModalLayer.Add(_instanceRoot);

            // The title, message and buttons are searched under the dialog element, not the whole
            // instance.
            _dialog = RequireElement<VisualElement>(_instanceRoot, DialogName);
            _titleLabel = RequireElement<Label>(_dialog, TitleName);
            _messageLabel = RequireElement<Label>(_dialog, MessageName);
            _acceptButton = RequireElement<Button>(_dialog, AcceptButtonName);
            _rejectButton = RequireElement<Button>(_dialog, RejectButtonName);

            _acceptButton.clicked += OnAcceptClicked;
            _rejectButton.clicked += OnRejectClicked;
            ApplyState();
        }

        private void UnbindVisualTree()
        {
            if (_acceptButton != null)
            {
                _acceptButton.clicked -= OnAcceptClicked;
            }

            if (_rejectButton != null)
            {
                _rejectButton.clicked -= OnRejectClicked;
            }

            _instanceRoot?.RemoveFromHierarchy();

            _instanceRoot = null;
            _dialog = null;
            _titleLabel = null;
            _messageLabel = null;
            _acceptButton = null;
            _rejectButton = null;
        }

        private void ApplyState()
        {
            if (_instanceRoot == null)
            {
                return;
            }

            // When hidden, the instance is not displayed and ignores pointer picking, so it does
            // not block clicks on the rest of the modal layer.
            _instanceRoot.style.display = _isVisible ? DisplayStyle.Flex : DisplayStyle.None;
            _instanceRoot.pickingMode = _isVisible ? PickingMode.Position : PickingMode.Ignore;
            _dialog.pickingMode = _isVisible ? PickingMode.Position : PickingMode.Ignore;

            if (!_isVisible)
            {
                ApplyInteractionState();
                return;
            }

            // A null, empty or whitespace title hides the title label instead of leaving an empty
            // gap; for example, Title "" sets the label's display to None.
            bool hasTitle = !string.IsNullOrWhiteSpace(_request.Title);
            _titleLabel.text = hasTitle ? _request.Title : string.Empty;
            _titleLabel.style.display = hasTitle ? DisplayStyle.Flex : DisplayStyle.None;
            _messageLabel.text = _request.Message;
            _acceptButton.text = _request.AcceptText;
            _rejectButton.text = _request.RejectText;
            // The destructive class is toggled on every show, so a non-destructive request that
            // follows a destructive one clears the style.
            _acceptButton.EnableInClassList(DestructiveClass, _request.IsDestructive);
            ApplyInteractionState();
            // Moves the instance to the last position among its siblings so it draws above other
            // modal-layer content.
            _instanceRoot.BringToFront();
        }

        private void ApplyInteractionState()
        {
            // Buttons are enabled only when all three hold: the dialog is visible, the owner
            // allows interaction, and no decision has been submitted. The null checks let
            // SetInteractionEnabled run before Rebind.
            bool isEnabled = _isVisible && _isInteractionEnabled && !_isDecisionSubmitted;
            _acceptButton?.SetEnabled(isEnabled);
            _rejectButton?.SetEnabled(isEnabled);
        }

        private void OnAcceptClicked()
        {
            // A second click after a decision, or any click while hidden or disabled, returns here
            // without raising an event.
            if (!TrySubmitDecision())
            {
                return;
            }

            Accepted?.Invoke();
        }

        private void OnRejectClicked()
        {
            if (!TrySubmitDecision())
            {
                return;
            }

            Rejected?.Invoke();
        }

        private bool TrySubmitDecision()
        {
            if (!_isVisible || !_isInteractionEnabled || _isDecisionSubmitted)
            {
                return false;
            }

            // Disables both buttons at once so a quick second click on either button cannot
            // produce a second decision.
            _isDecisionSubmitted = true;
            ApplyInteractionState();
            return true;
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(UiConfirmDialogView));
            }
        }

        private static TElement RequireElement<TElement>(VisualElement root, string elementName)
            where TElement : VisualElement
        {
            // Q returns the first descendant with this name and type, or null; null is turned into
            // a descriptive exception.
            TElement element = root.Q<TElement>(elementName);

            if (element != null)
            {
                return element;
            }

            throw new InvalidOperationException(
                $"Confirm Dialog UXML не содержит обязательный элемент '{elementName}' типа {typeof(TElement).Name}.");
        }
    }
}
