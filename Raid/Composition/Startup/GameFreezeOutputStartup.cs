using System;
using Raid.Unity.Time;
using UnityEngine;
using VContainer.Unity;

namespace Raid.Composition.Startup
{
    /// <summary>
    /// Инициализирует вывод масштаба времени Unity и каждый кадр продвигает его
    /// по unscaled delta time.
    /// </summary>
    public sealed class GameFreezeOutputStartup : IStartable, ITickable
    {
        private readonly UnityTimeScaleOutput _timeScaleOutput;

        public GameFreezeOutputStartup(UnityTimeScaleOutput timeScaleOutput)
        {
            _timeScaleOutput = timeScaleOutput ??
                throw new ArgumentNullException(nameof(timeScaleOutput));
        }

        public void Start()
        {
            _timeScaleOutput.Initialize();
        }

        public void Tick()
        {
            // Unscaled delta time so the output still advances while the time scale is zero.
            _timeScaleOutput.Tick(UnityEngine.Time.unscaledDeltaTime);
        }
    }
}
