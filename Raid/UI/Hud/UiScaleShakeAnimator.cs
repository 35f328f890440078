/*
 * Plays a one-shot shake on a scale multiplier. Trigger jumps the scale to 1.05 and starts the
 * clock. Each Tick turns elapsed time into a fraction of the constructor's duration and evaluates
 * a piecewise-linear curve: 1.05 down to 0.96 at 0.33, up to 1.02 at 0.66, and back to 1 at the
 * end. Once the fraction reaches 1, the animation stops and the scale returns to 1. Triggering
 * again mid-shake restarts from the first key.
 */
using System;

namespace Raid.UI.Hud;

public sealed class UiScaleShakeAnimator
{
    private const float FirstScale = 1.05f;
    private const float SecondScale = 0.96f;
    private const float ThirdScale = 1.02f;
    private const float FinalScale = 1f;
    private const float FirstKeyTime01 = 0.33f;
    private const float SecondKeyTime01 = 0.66f;

    private readonly float _durationSeconds;
    private float _elapsedSeconds;
    private bool _isAnimating;
    private float _scaleMultiplier = FinalScale;

    public UiScaleShakeAnimator(float durationSeconds)
    {
        // A positive duration keeps the division in Tick defined.
        EnsurePositiveFinite(durationSeconds, nameof(durationSeconds));

        _durationSeconds = durationSeconds;
    }

    public bool IsAnimating => _isAnimating;

    public float ScaleMultiplier => _scaleMultiplier;

    public void Trigger()
    {
        _elapsedSeconds = 0f;
        // The scale is set here so a read made before the next Tick already sees the jump.
        _scaleMultiplier = FirstScale;
        _isAnimating = true;
    }

    public bool Tick(float deltaTime)
    {
        // Validation runs even while idle, so a NaN or negative delta throws in every state.
        EnsureNonNegativeFinite(deltaTime, nameof(deltaTime));

        if (!_isAnimating)
        {
            return false;
        }

        _elapsedSeconds += deltaTime;
        var normalized = _elapsedSeconds / _durationSeconds;

        // The finishing frame still returns true so the caller redraws at scale 1. Only the next
        // Tick returns false.
        if (normalized >= 1f)
        {
            _elapsedSeconds = 0f;
            _scaleMultiplier = FinalScale;
            _isAnimating = false;
            return true;
        }

        // Example with a 0.3 s duration after 0.15 s: normalized is 0.5, so segment progress is
        // (0.5-0.33)/0.33 ≈ 0.515, giving 0.96 + 0.06*0.515 ≈ 0.991.
        _scaleMultiplier = EvaluateScale(normalized);
        return true;
    }

    public void Clear()
    {
        _elapsedSeconds = 0f;
        _scaleMultiplier = FinalScale;
        _isAnimating = false;
    }

    private static float EvaluateScale(float progress)
    {
        // Tick only passes values in [0, 1), so clamping just keeps each Lerp between its two keys
        // for any input.
        progress = Clamp01(progress);

        if (progress <= FirstKeyTime01)
        {
            return Lerp(FirstScale, SecondScale, progress / FirstKeyTime01);
        }

        if (progress <= SecondKeyTime01)
        {
            return Lerp(
                SecondScale,
                ThirdScale,
                (progress - FirstKeyTime01) / (SecondKeyTime01 - FirstKeyTime01));
        }

        // The last segment spans 0.66 to 1, a width of 0.34, and ends exactly at FinalScale.
        return Lerp(
            ThirdScale,
            FinalScale,
            (progress - SecondKeyTime01) / (1f - SecondKeyTime01));
    }

    private static float Lerp(float from, float to, float progress)
    {
        return from + (to - from) * progress;
    }

    private static float Clamp01(float value)
    {
        if (value <= 0f)
        {
            return 0f;
        }

        if (value >= 1f)
        {
            return 1f;
        }

        return value;
    }

    private static void EnsurePositiveFinite(float value, string parameterName)
    {
        // IsFinite rejects NaN and both infinities. Zero is excluded separately.
        if (!IsFinite(value) || value <= 0f)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                value,
                "Значение должно быть конечным и положительным.");
        }
    }

    private static void EnsureNonNegativeFinite(float value, string parameterName)
    {
        if (!IsFinite(value) || value < 0f)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                value,
                "Значение должно быть конечным и неотрицательным.");
        }
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
