/*
 * Runs at most one modal static info session at a time. OpenAsync validates the request.
 * BeginSession then acquires an input block, a game freeze and a cancel route, and shows the view.
 * The caller awaits a completion source until the view's close event, the cancel route or token
 * cancellation ends it. CloseSession is the single teardown path: it clears the session, hides the
 * view, releases the leases in reverse order of acquisition, and then completes, faults or cancels
 * the awaited task. Dispose unsubscribes from the view and cancels any open session without hiding
 * the view.
 */
namespace Raid.UI.StaticInfo
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Raid.Application.Freeze;
    using Raid.Application.Input;
    using Raid.UI.Navigation;
    using UnityEngine;

    using UnityDebug = UnityEngine.Debug;

    /// <summary>
    /// Подписывает presentation на модальный StaticInfo flow. Input и Freeze — независимые
    /// lease'ы.
    /// </summary>
    public sealed class StaticInfoDialogService : IStaticInfoDialogService, IDisposable
    {
        private readonly StaticInfoDialogView _view;
        private readonly IInputGate _inputGate;
        private readonly IGameFreeze _gameFreeze;
        private readonly IUiCancelRouter _cancelRouter;

        /// <summary>
        /// Non-null exactly while a session is open. It is both the "already open" guard in
        /// OpenAsync and the "nothing to close" check in OnCloseRequested and CloseSession.
        /// </summary>
        private TaskCompletionSource<bool> _sessionCompletion;
        /// <summary>
        /// Leases held only during a session. CloseSession releases each one and nulls the field
        /// through TryDisposeLease.
        /// </summary>
        private IDisposable _inputLease;
        private IDisposable _freezeLease;
        private IDisposable _cancelRouteLease;
        private bool _isDisposed;

        public StaticInfoDialogService(
            StaticInfoDialogView view,
            IInputGate inputGate,
            IGameFreeze gameFreeze,
            IUiCancelRouter cancelRouter)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _inputGate = inputGate ?? throw new ArgumentNullException(nameof(inputGate));
            _gameFreeze = gameFreeze ?? throw new ArgumentNullException(nameof(gameFreeze));
            _cancelRouter = cancelRouter
                ?? throw new ArgumentNullException(nameof(cancelRouter));

            // Subscribed once for the service's lifetime rather than per session, since
            // OnCloseRequested ignores events while no session is open. Hide puts the view into
            // its hidden state before the first session.
            _view.CloseRequested += OnCloseRequested;
            _view.Hide();
        }

        public async Task OpenAsync(
            StaticInfoDialogKind kind,
            CancellationToken cancellationToken)
        {
            EnsureNotDisposed();
            // Checked before any lease is acquired, so an already cancelled token opens nothing.
            cancellationToken.ThrowIfCancellationRequested();

            if (kind == StaticInfoDialogKind.None)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(kind),
                    kind,
                    "Не указан тип информационного окна.");
            }

            // A second OpenAsync while one is pending throws instead of queuing behind it.
            if (_sessionCompletion != null)
            {
                throw new InvalidOperationException(
                    "Информационное окно уже открыто.");
            }

            BeginSession(kind);
            await WaitForSessionAsync(cancellationToken);
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _view.CloseRequested -= OnCloseRequested;
            if (_sessionCompletion != null)
            {
                // Skips Hide on dispose (hideView: false). A caller still awaiting OpenAsync sees
                // a cancelled task.
                CloseSession(cancelCompletion: true, hideView: false);
            }
        }

        private void BeginSession(StaticInfoDialogKind kind)
        {
            // Leases stay in locals until every step succeeds, so the catch releases exactly what
            // was acquired so far.
            IDisposable inputLease = null;
            IDisposable freezeLease = null;
            IDisposable cancelRouteLease = null;

            try
            {
                // Acquisition order is input, freeze, cancel route; both cleanup paths release
                // them in the opposite order.
                inputLease = _inputGate.Acquire(InputBlockReason.ModalUi);
                freezeLease = _gameFreeze.Acquire(GameFreezeReason.ModalUi);
                cancelRouteLease = _cancelRouter.Register(
                    UiCancelRoute.Handle(OnCloseRequested));

                // RunContinuationsAsynchronously keeps the awaiting OpenAsync caller from resuming
                // synchronously inside the close callback that completes this source.
                _sessionCompletion = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _inputLease = inputLease;
                _freezeLease = freezeLease;
                _cancelRouteLease = cancelRouteLease;
                // If Show throws, the catch releases the leases and also clears the fields that
                // were just assigned.
                _view.Show(kind);
            }
            catch
            {
                // Cleanup failures are only logged, so the bare throw below rethrows the original
                // exception from the try block.
                Exception cleanupException = null;
                TryDisposeLease(ref cancelRouteLease, ref cleanupException);
                TryDisposeLease(ref freezeLease, ref cleanupException);
                TryDisposeLease(ref inputLease, ref cleanupException);
                _inputLease = null;
                _freezeLease = null;
                _cancelRouteLease = null;
                _sessionCompletion = null;

                if (cleanupException != null)
                {
                    UnityDebug.LogException(cleanupException);
                }

                throw;
            }
        }

        private async Task WaitForSessionAsync(CancellationToken cancellationToken)
        {
            // Captured up front because CloseSession nulls the field before completing the task.
            var sessionTask = _sessionCompletion.Task;
            // A token that can never be cancelled needs no registration, so the session is awaited
            // directly.
            if (!cancellationToken.CanBeCanceled)
            {
                await sessionTask;
                return;
            }

            // The token callback only signals this second source. The session itself is torn down
            // below, on this method's own path.
            var cancellationSignal = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            // Disposing the registration when the wait ends stops the callback from firing later.
            using (cancellationToken.Register(
                () => cancellationSignal.TrySetResult(true)))
            {
                // WhenAny returns whichever task finished first. When that is the session,
                // awaiting it again rethrows its fault or cancellation to the caller.
                if (ReferenceEquals(
                    await Task.WhenAny(sessionTask, cancellationSignal.Task),
                    sessionTask))
                {
                    await sessionTask;
                    return;
                }
            }

            // Кнопка закрытия могла успеть завершить session на том же UI-кадре, где
            // отменили этот await. Отмена не должна затереть уже зафиксированный Completed.
            if (_sessionCompletion != null)
            {
                // Cancellation won the race. The view is hidden, the leases are released and the
                // session task is cancelled; cleanup errors are logged, not thrown.
                CloseSession(cancelCompletion: true, hideView: true);
            }

            // Surfaces an OperationCanceledException tied to the caller's token, not the
            // cancellation of the internal session source.
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Shared by the view's close button and the cancel route registered in BeginSession.
        /// Either one ends the session successfully.
        /// </summary>
        private void OnCloseRequested()
        {
            if (_sessionCompletion == null)
            {
                return;
            }

            CloseSession(cancelCompletion: false, hideView: true);
        }

        /// <summary>
        /// Example: Hide throws and all leases dispose cleanly. On a normal close the awaiting
        /// caller receives the Hide exception; on a cancelling close the exception is only logged
        /// and the task ends cancelled.
        /// </summary>
        private void CloseSession(bool cancelCompletion, bool hideView = true)
        {
            var completion = _sessionCompletion;
            if (completion == null)
            {
                return;
            }

            // Cleared first, so a reentrant call (for example a close event raised during Hide)
            // returns early at the null check.
            _sessionCompletion = null;
            Exception closeException = null;

            if (hideView)
            {
                try
                {
                    _view.Hide();
                }
                catch (Exception exception)
                {
                    closeException = exception;
                }
            }

            // Releases in reverse of BeginSession's order: cancel route, then freeze, then input.
            TryDisposeLease(ref _cancelRouteLease, ref closeException);
            TryDisposeLease(ref _freezeLease, ref closeException);
            TryDisposeLease(ref _inputLease, ref closeException);

            if (cancelCompletion)
            {
                if (closeException != null)
                {
                    UnityDebug.LogException(closeException);
                }

                completion.TrySetCanceled();
                return;
            }

            if (closeException != null)
            {
                completion.TrySetException(closeException);
            }
            else
            {
                completion.TrySetResult(true);
            }
        }

        /// <summary>
        /// Nulls the caller's field before disposing, so a throwing lease is never disposed twice.
        /// Keeps the first failure in cleanupException and logs any later ones.
        /// </summary>
        private static void TryDisposeLease(ref IDisposable lease, ref Exception cleanupException)
        {
            var currentLease = lease;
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
                    UnityDebug.LogException(exception);
                }
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(StaticInfoDialogService));
            }
        }
    }
}
