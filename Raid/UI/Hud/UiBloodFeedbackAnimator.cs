/*
 * Produces transient scale and impulse values for the blood display from gain and spend events.
 * TriggerGain and TriggerSpend set a strength and restart their timelines. Tick advances both
 * timelines with unscaled time and reports whether any output moved. Recalculate combines the gain
 * pulse and the spend compression into one clamped ScaleMultiplier, and gain and spend run
 * independently and can overlap.
 */
using System;
using UnityEngine;

namespace Raid.UI.Hud
{
    /// <summary>
    /// Transient-слой крови. Gain — короткий пульс масштаба, spend — сжатие с последующим
    /// возвратом. Устойчивое заполнение из заряда лазера этим аниматором не управляется.
    /// </summary>
    internal sealed class UiBloodFeedbackAnimator
    {
        private const float GainDurationSeconds = 0.34f;
        private const float SpendHoldSeconds = 0.14f;
        private const float SpendReturnSeconds = 0.30f;
        private const float MaximumGainScale = 0.12f;
        private const float MaximumSpendCompression = 0.08f;
        private const float ComparisonEpsilon = 0.0001f;

        private float _gainElapsed;
        private float _gainStrength;
        private float _spendHoldRemaining;
        private float _spendReturnElapsed;
        private float _spendStrength;

        public float ScaleMultiplier { get; private set; } = 1f;
        public float GainImpulse { get; private set; }
        public float SpendImpulse { get; private set; }

        public void TriggerGain(int absorbedCount)
        {
            if (absorbedCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(absorbedCount));
            }

            // Each absorbed unit adds 0.36 to the impulse still showing, capped at 1: from idle
            // one unit gives 0.36 and three give 1, while one unit arriving when the impulse is
            // 0.2 gives 0.56.
            float contribution = 0.36f * absorbedCount;
            _gainStrength = Mathf.Clamp01(GainImpulse + contribution);
            _gainElapsed = 0f;
            Recalculate();
        }

        public void TriggerSpend(int spentStacks)
        {
            if (spentStacks <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(spentStacks));
            }

            // Strength never drops while a spend is still playing. One stack gives 0.72 and two
            // give 0.80; five would give 1.04 and are capped at 1.
            _spendStrength = Mathf.Clamp01(
                Mathf.Max(_spendStrength, 0.72f + MaximumSpendCompression * (spentStacks - 1)));
            // Each spend restarts the 0.14 s hold, after which a 0.30 s return plays.
            _spendHoldRemaining = SpendHoldSeconds;
            _spendReturnElapsed = 0f;
            Recalculate();
        }

        /// <returns>True, если множитель или impulse изменились и surface нужно перерисовать.</returns>
        public bool Tick(float unscaledDeltaTime)
        {
            if (!IsNonNegativeFinite(unscaledDeltaTime))
            {
                throw new ArgumentOutOfRangeException(nameof(unscaledDeltaTime));
            }

            float priorScale = ScaleMultiplier;
            float priorGain = GainImpulse;
            float priorSpend = SpendImpulse;

            if (_gainStrength > 0f)
            {
                _gainElapsed += unscaledDeltaTime;
                if (_gainElapsed >= GainDurationSeconds)
                {
                    _gainElapsed = GainDurationSeconds;
                    _gainStrength = 0f;
                }
            }

            if (_spendHoldRemaining > 0f)
            {
                _spendHoldRemaining = Mathf.Max(0f, _spendHoldRemaining - unscaledDeltaTime);
                // On the tick that ends the hold, the leftover part of the delta is not carried
                // into the return phase.
                if (_spendHoldRemaining <= 0f)
                {
                    _spendReturnElapsed = 0f;
                }
            }
            else if (_spendStrength > 0f)
            {
                _spendReturnElapsed += unscaledDeltaTime;
                if (_spendReturnElapsed >= SpendReturnSeconds)
                {
                    _spendReturnElapsed = SpendReturnSeconds;
                    _spendStrength = 0f;
                }
            }

            Recalculate();
            return
                !ApproximatelyEqual(priorScale, ScaleMultiplier) ||
                !ApproximatelyEqual(priorGain, GainImpulse) ||
                !ApproximatelyEqual(priorSpend, SpendImpulse);
        }

        public void Clear()
        {
            _gainElapsed = 0f;
            _gainStrength = 0f;
            _spendHoldRemaining = 0f;
            _spendReturnElapsed = 0f;
            _spendStrength = 0f;
            ScaleMultiplier = 1f;
            GainImpulse = 0f;
            SpendImpulse = 0f;
        }

        private void Recalculate()
        {
            float gainScale = 1f;
            GainImpulse = 0f;
            if (_gainStrength > 0f)
            {
                // The gain impulse decays linearly over 0.34 s while sin(unit·3π) makes one and a
                // half oscillations. With strength 1 at unit 1/6, the impulse is about 0.83 and
                // the scale about 1.10.
                float unit = Mathf.Clamp01(_gainElapsed / GainDurationSeconds);
                float displayDecay = 1f - unit;
                GainImpulse = _gainStrength * displayDecay;
                float pulse = Mathf.Sin(unit * Mathf.PI * 3f);
                gainScale = 1f + MaximumGainScale * GainImpulse * pulse;
            }

            float spendScale = 1f;
            SpendImpulse = 0f;
            if (_spendStrength > 0f)
            {
                if (_spendHoldRemaining > 0f)
                {
                    SpendImpulse = _spendStrength;
                    // During the hold the element stays compressed at full strength, for example 1
                    // - 0.08·0.72 = 0.9424.
                    spendScale = 1f - MaximumSpendCompression * _spendStrength;
                }
                else
                {
                    float unit = Mathf.Clamp01(_spendReturnElapsed / SpendReturnSeconds);
                    float displayDecay = 1f - unit;
                    SpendImpulse = _spendStrength * displayDecay;
                    // The cosine starts at 1, meaning compressed, and reaches -1 at unit 0.4,
                    // where the scale overshoots above 1. With strength 0.72 the impulse there is
                    // 0.432 and the scale about 1.035.
                    float rebound = Mathf.Cos(unit * Mathf.PI * 2.5f);
                    spendScale = 1f - MaximumSpendCompression * SpendImpulse * rebound;
                }
            }

            // Products outside 0.86..1.15 are clamped; for example a gain low of 0.88 times a
            // spend low of 0.92 gives about 0.81 and is raised to 0.86.
            ScaleMultiplier = Mathf.Clamp(gainScale * spendScale, 0.86f, 1.15f);
        }

        private static bool ApproximatelyEqual(float left, float right) =>
            Mathf.Abs(left - right) <= ComparisonEpsilon;

        private static bool IsNonNegativeFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f;
    }
}
