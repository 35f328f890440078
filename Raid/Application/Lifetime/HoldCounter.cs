using System;
using System.Threading;

namespace Raid.Application.Lifetime
{
    /// <summary>
    /// Counts undisposed hold handles; the state is held while at least one is alive.
    /// StateChanged is raised outside the lock, only when the held state flips.
    /// </summary>
    public abstract class HoldCounter
    {
        private readonly object _sync = new object();
        private int _holdCount;

        public event Action<bool> StateChanged;

        protected bool IsHeld
        {
            get
            {
                lock (_sync)
                {
                    return _holdCount > 0;
                }
            }
        }

        protected IDisposable AcquireHold()
        {
            bool becameHeld;
            lock (_sync)
            {
                _holdCount++;
                becameHeld = _holdCount == 1;
            }

            if (becameHeld)
            {
                StateChanged?.Invoke(true);
            }

            return new ReleaseOnce(ReleaseHold);
        }

        private void ReleaseHold()
        {
            bool becameFree;
            lock (_sync)
            {
                _holdCount--;
                becameFree = _holdCount == 0;
            }

            if (becameFree)
            {
                StateChanged?.Invoke(false);
            }
        }
    }

    /// <summary>
    /// Handle that runs its release action on the first Dispose only.
    /// </summary>
    internal sealed class ReleaseOnce : IDisposable
    {
        private Action _release;

        public ReleaseOnce(Action release)
        {
            _release = release ?? throw new ArgumentNullException(nameof(release));
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _release, null)?.Invoke();
        }
    }
}
