/*
 * Presents one meta-progression card node built from a UI template and turns pointer input into
 * requests. For a locked card that can be unlocked, a left-button press captures the pointer and
 * Tick raises progress from 0 to 1 over two seconds. UnlockRequested then fires, and the view
 * waits until the owner calls either ApplyState with an unlocked state or RejectUnlock. Clicking
 * an unlocked card raises ToggleRequested. State shows through USS classes on the node and shader
 * values sent to the icon's material. Bind must come before ApplyState, and input and Tick have no
 * effect until a state is applied.
 */
namespace Raid.UI.MetaProgression
{
    using System;
    using Raid.Core.MetaProgression;
    using Raid.UI.Shell;
    using UnityEngine;
    using UnityEngine.UIElements;

    public sealed class MetaCardNodeView : IDisposable
    {
        private const string NodeName = "meta-card-node";
        private const string ButtonName = "meta-card-node-button";
        private const string IconName = "meta-card-node-icon";
        private const string TierName = "meta-card-node-tier";
        private const string HoveredClass = "meta-card-node--hovered";
        private const string HoldingClass = "meta-card-node--holding";
        private const string LockedClass = "meta-card-node--locked";
        private const string ActiveClass = "meta-card-node--active";
        private const string UnlockUnavailableClass =
            "meta-card-node--unlock-unavailable";
        private const string UnlockBounceClass = "meta-card-node--unlock-bounce";
        private const string AttentionClass = "meta-card-node--attention";
        private const string RejectLeftClass = "meta-card-node--reject-left";
        private const string RejectRightClass = "meta-card-node--reject-right";
        private const float UnlockHoldDurationSeconds = 2f;
        private const float UnlockReturnDurationSeconds = 0.42f;
        private const float UnlockFlashDurationSeconds = 0.42f;

        private readonly VisualElement _instanceRoot;
        private readonly VisualElement _node;
        private readonly Button _button;
        private readonly Image _icon;
        private readonly Label _tier;
        private readonly MetaCardNodeMaterial _material;
        /// <summary>
        /// -1 means this view holds no pointer capture. ReleasePointerCapture and the up and
        /// capture-out handlers compare against this value.
        /// </summary>
        private int _capturedPointerId = -1;
        private MetaCardId _cardId;
        private MetaCardNodeViewState _state;
        private float _unlockProgress;
        /// <summary>
        /// Shader flash value. It is set to 1 when an unlock is committed and decays to 0 in Tick.
        /// </summary>
        private float _unlockFlash;
        private bool _hasState;
        private bool _isInteractionEnabled;
        private bool _isHolding;
        /// <summary>
        /// True from hold completion until the owner answers. While it is set, presses are ignored
        /// and progress stays at 1 instead of decaying.
        /// </summary>
        private bool _isAwaitingUnlockCommit;
        private bool _isDisposed;

        public MetaCardNodeView(VisualElement instanceRoot, Material sourceMaterial)
        {
            _instanceRoot = instanceRoot
                ?? throw new ArgumentNullException(nameof(instanceRoot));
            _node = RequireElement<VisualElement>(_instanceRoot, NodeName);
            _button = RequireElement<Button>(_instanceRoot, ButtonName);
            _icon = RequireElement<Image>(_instanceRoot, IconName);
            _tier = RequireElement<Label>(_instanceRoot, TierName);
            // The material targets the icon element, not the node, so shader values affect only
            // the icon.
            _material = new MetaCardNodeMaterial(_icon, sourceMaterial);

            _button.RegisterCallback<PointerEnterEvent>(OnPointerEnter);
            _button.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
            // Registered for the trickle-down phase, so these handlers also run when a child of
            // the button is the event target.
            _button.RegisterCallback<PointerDownEvent>(
                OnPointerDown,
                TrickleDown.TrickleDown);
            _button.RegisterCallback<PointerUpEvent>(
                OnPointerUp,
                TrickleDown.TrickleDown);
            _button.RegisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
            _button.clicked += OnClicked;
            _isInteractionEnabled = true;
        }

        public event Action CloseRequested;
        public event Action<MetaCardNodeView> HoverStarted;
        public event Action<MetaCardNodeView> HoverEnded;
        public event Action<MetaCardId> UnlockRequested;
        public event Action<MetaCardId> ToggleRequested;

        public MetaCardId CardId => _cardId;
        public VisualElement TooltipAnchor => _button;
        public bool IsUnlocked => _hasState && _state.IsUnlocked;

