/*
 * Adds shared hover and press styling, plus hover and click audio cues, to buttons in the screen,
 * modal, notification and transition layers of the UI root. After Initialize, each root reload
 * drops all bindings, binds the buttons present at that moment and schedules one more pass on the
 * next scheduler tick for buttons added later. Each bound button gets one ButtonBinding, tracked
 * by button so repeated passes do not bind it twice. Disposing a binding removes its callbacks and
 * classes.
 */
using System;
using System.Collections.Generic;
using Raid.Application.Audio;
using Raid.UI.Shell;
using UnityEngine.UIElements;

namespace Raid.UI.Feedback
{
    /// <summary>
    /// Добавляет общий UI-feedback для Button во всех application UI layers.
    /// Сервис не создаёт игровой runtime и не зависит от внутреннего устройства MonoBehaviour.
    /// </summary>
    public sealed class UiButtonFeedbackService : IDisposable
    {
        /// <summary>
        /// A button that carries this class on itself is never bound, so it gets no feedback styles
        /// or sounds.
        /// </summary>
        public const string IgnoreClass = "raid-ui-feedback-ignore";

        private const string BaseClass = "raid-ui-button-feedback";
        private const string HoverClass = "raid-ui-button-feedback--hover";
        private const string PressedClass = "raid-ui-button-feedback--pressed";

        private readonly AppUiRootView _appUiRootView;
        private readonly IAudioCuePlayer _audioCuePlayer;
        /// <summary>
        /// Keyed by button so a second pass over the same tree skips buttons that are already
        /// bound.
        /// </summary>
        private readonly Dictionary<Button, ButtonBinding> _bindings = new Dictionary<Button, ButtonBinding>();

        /// <summary>
        /// The one-shot deferred pass from the last reload; it is paused on the next reload and on
        /// Dispose.
        /// </summary>
        private IVisualElementScheduledItem _scheduledRebind;
        private bool _isInitialized;
        private bool _isDisposed;

        public UiButtonFeedbackService(AppUiRootView appUiRootView, IAudioCuePlayer audioCuePlayer)
        {
            _appUiRootView = appUiRootView ?? throw new ArgumentNullException(nameof(appUiRootView));
            _audioCuePlayer = audioCuePlayer ?? throw new ArgumentNullException(nameof(audioCuePlayer));
        }

        public void Initialize()
        {
            EnsureNotDisposed();

            if (_isInitialized)
            {
                return;
            }

            // Feedback starts only when the root invokes the reload callback; until then no
            // buttons are bound.
            _isInitialized = true;
            _appUiRootView.RegisterReloadCallback(OnUiReload);
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            if (_isInitialized)
            {
                _appUiRootView.UnregisterReloadCallback(OnUiReload);
            }

            // Pausing stops a pending deferred pass from binding buttons after disposal.
            _scheduledRebind?.Pause();
            _scheduledRebind = null;

            UnbindButtons();
        }

        private void OnUiReload()
        {
            if (_isDisposed)
            {
                return;
            }

            // Pauses any deferred pass left from a previous reload and discards old bindings,
            // whose buttons may belong to the replaced tree.
            _scheduledRebind?.Pause();
            UnbindButtons();
            BindCurrentButtons();

            // The second pass, after a zero delay, catches buttons that appear after this
            // callback, such as those added by other reload callbacks. Buttons bound by the first
            // pass are skipped.
            _scheduledRebind = _appUiRootView.ScreenLayer.schedule.Execute(BindCurrentButtons);
            _scheduledRebind.ExecuteLater(0);
        }

        private void BindCurrentButtons()
        {
            // The deferred pass may run while the root is not bound; it then does nothing.
            if (_isDisposed || !_appUiRootView.IsBound)
            {
                return;
            }

            BindLayer(_appUiRootView.ScreenLayer);
            BindLayer(_appUiRootView.ModalLayer);
            BindLayer(_appUiRootView.NotificationLayer);
            BindLayer(_appUiRootView.TransitionLayer);
        }

        private void BindLayer(VisualElement layer)
        {
            // Collects every descendant button of the layer into a list before binding.
            List<Button> buttons = layer.Query<Button>().ToList();

            for (int buttonIndex = 0; buttonIndex < buttons.Count; buttonIndex++)
            {
                Button button = buttons[buttonIndex];

                // Only the button's own classes are checked, so the ignore class on a parent does
                // not exclude the parent's buttons.
                if (button == null
                    || button.ClassListContains(IgnoreClass)
                    || _bindings.ContainsKey(button))
                {
                    continue;
                }

                ButtonBinding binding = new ButtonBinding(
                    button,
                    _audioCuePlayer,
                    BaseClass,
                    HoverClass,
                    PressedClass);

                _bindings.Add(button, binding);
            }
        }

