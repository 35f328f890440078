/*
 * Declares gameplay time scaling with a current scale and transition duration, SetScale, Reset,
 * and a ScaleChanged event carrying a float.
 */
using System;

namespace Raid.Application.Time
{
    public interface IGameplayTimeScale
    {
        event Action<float> ScaleChanged;

        float Scale
        {
            get;
        }

        float TransitionDuration
        {
            get;
        }

        void SetScale(float scale, float transitionDuration);

        void Reset();
    }
}
