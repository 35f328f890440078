/*
 * Scene light preset asset holding a base color and intensity, an animation mode, and an amplitude
 * and frequency pair for each of flicker and pulse. As in the lighting profile, OnValidate repairs
 * values in the editor. ValidateConfiguration throws InvalidOperationException on the first bad
 * field, checking them in declaration order. Amplitudes are kept in [0, 1], intensity is kept
 * non-negative, and frequencies are kept at or above MinimumFrequency.
 */
using System;
using UnityEngine;

namespace Raid.Unity.Lighting
{
    [CreateAssetMenu(
        fileName = "SceneLightPreset",
        menuName = "Raid/Lighting/Scene Light Preset")]
    public sealed class SceneLightPresetSO : ScriptableObject
    {
        /// <summary>
        /// This is the lower bound for both frequencies, shared by the inspector Min attribute,
        /// OnValidate and ValidateConfiguration.
        /// </summary>
        private const float MinimumFrequency = 0.01f;

        [Header("Base")]
        [SerializeField] private Color _color = Color.white;
        [SerializeField, Min(0f)] private float _intensity = 1f;
        [SerializeField] private SceneLightAnimationMode _animationMode;

        [Header("Flicker")]
        [SerializeField, Range(0f, 1f)] private float _flickerAmplitude = 0.12f;
        [SerializeField, Min(MinimumFrequency)] private float _flickerFrequency = 7.5f;

        [Header("Pulse")]
        [SerializeField, Range(0f, 1f)] private float _pulseAmplitude = 0.1f;
        [SerializeField, Min(MinimumFrequency)] private float _pulseFrequency = 1f;

        public Color Color => _color;

        public float Intensity => _intensity;

        public SceneLightAnimationMode AnimationMode => _animationMode;

        public float FlickerAmplitude => _flickerAmplitude;

        public float FlickerFrequency => _flickerFrequency;

        public float PulseAmplitude => _pulseAmplitude;

        public float PulseFrequency => _pulseFrequency;

        public void ValidateConfiguration()
        {
            // A serialized enum stores an integer, so an asset can hold a value with no named
            // member. Such a value is rejected here.
            if (!Enum.IsDefined(typeof(SceneLightAnimationMode), _animationMode))
            {
                throw new InvalidOperationException(
                    "SceneLightPresetSO содержит неизвестный режим динамики света.");
            }

            EnsureFiniteNonNegative(_intensity, nameof(_intensity));
            EnsureNormalizedFinite(_flickerAmplitude, nameof(_flickerAmplitude));
            // Frequencies must be at least MinimumFrequency (0.01), matching the inspector Min attribute.
            EnsureFrequencyAtLeastMinimum(_flickerFrequency, nameof(_flickerFrequency));
            EnsureNormalizedFinite(_pulseAmplitude, nameof(_pulseAmplitude));
            EnsureFrequencyAtLeastMinimum(_pulseFrequency, nameof(_pulseFrequency));
        }

        private void OnValidate()
        {
            // An undefined mode falls back to Constant instead of throwing.
            if (!Enum.IsDefined(typeof(SceneLightAnimationMode), _animationMode))
            {
                _animationMode = SceneLightAnimationMode.Constant;
            }

            // Mathf.Max alone would not clear a NaN, so a non-finite intensity is replaced with 0
            // before clamping.
            if (!IsFinite(_intensity))
            {
                _intensity = 0f;
            }

            _intensity = Mathf.Max(0f, _intensity);
            _flickerAmplitude = Normalize01(_flickerAmplitude);
            _flickerFrequency = NormalizeFrequency(_flickerFrequency);
            _pulseAmplitude = Normalize01(_pulseAmplitude);
            _pulseFrequency = NormalizeFrequency(_pulseFrequency);
        }

        /// <summary>
        /// NaN or infinity gives 0; any other value is clamped. For example, 1.5 becomes 1 and -0.2
        /// becomes 0.
        /// </summary>
        private static float Normalize01(float value)
        {
            if (!IsFinite(value))
            {
                return 0f;
            }

            return Mathf.Clamp01(value);
        }

        /// <summary>
        /// A frequency never ends below 0.01. NaN, infinity and 0 all give 0.01, while 7.5 stays
        /// 7.5.
        /// </summary>
        private static float NormalizeFrequency(float value)
        {
            if (!IsFinite(value))
            {
                return MinimumFrequency;
            }

            return Mathf.Max(MinimumFrequency, value);
        }

        private static void EnsureFiniteNonNegative(float value, string fieldName)
        {
            if (!IsFinite(value) || value < 0f)
            {
                throw new InvalidOperationException(
                    $"SceneLightPresetSO содержит некорректное значение {fieldName}.");
            }
        }

        /// <summary>
        /// Accepts the closed range [0, 1], so exactly 0 or 1 passes while 1.0001, NaN or a
        /// negative value throws.
        /// </summary>
        private static void EnsureNormalizedFinite(float value, string fieldName)
        {
            if (!IsFinite(value) || value < 0f || value > 1f)
            {
                throw new InvalidOperationException(
                    $"SceneLightPresetSO содержит некорректное значение {fieldName}.");
            }
        }

        /// <summary>
        /// A frequency of exactly 0.01 passes, while 0.005, NaN or infinity throws.
        /// </summary>
        private static void EnsureFrequencyAtLeastMinimum(float value, string fieldName)
        {
            if (!IsFinite(value) || value < MinimumFrequency)
            {
                throw new InvalidOperationException(
                    $"SceneLightPresetSO содержит некорректное значение {fieldName}.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