        private void UnbindButtons()
        {
            // Disposing a binding does not change the dictionary, so the dictionary can be cleared
            // after the loop.
            foreach (KeyValuePair<Button, ButtonBinding> pair in _bindings)
            {
                pair.Value.Dispose();
            }

            _bindings.Clear();
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(UiButtonFeedbackService));
            }
        }

        /// <summary>
        /// Holds the callbacks for one button and the class names it toggles.
        /// </summary>
        private sealed class ButtonBinding : IDisposable
        {
            private readonly Button _button;
            private readonly IAudioCuePlayer _audioCuePlayer;
            private readonly string _baseClass;
            private readonly string _hoverClass;
            private readonly string _pressedClass;

            private bool _isDisposed;

            public ButtonBinding(
                Button button,
                IAudioCuePlayer audioCuePlayer,
                string baseClass,
                string hoverClass,
                string pressedClass)
            {
                _button = button ?? throw new ArgumentNullException(nameof(button));
                _audioCuePlayer = audioCuePlayer ?? throw new ArgumentNullException(nameof(audioCuePlayer));
                _baseClass = baseClass;
                _hoverClass = hoverClass;
                _pressedClass = pressedClass;

                // The base class stays on the button for the whole binding; the hover and pressed
                // classes come and go with pointer events.
                _button.AddToClassList(_baseClass);
                _button.RegisterCallback<PointerEnterEvent>(OnPointerEnter);
                _button.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
                _button.RegisterCallback<PointerDownEvent>(OnPointerDown);
                _button.RegisterCallback<PointerUpEvent>(OnPointerUp);
                _button.RegisterCallback<PointerCancelEvent>(OnPointerCancel);
                _button.RegisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
                _button.clicked += OnClick;
            }

            public void Dispose()
            {
                if (_isDisposed)
                {
                    return;
                }

                _isDisposed = true;

                _button.UnregisterCallback<PointerEnterEvent>(OnPointerEnter);
                _button.UnregisterCallback<PointerLeaveEvent>(OnPointerLeave);
                _button.UnregisterCallback<PointerDownEvent>(OnPointerDown);
                _button.UnregisterCallback<PointerUpEvent>(OnPointerUp);
                _button.UnregisterCallback<PointerCancelEvent>(OnPointerCancel);
                _button.UnregisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
                _button.clicked -= OnClick;

                // Removing all three classes returns the button to its unstyled look when bindings
                // are rebuilt or the service is disposed.
                _button.RemoveFromClassList(_baseClass);
                _button.RemoveFromClassList(_hoverClass);
                _button.RemoveFromClassList(_pressedClass);
            }

            private void OnPointerEnter(PointerEnterEvent pointerEvent)
            {
                // Only enter events aimed at the button itself count, and only while the button is
                // enabled in its hierarchy, so a disabled button neither highlights nor plays the
                // hover cue.
                if (pointerEvent.target != _button || !CanInteract)
                {
                    return;
                }

                _button.AddToClassList(_hoverClass);
                _audioCuePlayer.Play(AudioCueId.UiHover);
            }

            private void OnPointerLeave(PointerLeaveEvent pointerEvent)
            {
                if (pointerEvent.target != _button)
                {
                    return;
                }

                ClearPointerState();
            }

            private void OnPointerDown(PointerDownEvent pointerEvent)
            {
                // Only the left mouse button sets the pressed class, and only while interaction is
                // possible.
                if (!CanInteract || pointerEvent.button != (int)MouseButton.LeftMouse)
                {
                    return;
                }

                _button.AddToClassList(_pressedClass);
            }

            private void OnPointerUp(PointerUpEvent pointerEvent)
            {
                // The pressed class is cleared on release, cancel and loss of capture, whatever
                // the button or enabled state, so it cannot stay on after the press ends.
                _button.RemoveFromClassList(_pressedClass);
            }

            private void OnPointerCancel(PointerCancelEvent pointerEvent)
            {
                _button.RemoveFromClassList(_pressedClass);
            }

            private void OnPointerCaptureOut(PointerCaptureOutEvent pointerEvent)
            {
                _button.RemoveFromClassList(_pressedClass);
            }

            private void OnClick()
            {
                // Plays the click cue only while the binding is live.
                if (_isDisposed)
                {
                    return;
                }

                _audioCuePlayer.Play(AudioCueId.UiClick);
            }

            /// <summary>
            /// enabledInHierarchy is false when the button or any ancestor is disabled, as with the
            /// confirm dialog buttons after a decision.
            /// </summary>
            private bool CanInteract => !_isDisposed && _button.enabledInHierarchy;

            /// <summary>
            /// Leaving the button clears both hover and pressed, so dragging off a pressed button
            /// removes the pressed look.
            /// </summary>
            private void ClearPointerState()
            {
                _button.RemoveFromClassList(_hoverClass);
                _button.RemoveFromClassList(_pressedClass);
            }
        }
    }
}
