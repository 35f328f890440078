// Stand-in for UnityEngine.ParticleSystem: play state and the module settings the game checks, read
// from the serialized settings (no particles are simulated, so emitting adds none).
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemStopAction
    {
        None = 0
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public class ParticleSystem : Component
    {
        [SerializeField] private ParticleSystemSimulationSpace _simulationSpace;
        [SerializeField] private bool _playOnAwake = true;
        [SerializeField] private bool _loop = true;
        [SerializeField] private ParticleSystemStopAction _stopAction;
        [SerializeField] private bool _emissionEnabled = true;
        [SerializeField] private bool _shapeEnabled = true;

        /// <summary>
        /// isPlaying starts false and only Play sets it, even with playOnAwake set, where Unity
        /// starts such a system playing once it is enabled.
        /// </summary>
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Each read builds a new snapshot whose setters are internal, so game code cannot change a
        /// setting here, where Unity's module setters write through to the system.
        /// </summary>
        public MainModule main => new MainModule
        {
            simulationSpace = _simulationSpace,
            loop = _loop,
            playOnAwake = _playOnAwake,
            stopAction = _stopAction
        };

        public EmissionModule emission => new EmissionModule { enabled = _emissionEnabled };

        public ShapeModule shape => new ShapeModule { enabled = _shapeEnabled };

        public void Play(bool withChildren = true)
        {
            ForEach(withChildren, system => system.isPlaying = true);
        }

        /// <summary>Stopping without a clear leaves the system playing, as while its last particles live on.</summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                ForEach(withChildren, system => system.isPlaying = false);
            }
        }

        public void Emit(int count)
        {
        }

        public void Emit(EmitParams emitParams, int count)
        {
        }

        private void ForEach(bool withChildren, Action<ParticleSystem> action)
        {
            if (!withChildren)
            {
                action(this);
                return;
            }

            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true))
            {
                action(system);
            }
        }

        public struct MainModule
        {
            public ParticleSystemSimulationSpace simulationSpace { get; internal set; }

            public bool loop { get; internal set; }

            public bool playOnAwake { get; internal set; }

            public ParticleSystemStopAction stopAction { get; internal set; }
        }

        public struct EmissionModule
        {
            public bool enabled { get; internal set; }
        }

        public struct ShapeModule
        {
            public bool enabled { get; internal set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }

            public Vector3 velocity { get; set; }

            public float startSize { get; set; }
        }
    }
}
