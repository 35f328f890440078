/*
 * Turns the UI Cancel and RunOverview actions of the generated RaidInputActions into plain
 * CancelRequested and RunOverviewRequested events. Initialize creates the actions, subscribes the
 * handlers and enables the UI map. Later calls to Initialize return early, and a call after
 * Dispose throws ObjectDisposedException. Dispose undoes all of this and can safely run before
 * Initialize or more than once, because every step is null-checked or guarded by the flag.
 */
using System;
using Raid.Application.Input;
using Raid.Unity.Input.Generated;
using UnityEngine.InputSystem;

namespace Raid.Unity.Input
{
    public sealed class UnityUiInputSource : IUiCancelInput, IUiRunOverviewInput, IDisposable
    {
        private RaidInputActions _inputActions;
        private InputAction _cancelAction;
        private InputAction _runOverviewAction;
        private bool _isInitialized;
        private bool _isDisposed;

        public event Action CancelRequested;
        public event Action RunOverviewRequested;

        public void Initialize()
        {
            EnsureNotDisposed();

            if (_isInitialized)
            {
                return;
            }

            _inputActions = new RaidInputActions();
            _cancelAction = _inputActions.UI.Cancel;
            _runOverviewAction = _inputActions.UI.RunOverview;

            _cancelAction.performed += OnCancelPerformed;
            _runOverviewAction.performed += OnRunOverviewPerformed;
            _inputActions.UI.Enable();

            _isInitialized = true;
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // The flag is set before teardown, so any callback that still reaches a handler after
            // this point is ignored by the handlers' _isDisposed check.
            _isDisposed = true;

            if (_cancelAction != null)
            {
                _cancelAction.performed -= OnCancelPerformed;
            }

            if (_runOverviewAction != null)
            {
                _runOverviewAction.performed -= OnRunOverviewPerformed;
            }

            if (_inputActions != null)
            {
                _inputActions.UI.Disable();
                _inputActions.Dispose();
            }

            _cancelAction = null;
            _runOverviewAction = null;
            _inputActions = null;
            // Clearing both events releases every subscriber, so objects listening to this source
            // are no longer referenced by it once it is disposed.
            CancelRequested = null;
            RunOverviewRequested = null;
        }

        private void OnCancelPerformed(InputAction.CallbackContext context)
        {
            // Only the performed phase raises the event, and a disposed source raises nothing.
            if (_isDisposed || !context.performed)
            {
                return;
            }

            CancelRequested?.Invoke();
        }

        private void OnRunOverviewPerformed(InputAction.CallbackContext context)
        {
            if (_isDisposed || !context.performed)
            {
                return;
            }

            RunOverviewRequested?.Invoke();
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(UnityUiInputSource));
            }
        }
    }
}
