// Stand-in for UnityEngine.Mathf: float math helpers (clamping, interpolation, rounding, smoothing,
// trigonometry and a 2D noise).
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Infinity = float.PositiveInfinity;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static readonly float Epsilon = float.Epsilon;

        public static float Abs(float value) => Math.Abs(value);

        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
        }

        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);

        public static float Sin(float value) => (float)Math.Sin(value);

        public static float Cos(float value) => (float)Math.Cos(value);

        public static float Sqrt(float value) => (float)Math.Sqrt(value);

        public static float Pow(float value, float power) => (float)Math.Pow(value, power);

        public static float Log10(float value) => (float)Math.Log10(value);

        public static float Sign(float value) => value >= 0f ? 1f : -1f;

        public static float Round(float value) => (float)Math.Round(value, MidpointRounding.ToEven);

        public static int RoundToInt(float value) => (int)Math.Round(value, MidpointRounding.ToEven);

        public static int CeilToInt(float value) => (int)Math.Ceiling(value);

        public static int FloorToInt(float value) => (int)Math.Floor(value);

        public static float Min(float a, float b) => a < b ? a : b;

        public static int Min(int a, int b) => a < b ? a : b;

        public static float Max(float a, float b) => a > b ? a : b;

        public static int Max(int a, int b) => a > b ? a : b;

        public static float Max(params float[] values)
        {
            float result = values.Length == 0 ? 0f : values[0];
            for (int index = 1; index < values.Length; index++)
            {
                result = Max(result, values[index]);
            }

            return result;
        }

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;

        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);

        public static float DeltaAngle(float current, float target)
        {
            float delta = Repeat(target - current, 360f);
            return delta > 180f ? delta - 360f : delta;
        }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
        }

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }

        public static float SmoothDamp(
            float current,
            float target,
            ref float currentVelocity,
            float smoothTime,
            float maxSpeed,
            float deltaTime)
        {
            smoothTime = Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime;
            float x = omega * deltaTime;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = current - target;
            float originalTarget = target;
            float maxChange = maxSpeed * smoothTime;
            change = Clamp(change, -maxChange, maxChange);
            target = current - change;
            float temp = (currentVelocity + omega * change) * deltaTime;
            currentVelocity = (currentVelocity - omega * temp) * exp;
            float output = target + (change + temp) * exp;
            if (originalTarget - current > 0f == output > originalTarget)
            {
                output = originalTarget;
                currentVelocity = (output - originalTarget) / deltaTime;
            }

            return output;
        }

        /// <summary>Smooth value noise in [0, 1] over the plane.</summary>
        public static float PerlinNoise(float x, float y)
        {
            int x0 = FloorToInt(x);
            int y0 = FloorToInt(y);
            float tx = SmoothStep(0f, 1f, x - x0);
            float ty = SmoothStep(0f, 1f, y - y0);
            float top = Lerp(Hash(x0, y0), Hash(x0 + 1, y0), tx);
            float bottom = Lerp(Hash(x0, y0 + 1), Hash(x0 + 1, y0 + 1), tx);
            return Lerp(top, bottom, ty);
        }

        private static float Hash(int x, int y)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263);
                h = (h ^ (h >> 13)) * 1274126177u;
                return (h ^ (h >> 16)) / (float)uint.MaxValue;
            }
        }
    }
}
