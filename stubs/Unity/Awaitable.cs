// Stand-in for UnityEngine.Awaitable: NextFrameAsync and EndOfFrameAsync resume the awaiting code on
// the frame loop (next frame's update, or the end of the current frame).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public class Awaitable
    {
        internal static readonly List<Awaitable> NextFrame = new List<Awaitable>();
        internal static readonly List<Awaitable> EndOfFrame = new List<Awaitable>();

        private Action _continuation;
        private bool _isCompleted;
        private bool _isCanceled;

        /// <summary>
        /// Each call makes a fresh instance here, whereas Unity pools Awaitable objects and reuses
        /// them once they are awaited, so there one must not be awaited twice.
        /// </summary>
        private Awaitable()
        {
        }

        public static Awaitable NextFrameAsync(CancellationToken cancellationToken = default)
        {
            return Create(NextFrame, cancellationToken);
        }

        public static Awaitable EndOfFrameAsync(CancellationToken cancellationToken = default)
        {
            return Create(EndOfFrame, cancellationToken);
        }

        public Awaiter GetAwaiter()
        {
            return new Awaiter(this);
        }

        /// <summary>Resumes the awaiters queued before this call (later ones wait for the next round).</summary>
        internal static void Resume(List<Awaitable> queue, int count)
        {
            Awaitable[] due = queue.GetRange(0, count).ToArray();
            queue.RemoveRange(0, count);
            foreach (Awaitable awaitable in due)
            {
                awaitable.Complete(false);
            }
        }

        private static Awaitable Create(List<Awaitable> queue, CancellationToken cancellationToken)
        {
            var awaitable = new Awaitable();
            if (cancellationToken.IsCancellationRequested)
            {
                awaitable.Complete(true);
                return awaitable;
            }

            queue.Add(awaitable);
            if (cancellationToken.CanBeCanceled)
            {
                SynchronizationContext mainThread = StandIn.Engine.Context;
                cancellationToken.Register(() => mainThread.Post(_ =>
                {
                    queue.Remove(awaitable);
                    awaitable.Complete(true);
                }, null));
            }

            return awaitable;
        }

        private void Complete(bool canceled)
        {
            if (_isCompleted)
            {
                return;
            }

            _isCompleted = true;
            _isCanceled = canceled;
            Action continuation = _continuation;
            _continuation = null;
            if (continuation != null)
            {
                try
                {
                    continuation();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        public readonly struct Awaiter : INotifyCompletion
        {
            private readonly Awaitable _awaitable;

            internal Awaiter(Awaitable awaitable)
            {
                _awaitable = awaitable;
            }

            public bool IsCompleted => _awaitable._isCompleted;

            public void OnCompleted(Action continuation)
            {
                if (_awaitable._isCompleted)
                {
                    continuation();
                    return;
                }

                _awaitable._continuation += continuation;
            }

            public void GetResult()
            {
                if (_awaitable._isCanceled)
                {
                    throw new OperationCanceledException();
                }
            }
        }
    }
}
