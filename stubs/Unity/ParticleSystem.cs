// Stand-in for UnityEngine.ParticleSystem: play state, emitted-particle count and the module settings
// the game checks (no particles are simulated).
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    public enum ParticleSystemStopAction
    {
        None = 0,
        Disable = 1,
        Destroy = 2,
        Callback = 3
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

        public bool isPlaying { get; private set; }

        public bool isEmitting { get; private set; }

        /// <summary>Particles emitted since the last clear (the stand-in keeps them until cleared).</summary>
        public int particleCount { get; private set; }

        public MainModule main => new MainModule(this);

        public EmissionModule emission => new EmissionModule(this);

        public ShapeModule shape => new ShapeModule(this);

        public void Play(bool withChildren = true)
        {
            ForEach(withChildren, system =>
            {
                system.isPlaying = true;
                system.isEmitting = true;
            });
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            ForEach(withChildren, system =>
            {
                system.isEmitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    system.isPlaying = false;
                    system.particleCount = 0;
                }
            });
        }

        public void Clear(bool withChildren = true)
        {
            ForEach(withChildren, system => system.particleCount = 0);
        }

        public void Emit(int count)
        {
            particleCount += count;
        }

        public void Emit(EmitParams emitParams, int count)
        {
            particleCount += count;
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
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get => _system._simulationSpace;
                set => _system._simulationSpace = value;
            }

            public bool loop
            {
                get => _system._loop;
                set => _system._loop = value;
            }

            public bool playOnAwake
            {
                get => _system._playOnAwake;
                set => _system._playOnAwake = value;
            }

            public ParticleSystemStopAction stopAction
            {
                get => _system._stopAction;
                set => _system._stopAction = value;
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;

            internal EmissionModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get => _system._emissionEnabled;
                set => _system._emissionEnabled = value;
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _system;

            internal ShapeModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get => _system._shapeEnabled;
                set => _system._shapeEnabled = value;
            }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }

            public Vector3 velocity { get; set; }

            public float startSize { get; set; }
        }
    }
}
