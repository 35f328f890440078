/*
 * Turns Unity Input System callbacks into polled player commands. Initialize creates the generated
 * action map, subscribes a handler per action and enables it; those handlers write into the
 * private fields, and Read or ConsumeInteractPressed later copy them out and clear the one-shot
 * flags. Freeze and gate state are checked on every callback and read, and entering either blocked
 * state wipes everything captured so far. Initialize must run before Read or
 * ConsumeInteractPressed, and no member but Dispose may be called after Dispose.
 */
using System;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Gameplay.Player;
using Raid.Gameplay.Space;
using Raid.Unity.Input.Generated;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Raid.Gameplay.Unity.Input
{
    /// <summary>
    /// Implements both the per-tick command source and the separate interact source over one shared
    /// set of captured fields.
    /// </summary>
    public sealed class UnityGameplayInputSource : IPlayerInputSource, IPlayerInteractionInputSource, IDisposable
    {
        /// <summary>
        /// Absolute horizontal move value above which the analog axis alone is taken as the
        /// direction, so composite key intent is dropped.
        /// </summary>
        private const float HorizontalDirectionThreshold = 0.1f;

        private readonly IGameFreeze _gameFreeze;
        private readonly IInputGate _inputGate;

        /// <summary>
        /// Null before Initialize and again after Dispose; the action fields below alias maps
        /// inside this instance.
        /// </summary>
        private RaidInputActions _inputActions;
        private InputAction _moveAction;
        private InputAction _jumpAction;
        private InputAction _dashAction;
        private InputAction _primaryAttackAction;
        private InputAction _laserAttackAction;
        private InputAction _interactAction;

        /// <summary>
        /// The *Pressed and *Released flags are one-shot and live until the next Read or
        /// ResetState, while *Held, _moveX and _moveY mirror the current control state between
        /// callbacks.
        /// </summary>
        private float _moveX;
        private float _moveY;
        private bool _jumpPressed;
        private bool _jumpHeld;
        private bool _dashPressed;
        private bool _primaryAttackPressed;
        private bool _primaryAttackHeld;
        private bool _primaryAttackReleased;
        private bool _laserAttackPressed;
        private bool _laserAttackHeld;
        private bool _laserAttackReleased;
        private bool _interactPressed;
        /// <summary>
        /// Set only when a left or right composite key is held while the resulting horizontal value
        /// stays within the threshold, e.g. when opposing keys cancel to zero.
        /// </summary>
        private bool _hasHorizontalDirectionIntent;
        private HorizontalFacing _horizontalDirectionIntent;
        private bool _isInitialized;
        private bool _isDisposed;

        /// <summary>
        /// Uses a fresh InputGate, so nothing outside this instance can block input through it.
        /// </summary>
        public UnityGameplayInputSource(IGameFreeze gameFreeze)
            : this(gameFreeze, new InputGate())
        {
        }

        public UnityGameplayInputSource(IGameFreeze gameFreeze, IInputGate inputGate)
        {
            _gameFreeze = gameFreeze ?? throw new ArgumentNullException(nameof(gameFreeze));
            _inputGate = inputGate ?? throw new ArgumentNullException(nameof(inputGate));
        }

        /// <summary>
        /// Safe to call repeatedly; only the first call builds and subscribes, and a call after
        /// Dispose throws.
        /// </summary>
        public void Initialize()
        {
            EnsureNotDisposed();

            if (_isInitialized)
            {
                return;
            }

            _inputActions = new RaidInputActions();
            _moveAction = _inputActions.Player.Move;
            _jumpAction = _inputActions.Player.Jump;
            _dashAction = _inputActions.Player.Dash;
            _primaryAttackAction = _inputActions.Player.Attack;
            _laserAttackAction = _inputActions.Player.RangedAttack;
            _interactAction = _inputActions.Player.Interact;

            _moveAction.performed += OnMovePerformed;
            _moveAction.canceled += OnMoveCanceled;
            _jumpAction.performed += OnJumpPerformed;
            _jumpAction.canceled += OnJumpCanceled;
            _dashAction.performed += OnDashPerformed;
            _primaryAttackAction.performed += OnPrimaryAttackPerformed;
            _primaryAttackAction.canceled += OnPrimaryAttackCanceled;
            _laserAttackAction.performed += OnLaserAttackPerformed;
            _laserAttackAction.canceled += OnLaserAttackCanceled;
            _interactAction.started += OnInteractStarted;
            _inputActions.Player.Enable();

            _gameFreeze.StateChanged += OnGameFreezeStateChanged;
            _inputGate.StateChanged += OnInputGateStateChanged;

            // Freeze or gate may already be active, and their StateChanged events only reset on a
            // transition into blocking, so the reset is done here once.
            if (IsGameplayInputBlocked)
            {
                ResetState();
            }

            _isInitialized = true;
        }

        /// <summary>
        /// While blocked, returns PlayerInputCommand.None and leaves the one-shot flags alone; they
        /// are already cleared by the blocking transition and callbacks are ignored meanwhile.
        /// </summary>
        public PlayerInputCommand Read()
        {
            EnsureReady();

            if (IsGameplayInputBlocked)
            {
                return PlayerInputCommand.None;
            }

            PlayerInputCommand command = new PlayerInputCommand(
                _moveX,
                _moveY,
                _jumpPressed,
                _jumpHeld,
                _dashPressed,
                _primaryAttackPressed,
                _primaryAttackHeld,
                _primaryAttackReleased,
                _laserAttackPressed,
                _laserAttackHeld,
                _laserAttackReleased,
                _hasHorizontalDirectionIntent,
                _horizontalDirectionIntent);

            // Clearing here makes each press or release appear in exactly one command, so calling
            // Read more than once per tick would lose them for later callers.
            _jumpPressed = false;
            _dashPressed = false;
            _primaryAttackPressed = false;
            _primaryAttackReleased = false;
            _laserAttackPressed = false;
            _laserAttackReleased = false;

            return command;
        }

        /// <summary>
        /// Edge-triggered like the one-shot flags in Read but kept separate, so reading commands
        /// never consumes an interact press; a blocked call discards a pending press.
        /// </summary>
        public bool ConsumeInteractPressed()
        {
            EnsureReady();

            if (IsGameplayInputBlocked)
            {
                _interactPressed = false;
                return false;
            }

            bool wasPressed = _interactPressed;
            _interactPressed = false;

            return wasPressed;
        }

        /// <summary>
        /// Callable without Initialize and more than once; only the first call does work.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            // Removing a handler that was never added has no effect, so this is fine when
            // Initialize never ran.
            _gameFreeze.StateChanged -= OnGameFreezeStateChanged;
            _inputGate.StateChanged -= OnInputGateStateChanged;

            // Action fields are null when Initialize never ran, hence the checks before
            // unsubscribing.
            if (_moveAction != null)
            {
                _moveAction.performed -= OnMovePerformed;
                _moveAction.canceled -= OnMoveCanceled;
            }

            if (_jumpAction != null)
            {
                _jumpAction.performed -= OnJumpPerformed;
                _jumpAction.canceled -= OnJumpCanceled;
            }

            if (_dashAction != null)
            {
                _dashAction.performed -= OnDashPerformed;
            }

            if (_primaryAttackAction != null)
            {
                _primaryAttackAction.performed -= OnPrimaryAttackPerformed;
                _primaryAttackAction.canceled -= OnPrimaryAttackCanceled;
            }

            if (_laserAttackAction != null)
            {
                _laserAttackAction.performed -= OnLaserAttackPerformed;
                _laserAttackAction.canceled -= OnLaserAttackCanceled;
            }

            if (_interactAction != null)
            {
                _interactAction.started -= OnInteractStarted;
            }

            if (_inputActions != null)
            {
                _inputActions.Player.Disable();
                _inputActions.Dispose();
            }

            // Zeroes captured state so nothing left over can reach a holder of this instance,
            // whose Read now throws anyway.
            ResetState();

            _moveAction = null;
            _jumpAction = null;
            _dashAction = null;
            _primaryAttackAction = null;
            _laserAttackAction = null;
            _interactAction = null;
            _inputActions = null;
        }

        /// <summary>
        /// Only the transition into blocking resets state; unblocking leaves fields cleared until
        /// the next action callback refills them.
        /// </summary>
        private void OnInputGateStateChanged(bool isBlocked)
        {
            if (_isDisposed || !isBlocked)
            {
                return;
            }

            ResetState();
        }

        /// <summary>
        /// Same policy as the gate handler: freezing wipes captured input, unfreezing does nothing.
        /// </summary>
        private void OnGameFreezeStateChanged(bool isFrozen)
        {
            if (_isDisposed || !isFrozen)
            {
                return;
            }

            ResetState();
        }

        /// <summary>
        /// The value carries both axes, so each performed callback overwrites the stored move
        /// completely.
        /// </summary>
        private void OnMovePerformed(InputAction.CallbackContext context)
        {
            if (!CanCaptureInput || !context.performed)
            {
                return;
            }

            Vector2 moveValue = context.ReadValue<Vector2>();
            _moveX = moveValue.x;
            _moveY = moveValue.y;

            UpdateHorizontalDirectionIntent(context, _moveX);
        }

        /// <summary>
        /// Cancel still runs the intent update, because a composite key change can cancel the
        /// action while the triggering key itself is pressed.
        /// </summary>
        private void OnMoveCanceled(InputAction.CallbackContext context)
        {
            if (!CanCaptureInput || !context.canceled)
            {
                return;
            }

            _moveX = 0f;
            _moveY = 0f;

            UpdateHorizontalDirectionIntent(context, _moveX);
        }

        /// <summary>
        /// Example: moveX 0.8 exceeds 0.1, so intent is cleared; moveX 0 from a pressed "right"
        /// composite part sets intent to Right; releasing that part clears it. Controls outside the
        /// left/right parts leave intent unchanged.
        /// </summary>
        private void UpdateHorizontalDirectionIntent(InputAction.CallbackContext context, float moveX)
        {
            if (Mathf.Abs(moveX) > HorizontalDirectionThreshold)
            {
                _hasHorizontalDirectionIntent = false;
                return;
            }

            // Non-composite controls such as a stick, or up/down parts, return here without
            // touching the stored intent.
            if (!TryGetHorizontalCompositeDirection(context.control, out HorizontalFacing direction))
            {
                return;
            }

            // The control of the callback is the key that changed, so pressed means it was just
            // pushed and anything else means it was released.
            if (context.control is ButtonControl buttonControl && buttonControl.isPressed)
            {
                _hasHorizontalDirectionIntent = true;
                _horizontalDirectionIntent = direction;
                return;
            }

            _hasHorizontalDirectionIntent = false;
        }

        /// <summary>
        /// Resolves which composite part of the move action the control is bound to, matching the
        /// part names "left" and "right" case-insensitively.
        /// </summary>
        private bool TryGetHorizontalCompositeDirection(InputControl control, out HorizontalFacing direction)
        {
            direction = default(HorizontalFacing);

            if (control == null)
            {
                return false;
            }

            // Negative means the control is not bound to the move action at all.
            int bindingIndex = _moveAction.GetBindingIndexForControl(control);

            if (bindingIndex < 0)
            {
                return false;
            }

            InputBinding binding = _moveAction.bindings[bindingIndex];

            if (!binding.isPartOfComposite)
            {
                return false;
            }

            if (string.Equals(binding.name, "left", StringComparison.OrdinalIgnoreCase))
            {
                direction = HorizontalFacing.Left;
                return true;
            }

            if (string.Equals(binding.name, "right", StringComparison.OrdinalIgnoreCase))
            {
                direction = HorizontalFacing.Right;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Performed sets both the one-shot press and the held state; only cancel clears held.
        /// </summary>
        private void OnJumpPerformed(InputAction.CallbackContext context)
        {
            if (!CanCaptureInput || !context.performed)
            {
                return;
            }

            _jumpPressed = true;
            _jumpHeld = true;
        }

        private void OnJumpCanceled(InputAction.CallbackContext context)
        {
            if (!CanCaptureInput || !context.canceled)
            {
                return;
            }

            _jumpHeld = false;
        }

        private void OnDashPerformed(InputAction.CallbackContext context)
        {
            if (!CanCaptureInput || !context.performed)
            {
                return;
            }

            _dashPressed = true;
        }

        /// <summary>
        /// Pressed fires only on a transition from not held, so repeated performed callbacks during
        /// one hold yield a single press.
        /// </summary>
        private void OnPrimaryAttackPerformed(InputAction.CallbackContext context)
        {
            if (!CanCaptureInput || !context.performed)
            {
                return;
            }

            if (!_primaryAttackHeld)
            {
                _primaryAttackPressed = true;
            }

            _primaryAttackHeld = true;
        }

        /// <summary>
        /// Released is raised only if a hold was recorded, so a cancel arriving after a blocking
        /// reset produces no stray release.
        /// </summary>
        private void OnPrimaryAttackCanceled(InputAction.CallbackContext context)
        {
            if (!CanCaptureInput || !context.canceled)
            {
                return;
            }

            if (_primaryAttackHeld)
            {
                _primaryAttackReleased = true;
            }

            _primaryAttackHeld = false;
        }

        private void OnLaserAttackPerformed(InputAction.CallbackContext context)
        {
            if (!CanCaptureInput || !context.performed)
            {
                return;
            }

            if (!_laserAttackHeld)
            {
                _laserAttackPressed = true;
            }

            _laserAttackHeld = true;
        }

        private void OnLaserAttackCanceled(InputAction.CallbackContext context)
        {
            if (!CanCaptureInput || !context.canceled)
            {
                return;
            }

            if (_laserAttackHeld)
            {
                _laserAttackReleased = true;
            }

            _laserAttackHeld = false;
        }

        /// <summary>
        /// Uses the started phase, so the press registers at first actuation rather than when the
        /// action's interaction would perform.
        /// </summary>
        private void OnInteractStarted(InputAction.CallbackContext context)
        {
            if (!CanCaptureInput || !context.started)
            {
                return;
            }

            _interactPressed = true;
        }

        /// <summary>
        /// Restores every captured value to its default; the Initialize, StateChanged and Dispose
        /// paths all call it.
        /// </summary>
        private void ResetState()
        {
            _moveX = 0f;
            _moveY = 0f;
            _jumpPressed = false;
            _jumpHeld = false;
            _dashPressed = false;
            _primaryAttackPressed = false;
            _primaryAttackHeld = false;
            _primaryAttackReleased = false;
            _laserAttackPressed = false;
            _laserAttackHeld = false;
            _laserAttackReleased = false;
            _interactPressed = false;
            _hasHorizontalDirectionIntent = false;
            _horizontalDirectionIntent = default(HorizontalFacing);
        }

        /// <summary>
        /// Guards the read methods: disposal is checked first, then initialization.
        /// </summary>
        private void EnsureReady()
        {
            EnsureNotDisposed();

            if (!_isInitialized)
            {
                throw new InvalidOperationException("UnityGameplayInputSource не был инициализирован.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(UnityGameplayInputSource));
            }
        }

        /// <summary>
        /// False while frozen or gated, which makes every action callback drop its event instead of
        /// buffering it.
        /// </summary>
        private bool CanCaptureInput => !_isDisposed
            && !IsGameplayInputBlocked;

        /// <summary>
        /// Queried live on each call rather than cached, so it always reflects the current freeze
        /// and gate state.
        /// </summary>
        private bool IsGameplayInputBlocked => _gameFreeze.IsFrozen
            || _inputGate.IsBlocked;
    }
}
