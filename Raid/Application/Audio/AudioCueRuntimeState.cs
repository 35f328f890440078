/*
 * Holds the variant and cooldown state of one cue. CanPlay compares a caller-supplied realtime
 * with the next allowed time. Select turns caller-supplied random values into a variant index and
 * a pitch without changing any field, and Commit stores the chosen variant and the time the
 * cooldown ends. Calls go CanPlay, then Select, then Commit; without Commit, neither the cooldown
 * nor the no-repeat rule moves forward.
 */
using System;

namespace Raid.Application.Audio;

/// <summary>
/// Состояние выбора вариантов и cooldown для одного cue.
/// Используется только на main thread воспроизведения.
/// </summary>
public sealed class AudioCueRuntimeState
{
    /// <summary>
    /// This is the largest float below 1, so clamping a random of 1 to it keeps random * count
    /// under count; for example 0.99999994 * 3 gives index 2, not 3.
    /// </summary>
    private const float MaximumRandomValue = 0.99999994f;

    /// <summary>
    /// Stays -1 until the first Commit, so the first Select chooses among all variants.
    /// </summary>
    private int _lastVariantIndex = -1;
    /// <summary>
    /// Starts at 0, so before any Commit CanPlay is true for every realtime of 0 or more.
    /// </summary>
    private double _nextAllowedTime;

    public int LastVariantIndex => _lastVariantIndex;
    public double NextAllowedTime => _nextAllowedTime;

    public bool CanPlay(double realtime)
    {
        ValidateRealtime(realtime);
        return realtime >= _nextAllowedTime;
    }

    public AudioCuePlaybackSelection Select(
        int variantCount,
        float variantRandom,
        float pitchRandom,
        float basePitch,
        float pitchJitter)
    {
        if (variantCount <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(variantCount),
                variantCount,
                "Cue должен содержать хотя бы один вариант.");
        }

        ValidatePositiveFinite(basePitch, nameof(basePitch));
        ValidateNonNegativeFinite(pitchJitter, nameof(pitchJitter));

        var normalizedVariantRandom = NormalizeRandom(variantRandom);
        var variantIndex = SelectVariantIndex(variantCount, normalizedVariantRandom);

        var normalizedPitchRandom = NormalizeRandom(pitchRandom);
        // Maps the random value from [0,1) to [-1,1) and scales it by the jitter: base 1, jitter
        // 0.1 and random 0.75 give pitch 1.05, while random 0 gives 0.9.
        var pitchOffset = (normalizedPitchRandom * 2f - 1f) * pitchJitter;
        var resultingPitch = basePitch + pitchOffset;

        return new AudioCuePlaybackSelection(variantIndex, resultingPitch);
    }

    public void Commit(
        AudioCuePlaybackSelection selection,
        double realtime,
        float cooldownSeconds)
    {
        ValidateRealtime(realtime);
        ValidateNonNegativeFinite(cooldownSeconds, nameof(cooldownSeconds));

        _lastVariantIndex = selection.VariantIndex;
        // A cooldown of 0 lets the cue play again at the same realtime, because CanPlay accepts
        // equality.
        _nextAllowedTime = realtime + cooldownSeconds;
    }

    private int SelectVariantIndex(int variantCount, float random)
    {
        if (variantCount == 1)
        {
            return 0;
        }

        // A last index outside the current count, as when the cue now has fewer variants, falls
        // back to a uniform pick over all variants.
        if (_lastVariantIndex < 0 || _lastVariantIndex >= variantCount)
        {
            return ConvertRandomToIndex(random, variantCount);
        }

        // Picks among count-1 slots and shifts any slot at or past the last index up by one, so
        // the previous variant never repeats. With count 4 and last 1, random 0.5 gives 1, which
        // shifts to 2; random 0.2 gives 0.
        var candidate = ConvertRandomToIndex(random, variantCount - 1);
        if (candidate >= _lastVariantIndex)
        {
            candidate++;
        }

        return candidate;
    }

    private static int ConvertRandomToIndex(float random, int count)
    {
        var candidate = (int)(random * count);
        // Guards against float rounding of random * count reaching count when count is large.
        return candidate >= count ? count - 1 : candidate;
    }

    private static float NormalizeRandom(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                value,
                "Случайное значение должно быть конечным числом.");
        }

        // Zero and negative values clamp to 0, giving index 0 and the lowest pitch; only NaN and
        // infinity throw.
        if (value <= 0f)
        {
            return 0f;
        }

        if (value >= 1f)
        {
            return MaximumRandomValue;
        }

        return value;
    }

    private static void ValidateRealtime(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                value,
                "Realtime должен быть конечным числом.");
        }
    }

    private static void ValidatePositiveFinite(float value, string parameterName)
    {
        if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                value,
                "Значение должно быть положительным конечным числом.");
        }
    }

    private static void ValidateNonNegativeFinite(float value, string parameterName)
    {
        if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                value,
                "Значение должно быть неотрицательным конечным числом.");
        }
    }
}