        public void Bind(MetaCardId cardId, int tier, Sprite icon)
        {
            EnsureNotDisposed();

            // An uninitialized id is rejected because ApplyState checks every incoming state
            // against this id.
            if (!cardId.IsInitialized)
            {
                throw new ArgumentException(
                    "Meta Card Id должен быть инициализирован.",
                    nameof(cardId));
            }

            _cardId = cardId;
            _tier.text = FormatTier(tier);
            _icon.sprite = icon;
            // Hides the icon element when no sprite is given, instead of leaving an empty image.
            _icon.style.display = icon != null ? DisplayStyle.Flex : DisplayStyle.None;

            // FNV-1a over the id's characters gives a stable value, so the same card always gets
            // the same shader offset and different ids usually get different ones.
            uint hash = 2166136261;

            foreach (char character in cardId.Value)
            {
                hash ^= character;
                hash *= 16777619;
            }

            // A second value is derived from the first by a multiply and add, so the x and y axes
            // read different bit patterns.
            uint secondHash = (hash * 2246822519) + 3266489917;
            // The low 16 bits map to 0..1. For example, 32767 gives about 0.5, and the offset
            // below becomes 0.35 + 0.5 × 6.5 ≈ 3.6. Each axis lands in 0.35..6.85.
            float x = (hash & 65535) / 65535f;
            float y = (secondHash & 65535) / 65535f;

            _material.SetFlowOffset(
                new Vector2(0.35f + (x * 6.5f), 0.35f + (y * 6.5f)));
        }

        public void ApplyState(MetaCardNodeViewState state)
        {
            EnsureNotDisposed();

            if (state.Id != _cardId)
            {
                throw new ArgumentException(
                    "Переданное состояние относится к другой Meta-карточке.",
                    nameof(state));
            }

            // Read before the overwrite, so the commit flash plays only on a change from locked to
            // unlocked. If the first state applied is already unlocked, that also counts as a
            // change.
            bool wasUnlocked = _hasState && _state.IsUnlocked;
            _state = state;
            _hasState = true;

            if (state.IsUnlocked)
            {
                // An unlocked state ends any hold or pending commit and resets progress, so no
                // hold visuals remain.
                _isHolding = false;
                _isAwaitingUnlockCommit = false;
                _unlockProgress = 0f;
                _node.RemoveFromClassList(HoldingClass);

                if (!wasUnlocked)
                {
                    PlayUnlockCommittedVisual();
                }
            }

            ApplyVisualState();
        }

        public void RejectUnlock()
        {
            EnsureNotDisposed();
            // Clearing the pending flag lets Tick decay progress back to 0 over up to 0.42 s, and
            // lets new presses start a hold.
            _isAwaitingUnlockCommit = false;
            CancelHold();
        }

        public void PlayRejectMotion()
        {
            EnsureNotDisposed();
            CancelHold();
            // The shake alternates left, right, left and right classes at 0, 55, 110 and 165 ms,
            // then clears them at 220 ms. Old reject classes are removed first, so each call
            // starts from left.
            ClearRejectClasses();
            _node.AddToClassList(RejectLeftClass);
            _node.schedule.Execute(() =>
            {
                // Scheduled items can run after Dispose, so each one checks the flag before
                // touching the node.
                if (_isDisposed)
                {
                    return;
                }

                _node.RemoveFromClassList(RejectLeftClass);
                _node.AddToClassList(RejectRightClass);
            })
                .StartingIn(55);
            _node.schedule.Execute(() =>
            {
                if (_isDisposed)
                {
                    return;
                }

                _node.RemoveFromClassList(RejectRightClass);
                _node.AddToClassList(RejectLeftClass);
            })
                .StartingIn(110);
            _node.schedule.Execute(() =>
            {
                if (_isDisposed)
                {
                    return;
                }

                _node.RemoveFromClassList(RejectLeftClass);
                _node.AddToClassList(RejectRightClass);
            })
                .StartingIn(165);
            _node.schedule.Execute(() =>
            {
                if (_isDisposed)
                {
                    return;
                }

                ClearRejectClasses();
            })
                .StartingIn(220);
        }

        public void PlayAttentionPulse()
        {
            EnsureNotDisposed();
            // Removed, then added again, so the class is present whatever an earlier pulse left
            // behind. A scheduled item removes it after 240 ms.
            _node.RemoveFromClassList(AttentionClass);
            _node.AddToClassList(AttentionClass);

            _node.schedule.Execute(() =>
            {
                if (_isDisposed)
                {
                    return;
                }

                _node.RemoveFromClassList(AttentionClass);
            })
                .StartingIn(240);
        }

        public void SetInteractionEnabled(bool isEnabled)
        {
            EnsureNotDisposed();
            _isInteractionEnabled = isEnabled;

            // Disabling drops hover and cancels any hold. A pending unlock commit is left as it
            // is.
            if (!isEnabled)
            {
                _node.RemoveFromClassList(HoveredClass);
                CancelHold();
            }
        }

