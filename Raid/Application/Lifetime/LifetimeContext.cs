using System;
using System.Threading;

namespace Raid.Application.Lifetime
{
    /// <summary>
    /// Время жизни одного scope: токен отменяется при Cancel или Dispose.
    /// </summary>
    public abstract class LifetimeContext : IDisposable
    {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private bool _isDisposed;

        protected LifetimeContext()
        {
            // Captured once, so the token stays readable after the source is disposed.
            Token = _cancellation.Token;
        }

        public CancellationToken Token { get; }

        public bool IsCancellationRequested => Token.IsCancellationRequested;

        public bool IsDisposed => _isDisposed;

        public void Cancel()
        {
            if (_isDisposed)
            {
                return;
            }

            _cancellation.Cancel();
        }

        /// <summary>
        /// Cancels before disposing, so work tied to an ended scope never keeps running.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            try
            {
                _cancellation.Cancel();
            }
            finally
            {
                _cancellation.Dispose();
            }
        }
    }
}
