// Stand-in for UnityEngine.AsyncOperation: a scene load or unload the frame loop carries out; isDone
// and the completed event tell when it has.
using System;

namespace UnityEngine
{
    public class AsyncOperation
    {
        private Action<AsyncOperation> _completed;

        public bool isDone { get; private set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                {
                    value?.Invoke(this);
                    return;
                }

                _completed += value;
            }
            remove => _completed -= value;
        }

        internal void Finish()
        {
            isDone = true;
            Action<AsyncOperation> handlers = _completed;
            _completed = null;
            handlers?.Invoke(this);
        }
    }
}