        public void Tick(UiTickContext context)
        {
            if (_isDisposed || !_hasState)
            {
                return;
            }

            // Negative deltas count as zero, so progress never moves the wrong way. Unscaled time
            // keeps the hold running while game time is paused or slowed.
            float deltaTime = Mathf.Max(0f, context.UnscaledDeltaTime);

            if (_isHolding)
            {
                // Progress rises at 0.5 per second; for example, a 0.016 s frame adds 0.008, so a
                // full hold takes 2 s.
                _unlockProgress = Mathf.MoveTowards(
                    _unlockProgress,
                    1f,
                    deltaTime / UnlockHoldDurationSeconds);

                // Hold completion is triggered from Tick, not from an input event.
                if (_unlockProgress >= 1f)
                {
                    CompleteHold();
                }
            }
            else if (
                !_isAwaitingUnlockCommit &&
                _unlockProgress > 0f)
            {
                // Progress falls back only while no answer is pending. From 0.5 it reaches 0 after
                // 0.21 s.
                _unlockProgress = Mathf.MoveTowards(
                    _unlockProgress,
                    0f,
                    deltaTime / UnlockReturnDurationSeconds);
            }

            if (_unlockFlash > 0f)
            {
                _unlockFlash = Mathf.MoveTowards(
                    _unlockFlash,
                    0f,
                    deltaTime / UnlockFlashDurationSeconds);
            }

            // Material values are sent on every tick once a state exists, even when nothing
            // changed.
            ApplyMaterialState();
        }

        public void RestoreMaterialBinding()
        {
            if (_isDisposed)
            {
                return;
            }

            // Re-attaches the existing material to the icon and sends the current values again.
            _material.RestoreBinding();
            ApplyMaterialState();
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            ReleasePointerCapture();
            _button.UnregisterCallback<PointerEnterEvent>(OnPointerEnter);
            _button.UnregisterCallback<PointerLeaveEvent>(OnPointerLeave);
            // Unregistering must name the same trickle-down phase that was used at registration.
            _button.UnregisterCallback<PointerDownEvent>(
                OnPointerDown,
                TrickleDown.TrickleDown);
            _button.UnregisterCallback<PointerUpEvent>(
                OnPointerUp,
                TrickleDown.TrickleDown);
            _button.UnregisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
            _button.clicked -= OnClicked;
            // Dropping subscribers means late input or scheduled work can no longer reach owners.
            CloseRequested = null;
            HoverStarted = null;
            HoverEnded = null;
            UnlockRequested = null;
            ToggleRequested = null;
            _material.Dispose();
            // Removes the whole template instance from its parent, so owners don't have to detach
            // it themselves.
            _instanceRoot.RemoveFromHierarchy();
            _cardId = default;
        }

        private void OnPointerEnter(PointerEnterEvent pointerEvent)
        {
            if (!_isInteractionEnabled)
            {
                return;
            }

            _node.AddToClassList(HoveredClass);
            HoverStarted?.Invoke(this);
        }

        private void OnPointerLeave(PointerLeaveEvent pointerEvent)
        {
            _node.RemoveFromClassList(HoveredClass);

            if (_isHolding)
            {
                CancelHold();
            }

            HoverEnded?.Invoke(this);
        }

        private void OnPointerDown(PointerDownEvent pointerEvent)
        {
            // Presses are ignored when interaction is disabled, before any state exists, for
            // buttons other than the left one, or while an unlock awaits its answer.
            if (!_isInteractionEnabled ||
                !_hasState ||
                pointerEvent.button != (int)MouseButton.LeftMouse ||
                _isAwaitingUnlockCommit)
            {
                return;
            }

            // Unlocked cards use the click path in OnClicked instead of a hold.
            if (_state.IsUnlocked)
            {
                return;
            }

            // A card that can't be unlocked raises UnlockRequested at once, without a hold, and
            // the response is left to the owner.
            if (!_state.CanUnlock)
            {
                UnlockRequested?.Invoke(_cardId);
                pointerEvent.StopPropagation();
                return;
            }

            _isHolding = true;
            // Capture sends this pointer's later events to the button. The id is kept so that only
            // this pointer can end the hold.
            _capturedPointerId = pointerEvent.pointerId;
            PointerCaptureHelper.CapturePointer(_button, _capturedPointerId);
            _node.AddToClassList(HoldingClass);
            pointerEvent.StopPropagation();
        }

        private void OnPointerUp(PointerUpEvent pointerEvent)
        {
            // Only the pointer that started the hold can end it. Releasing before completion
            // cancels the hold, and Tick then decays the progress.
            if (pointerEvent.pointerId != _capturedPointerId)
            {
                return;
            }

            if (_isHolding)
            {
                CancelHold();
            }

            ReleasePointerCapture();
        }

