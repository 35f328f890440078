// Part of the Unity stand-in (it stands for the engine's UnitySynchronizationContext): the main
// thread's context. Posted callbacks queue up and run when the frame loop pumps them, once a frame.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine.StandIn
{
    public sealed class MainThreadSynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> _queue =
            new ConcurrentQueue<(SendOrPostCallback, object)>();

        private readonly ManualResetEventSlim _posted = new ManualResetEventSlim(false);

        public override void Post(SendOrPostCallback callback, object state)
        {
            _queue.Enqueue((callback, state));
            _posted.Set();
        }

        /// <summary>Blocks up to the given time while nothing is queued (work on other threads may be about to post).</summary>
        internal void WaitForPost(int milliseconds)
        {
            if (_queue.IsEmpty)
            {
                _posted.Wait(milliseconds);
            }
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        /// <summary>Runs what was queued before the call; what those callbacks post waits for the next pump.</summary>
        internal void Pump()
        {
            _posted.Reset();
            for (int count = _queue.Count; count > 0 && _queue.TryDequeue(out var item); count--)
            {
                try
                {
                    item.Callback(item.State);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }
    }
}
