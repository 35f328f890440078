/*
 * Produces a looping scale multiplier for a HUD element. While the animator is active, each Tick
 * advances a clock that wraps every 0.8 seconds. Within each cycle the scale pops up to 1.16, dips
 * to 0.96, overshoots to 1.04, settles back to 1 by 0.44 s, and then holds at 1 for the rest of
 * the cycle. SetActive and Clear both reset the clock and the scale. Tick reports whether the
 * scale changed by more than the epsilon, so callers can skip redrawing when it did not.
 */
using System;

namespace Raid.UI.Hud;

internal sealed class UiLaserReadyBounceAnimator
{
    private const float CycleDurationSeconds = 0.8f;
    private const float PopPeakTimeSeconds = 0.1f;
    private const float CompressionTimeSeconds = 0.2f;
    private const float OvershootTimeSeconds = 0.31f;
    private const float SettleTimeSeconds = 0.44f;
    private const float BaseScale = 1f;
    private const float PopScale = 1.16f;
    private const float CompressionScale = 0.96f;
    private const float OvershootScale = 1.04f;
    private const float ComparisonEpsilon = 0.0001f;

    private float _elapsedSeconds;
    private bool _isActive;

    public float ScaleMultiplier { get; private set; } = BaseScale;

    public bool SetActive(bool isActive)
    {
        // Repeating the current state returns false and leaves the clock alone, so a running cycle
        // is not restarted.
        if (_isActive == isActive)
        {
            return false;
        }

        _isActive = isActive;
        _elapsedSeconds = 0f;
        ScaleMultiplier = BaseScale;
        return true;
    }

    public bool Tick(float unscaledDeltaTime)
    {
        EnsureNonNegativeFinite(unscaledDeltaTime, nameof(unscaledDeltaTime));

        // A zero delta is valid but returns false before anything accumulates.
        if (!_isActive || unscaledDeltaTime <= 0f)
        {
            return false;
        }

        var previousScaleMultiplier = ScaleMultiplier;
        _elapsedSeconds += unscaledDeltaTime;
        // A loop rather than one subtraction handles long frames: 2.0 s wraps twice to 0.4 s,
        // which falls in the settle segment.
        while (_elapsedSeconds >= CycleDurationSeconds)
        {
            _elapsedSeconds -= CycleDurationSeconds;
        }

        ScaleMultiplier = EvaluateScale(_elapsedSeconds);
        // In the hold phase from 0.44 to 0.8 s, both the old and new values are 1, so this returns
        // false.
        return Math.Abs(previousScaleMultiplier - ScaleMultiplier) > ComparisonEpsilon;
    }

    public void Clear()
    {
        _elapsedSeconds = 0f;
        ScaleMultiplier = BaseScale;
        _isActive = false;
    }

    private static float EvaluateScale(float elapsedSeconds)
    {
        if (elapsedSeconds <= PopPeakTimeSeconds)
        {
            return Lerp(BaseScale, PopScale, elapsedSeconds / PopPeakTimeSeconds);
        }

        // Example at 0.15 s: progress is (0.15-0.1)/0.1 = 0.5, giving 1.16 + (0.96-1.16)*0.5 =
        // 1.06.
        if (elapsedSeconds <= CompressionTimeSeconds)
        {
            return Lerp(
                PopScale,
                CompressionScale,
                (elapsedSeconds - PopPeakTimeSeconds) / (CompressionTimeSeconds - PopPeakTimeSeconds));
        }

        if (elapsedSeconds <= OvershootTimeSeconds)
        {
            return Lerp(
                CompressionScale,
                OvershootScale,
                (elapsedSeconds - CompressionTimeSeconds) / (OvershootTimeSeconds - CompressionTimeSeconds));
        }

        if (elapsedSeconds <= SettleTimeSeconds)
        {
            return Lerp(
                OvershootScale,
                BaseScale,
                (elapsedSeconds - OvershootTimeSeconds) / (SettleTimeSeconds - OvershootTimeSeconds));
        }

        return BaseScale;
    }

    private static float Lerp(float from, float to, float progress)
    {
        return from + (to - from) * progress;
    }

    private static void EnsureNonNegativeFinite(float value, string parameterName)
    {
        if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                value,
                "Значение должно быть конечным и неотрицательным.");
        }
    }
}