        private void OnPointerCaptureOut(PointerCaptureOutEvent pointerEvent)
        {
            if (pointerEvent.pointerId != _capturedPointerId)
            {
                return;
            }

            // Cleared before CancelHold, so its ReleasePointerCapture does nothing for a capture
            // that is already gone.
            _capturedPointerId = -1;

            if (_isHolding)
            {
                CancelHold();
            }
        }

        private void OnClicked()
        {
            // Clicks toggle only unlocked cards; locked cards go through OnPointerDown.
            if (!_isInteractionEnabled || !_hasState || !_state.IsUnlocked)
            {
                return;
            }

            ToggleRequested?.Invoke(_cardId);
        }

        private void CompleteHold()
        {
            _unlockProgress = 1f;
            _isHolding = false;
            _isAwaitingUnlockCommit = true;
            ReleasePointerCapture();
            // Copied to a local so the null check and the call use the same delegate. With no
            // subscriber, the unlock is rejected at once so the view doesn't wait forever.
            Action<MetaCardId> callback = UnlockRequested;

            if (callback == null)
            {
                RejectUnlock();
                return;
            }

            callback(_cardId);
        }

        private void CancelHold()
        {
            _isHolding = false;
            _node.RemoveFromClassList(HoldingClass);
            ReleasePointerCapture();
        }

        private void ReleasePointerCapture()
        {
            if (_capturedPointerId < 0)
            {
                return;
            }

            int pointerId = _capturedPointerId;
            // Cleared before releasing, so a capture-out event for this release no longer matches
            // and OnPointerCaptureOut returns early.
            _capturedPointerId = -1;

            // Released only if the button still holds the capture, since it may already have moved
            // elsewhere.
            if (PointerCaptureHelper.HasPointerCapture(_button, pointerId))
            {
                PointerCaptureHelper.ReleasePointer(_button, pointerId);
            }
        }

        private void PlayUnlockCommittedVisual()
        {
            // The flash starts at 1, and Tick lowers it to 0 over 0.42 s.
            _unlockFlash = 1f;
            _node.RemoveFromClassList(HoldingClass);
            _node.RemoveFromClassList(UnlockBounceClass);

            // The bounce class is added 16 ms after its removal, so the removal and the re-add
            // don't fall in the same update. It is removed again 150 ms later.
            _node.schedule.Execute(() =>
            {
                if (_isDisposed)
                {
                    return;
                }

                _node.AddToClassList(UnlockBounceClass);
                _node.schedule.Execute(() =>
                {
                    if (_isDisposed)
                    {
                        return;
                    }

                    _node.RemoveFromClassList(UnlockBounceClass);
                })
                    .StartingIn(150);
            })
                .StartingIn(16);
        }

        private void ApplyVisualState()
        {
            if (!_hasState)
            {
                return;
            }

            // Unavailable marks only locked cards that can't be unlocked; an unlocked card never
            // gets this class.
            SetClassState(LockedClass, !_state.IsUnlocked);
            SetClassState(ActiveClass, _state.IsActive);
            SetClassState(
                UnlockUnavailableClass,
                !_state.IsUnlocked && !_state.CanUnlock);
            ApplyMaterialState();
        }

        private void ApplyMaterialState()
        {
            if (!_hasState)
            {
                return;
            }

            _material.Apply(
                !_state.IsUnlocked,
                _unlockProgress,
                _state.IsActive,
                _unlockFlash);
        }

        private void ClearRejectClasses()
        {
            _node.RemoveFromClassList(RejectLeftClass);
            _node.RemoveFromClassList(RejectRightClass);
        }

        private void SetClassState(string className, bool enabled)
        {
            if (enabled)
            {
                _node.AddToClassList(className);
                return;
            }

            _node.RemoveFromClassList(className);
        }

        private static string FormatTier(int tier)
        {
            // Only tiers 1 to 4 are shown, as Roman numerals; any other value throws.
            return tier switch
            {
                1 => "I",
                2 => "II",
                3 => "III",
                4 => "IV",
                _ => throw new ArgumentOutOfRangeException(nameof(tier))
            };
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(MetaCardNodeView));
            }
        }

        private static T RequireElement<T>(VisualElement root, string name)
            where T : VisualElement
        {
            // Q returns the first descendant that matches both name and type. A missing or wrongly
            // typed element throws with its name.
            T element = root.Q<T>(name);

            if (element == null)
            {
                throw new InvalidOperationException(
                    $"UI template не содержит '{name}' типа {typeof(T).Name}.");
            }

            return element;
        }
    }
}
