using System;
using System.Threading;
using Raid.Application.Lifetime;

namespace Raid.Application.Save
{
    /// <summary>
    /// Допускает одну save/load/delete операцию Run за раз; вторая сразу получает отказ.
    /// </summary>
    public sealed class RunSaveOperationGate
    {
        private int _isEntered;

        /// <summary>
        /// Disposing the lease frees the gate; a second Dispose does nothing.
        /// </summary>
        public bool TryEnter(out IDisposable lease)
        {
            if (Interlocked.CompareExchange(ref _isEntered, 1, 0) != 0)
            {
                lease = null;
                return false;
            }

            lease = new ReleaseOnce(() => Volatile.Write(ref _isEntered, 0));
            return true;
        }
    }
}
