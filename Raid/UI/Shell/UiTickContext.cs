/*
 * Carries one frame's scaled and unscaled delta times to UI tick listeners and rejects NaN,
 * infinite or negative values at construction. A default instance skips the constructor and holds
 * zeros.
 */
namespace Raid.UI.Shell
{
    using System;

    public readonly struct UiTickContext
    {
        public UiTickContext(float scaledDeltaTime, float unscaledDeltaTime)
        {
            EnsureDeltaTime(scaledDeltaTime, nameof(scaledDeltaTime));
            EnsureDeltaTime(unscaledDeltaTime, nameof(unscaledDeltaTime));
            ScaledDeltaTime = scaledDeltaTime;
            UnscaledDeltaTime = unscaledDeltaTime;
        }

        public float ScaledDeltaTime { get; }
        public float UnscaledDeltaTime { get; }

        private static void EnsureDeltaTime(float value, string parameterName)
        {
            // NaN fails every ordered comparison, so it needs its own check. For example, NaN,
            // infinity or -0.01 each throw with the parameter name and value.
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "UI delta time должен быть конечным и неотрицательным.");
            }
        }
    }
}
