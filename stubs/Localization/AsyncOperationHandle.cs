// Stand-in for UnityEngine.ResourceManagement.AsyncOperations: the handle of an Addressables-style
// operation with its status, result and completion event. The stand-in's operations complete when
// made, so a handle is done from the start.
using System;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        Succeeded = 1,
        Failed = 2
    }

    public struct AsyncOperationHandle<TObject>
    {
        internal AsyncOperationHandle(AsyncOperationStatus status, TObject result)
        {
            Status = status;
            Result = result;
        }

        public bool IsDone => true;

        public AsyncOperationStatus Status { get; }

        public TObject Result { get; }

        /// <summary>A done operation raises nothing for a handler added later (the callers check IsDone first).</summary>
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
            }
            remove
            {
            }
        }
    }
}
