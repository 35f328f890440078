/*
 * Turns confirm requests into tasks and shows them one at a time through the dialog view.
 * ConfirmAsync appends each request to a FIFO queue. TryShowNext promotes the head of the queue to
 * the active request: it first takes input-block, game-freeze and cancel-route leases and then
 * shows the view. Accept, reject, the cancel route, token cancellation and Dispose all end a
 * request through TryBeginCompletion, so only the first of them completes the task. Ending the
 * active request hides the view, releases the leases and shows the next queued request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.UI.Navigation;
using UnityEngine;

namespace Raid.UI.Confirm
{
    /// <summary>
    /// Чистая UI-only реализация глобального контракта подтверждения.
    /// Сервис ведёт очередь request-ов, удерживает input/freeze/cancel ownership на активный диалог
    /// и не знает о конкретных feature-флоу.
    /// </summary>
    public sealed class UiConfirmService : IUiConfirmService
    {
        private readonly IUiConfirmDialogView _view;
        private readonly IInputGate _inputGate;
        private readonly IGameFreeze _gameFreeze;
        private readonly IUiCancelRouter _cancelRouter;
        /// <summary>
        /// Requests waiting behind the active one, in arrival order. Each request keeps its node so
        /// token cancellation can remove it in constant time.
        /// </summary>
        private readonly LinkedList<PendingRequest> _pendingRequests = new LinkedList<PendingRequest>();

        private PendingRequest _activeRequest;
        /// <summary>
        /// The three leases are held only while a dialog is active and are null otherwise;
        /// AcquireActiveDialogOwnership relies on that.
        /// </summary>
        private IDisposable _inputLease;
        private IDisposable _freezeLease;
        private IDisposable _cancelRouteLease;
        private bool _isDisposed;

        public UiConfirmService(
            IUiConfirmDialogView view,
            IInputGate inputGate,
            IGameFreeze gameFreeze,
            IUiCancelRouter cancelRouter)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _inputGate = inputGate ?? throw new ArgumentNullException(nameof(inputGate));
            _gameFreeze = gameFreeze ?? throw new ArgumentNullException(nameof(gameFreeze));
            _cancelRouter = cancelRouter ?? throw new ArgumentNullException(nameof(cancelRouter));

            _view.Accepted += OnAccepted;
            _view.Rejected += OnRejected;
        }

        public Task<UiConfirmDecision> ConfirmAsync(UiConfirmRequest request, CancellationToken cancellationToken)
        {
            EnsureNotDisposed();

            if (!request.IsInitialized)
            {
                throw new ArgumentException(
                    "Запрос Confirm Dialog должен быть инициализирован.",
                    nameof(request));
            }

            if (cancellationToken.IsCancellationRequested)
            {
                // A token that is already cancelled enqueues nothing; the caller gets a cancelled
                // task.
                return Task.FromCanceled<UiConfirmDecision>(cancellationToken);
            }

            PendingRequest pendingRequest = new PendingRequest(request, cancellationToken);
            pendingRequest.QueueNode = _pendingRequests.AddLast(pendingRequest);

            if (cancellationToken.CanBeCanceled)
            {
                // The callback runs through the synchronization context that is current at
                // registration. If the token is cancelled after the check above, Register runs the
                // callback immediately, which marks the request as completing.
                // SetCancellationRegistration then disposes the registration instead of storing
                // it.
                CancellationTokenRegistration registration = cancellationToken.Register(
                    () => CancelRequest(pendingRequest), true);
                pendingRequest.SetCancellationRegistration(registration);
            }

            // The request is shown now only if nothing is active; otherwise it waits in the queue.
            TryShowNext();
            return pendingRequest.Completion.Task;
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _view.Accepted -= OnAccepted;
            _view.Rejected -= OnRejected;

            PendingRequest activeRequest = _activeRequest;
            _activeRequest = null;

            // The active request's task is cancelled rather than given a decision. The else branch
            // still hides the view and releases any leases.
            if (activeRequest != null && activeRequest.TryBeginCompletion())
            {
                activeRequest.DisposeCancellationRegistration();
                CloseActiveDialog();
                activeRequest.Completion.TrySetCanceled();
            }
            else
            {
                CloseActiveDialog();
            }

            // Every queued request that has not already begun completing gets a cancelled task.
            while (_pendingRequests.First != null)
            {
                PendingRequest pendingRequest = _pendingRequests.First.Value;
                _pendingRequests.RemoveFirst();
                pendingRequest.QueueNode = null;

                if (pendingRequest.TryBeginCompletion())
                {
                    pendingRequest.DisposeCancellationRegistration();
                    pendingRequest.Completion.TrySetCanceled();
                }
            }
        }

        private void OnAccepted()
        {
            CompleteActiveRequest(UiConfirmDecision.Accepted);
        }

        private void OnRejected()
        {
            CompleteActiveRequest(UiConfirmDecision.Rejected);
        }

        /// <summary>
        /// A cancel route counts as a rejection, so the task gets Rejected instead of being
        /// cancelled.
        /// </summary>
        private void OnCancelRequested()
        {
            CompleteActiveRequest(UiConfirmDecision.Rejected);
        }

        private void CompleteActiveRequest(UiConfirmDecision decision)
        {
            PendingRequest pendingRequest = _activeRequest;

            // Ignores events that arrive with no active request or after the request has started
            // completing, such as a click that follows token cancellation.
            if (pendingRequest == null || !pendingRequest.TryBeginCompletion())
            {
                return;
            }

            // Clearing the active request before hiding lets TryShowNext accept a new one. The
            // leases are released before the result is set, so the next dialog can acquire them.
            _activeRequest = null;
            pendingRequest.DisposeCancellationRegistration();
            _view.SetInteractionEnabled(false);
            CloseActiveDialog();
            // Continuations run asynchronously, so awaiting code does not run inside this call and
            // cannot re-enter the service before TryShowNext.
            pendingRequest.Completion.TrySetResult(decision);
            TryShowNext();
        }

        /// <summary>
        /// Runs from token cancellation for either the active request or a queued one.
        /// </summary>
        private void CancelRequest(PendingRequest pendingRequest)
        {
            if (_isDisposed || !pendingRequest.TryBeginCompletion())
            {
                return;
            }

            if (ReferenceEquals(_activeRequest, pendingRequest))
            {
                _activeRequest = null;
                _view.SetInteractionEnabled(false);
                CloseActiveDialog();
                pendingRequest.Completion.TrySetCanceled();
                TryShowNext();
                return;
            }

            LinkedListNode<PendingRequest> queueNode = pendingRequest.QueueNode;

            // The list check skips a node that has already been removed, because a removed node's
            // List is null.
            if (queueNode != null && ReferenceEquals(queueNode.List, _pendingRequests))
            {
                _pendingRequests.Remove(queueNode);
            }

            pendingRequest.QueueNode = null;
            pendingRequest.Completion.TrySetCanceled();
        }

        private void TryShowNext()
        {
            if (_isDisposed || _activeRequest != null)
            {
                return;
            }

            while (_pendingRequests.First != null)
            {
                PendingRequest nextRequest = _pendingRequests.First.Value;
                _pendingRequests.RemoveFirst();
                nextRequest.QueueNode = null;

                // Requests already marked as completing are dropped without being shown.
                if (nextRequest.IsCompleting)
                {
                    continue;
                }

                _activeRequest = nextRequest;

                // If acquiring leases or showing the view fails, anything acquired is released,
                // this request's task faults with the exception, and the loop moves on to the next
                // queued request.
                try
                {
                    AcquireActiveDialogOwnership();
                    _view.Show(nextRequest.Request);
                }
                catch (Exception exception)
                {
                    _activeRequest = null;
                    CloseActiveDialog();

                    if (nextRequest.TryBeginCompletion())
                    {
                        nextRequest.DisposeCancellationRegistration();
                        nextRequest.Completion.TrySetException(exception);
                    }

                    continue;
                }

                break;
            }
        }

        private void AcquireActiveDialogOwnership()
        {
            // Requires that no leases are held; otherwise a second set would be stacked on the
            // first.
            if (_inputLease != null || _freezeLease != null || _cancelRouteLease != null)
            {
                throw new InvalidOperationException("Confirm Dialog уже удерживает модальные ресурсы.");
            }

            IDisposable inputLease = null;
            IDisposable freezeLease = null;
            IDisposable cancelRouteLease = null;

            try
            {
                // Leases are acquired in the order input, freeze, cancel route. The fields are
                // assigned only after all three succeed, so a failure leaves them null.
                inputLease = _inputGate.Acquire(InputBlockReason.ModalUi);
                freezeLease = _gameFreeze.Acquire(GameFreezeReason.ModalUi);
                cancelRouteLease = _cancelRouter.Register(UiCancelRoute.Handle(OnCancelRequested));
                _inputLease = inputLease;
                _freezeLease = freezeLease;
                _cancelRouteLease = cancelRouteLease;
            }
            catch
            {
                // Releases whatever was acquired in reverse order, logs any cleanup failure and
                // rethrows the original exception to TryShowNext.
                Exception cleanupException = null;
                TryDisposeLease(ref cancelRouteLease, ref cleanupException);
                TryDisposeLease(ref freezeLease, ref cleanupException);
                TryDisposeLease(ref inputLease, ref cleanupException);

                if (cleanupException != null)
                {
                    Debug.LogException(cleanupException);
                }

                throw;
            }
        }

        private void CloseActiveDialog()
        {
            Exception cleanupException = null;

            try
            {
                // A failing Hide is caught so the leases are still released; its exception is
                // logged after they are.
                _view.Hide();
            }
            catch (Exception exception)
            {
                cleanupException = exception;
            }

            // Leases are released in the reverse of acquisition order. The first exception, from
            // Hide or from a lease, is logged at the end; later ones are logged as they happen.
            // For example, if Hide throws and the freeze lease throws too, the freeze error is
            // logged first and the Hide error last.
            TryDisposeLease(ref _cancelRouteLease, ref cleanupException);
            TryDisposeLease(ref _freezeLease, ref cleanupException);
            TryDisposeLease(ref _inputLease, ref cleanupException);

            if (cleanupException != null)
            {
                Debug.LogException(cleanupException);
            }
        }

        private static void TryDisposeLease(ref IDisposable lease, ref Exception cleanupException)
        {
            // The field is cleared before Dispose, so a lease whose Dispose throws is not disposed
            // again on a later close.
            IDisposable currentLease = lease;
            lease = null;

            if (currentLease == null)
            {
                return;
            }

            try
            {
                currentLease.Dispose();
            }
            catch (Exception exception)
            {
                if (cleanupException == null)
                {
                    cleanupException = exception;
                }
                else
                {
                    Debug.LogException(exception);
                }
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(UiConfirmService));
            }
        }

        /// <summary>
        /// Per-call record that links a request to its task, its queue node and its token
        /// registration.
        /// </summary>
        private sealed class PendingRequest
        {
            private CancellationTokenRegistration _cancellationRegistration;
            private bool _hasCancellationRegistration;

            public PendingRequest(UiConfirmRequest request, CancellationToken cancellationToken)
            {
                Request = request;
                CancellationToken = cancellationToken;
                // RunContinuationsAsynchronously keeps awaiting code from running inline inside
                // TrySetResult or TrySetCanceled while the service is in the middle of an update.
                Completion = new TaskCompletionSource<UiConfirmDecision>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }

            public UiConfirmRequest Request { get; }
            public CancellationToken CancellationToken { get; }
            public TaskCompletionSource<UiConfirmDecision> Completion { get; }
            public LinkedListNode<PendingRequest> QueueNode { get; set; }
            public bool IsCompleting { get; private set; }

            /// <summary>
            /// One-way guard: the first caller among accept, reject, cancel route, token
            /// cancellation, show failure and Dispose gets true, and every later caller gets false.
            /// </summary>
            public bool TryBeginCompletion()
            {
                if (IsCompleting)
                {
                    return false;
                }

                IsCompleting = true;
                return true;
            }

            /// <summary>
            /// Called after Register returns. If the callback already ran during Register, the
            /// registration is disposed instead of kept.
            /// </summary>
            public void SetCancellationRegistration(CancellationTokenRegistration cancellationRegistration)
            {
                if (IsCompleting)
                {
                    cancellationRegistration.Dispose();
                    return;
                }

                _cancellationRegistration = cancellationRegistration;
                _hasCancellationRegistration = true;
            }

            /// <summary>
            /// Unregisters the token callback once the request is finished; the flag makes repeated
            /// calls do nothing.
            /// </summary>
            public void DisposeCancellationRegistration()
            {
                if (!_hasCancellationRegistration)
                {
                    return;
                }

                _hasCancellationRegistration = false;
                _cancellationRegistration.Dispose();
                _cancellationRegistration = default;
            }
        }
    }
}
