// Stand-in for Unity.Cinemachine.CinemachineCore: the pipeline stages and the event each brain raises
// after it has moved its output camera.
using System;
using System.Collections.Generic;

namespace Unity.Cinemachine
{
    public static class CinemachineCore
    {
        public enum Stage
        {
            Body = 0
        }

        public static readonly BrainEvent CameraUpdatedEvent = new BrainEvent();

        public sealed class BrainEvent
        {
            private readonly List<Action<CinemachineBrain>> _listeners = new List<Action<CinemachineBrain>>();

            public void AddListener(Action<CinemachineBrain> listener)
            {
                _listeners.Add(listener);
            }

            public void RemoveListener(Action<CinemachineBrain> listener)
            {
                _listeners.Remove(listener);
            }

            public void Invoke(CinemachineBrain brain)
            {
                foreach (Action<CinemachineBrain> listener in _listeners.ToArray())
                {
                    listener(brain);
                }
            }
        }
    }
}
