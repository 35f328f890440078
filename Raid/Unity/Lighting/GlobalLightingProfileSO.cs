/*
 * Lighting profile asset holding a color, a non-negative intensity and a non-negative transition
 * duration. OnValidate, which Unity calls in the editor when the asset changes, silently repairs
 * bad values. ValidateConfiguration checks the same conditions and throws
 * InvalidOperationException instead, so a caller can reject an asset that was never repaired.
 */
using System;
using UnityEngine;

namespace Raid.Unity.Lighting
{
    [CreateAssetMenu(
        fileName = "GlobalLightingProfile",
        menuName = "Raid/Lighting/Global Lighting Profile")]
    public sealed class GlobalLightingProfileSO : ScriptableObject
    {
        [SerializeField] private Color _color = Color.white;
        [SerializeField, Min(0f)] private float _intensity = 1f;
        [SerializeField, Min(0f)] private float _transitionDuration = 0.75f;

        public Color Color => _color;

        public float Intensity => _intensity;

        public float TransitionDuration => _transitionDuration;

        public void ValidateConfiguration()
        {
            if (!IsFinite(_color))
            {
                throw new InvalidOperationException(
                    "GlobalLightingProfileSO содержит некорректный цвет.");
            }

            EnsureFiniteNonNegative(_intensity, nameof(_intensity));
            EnsureFiniteNonNegative(_transitionDuration, nameof(_transitionDuration));
        }

        private void OnValidate()
        {
            // A color with any NaN or infinite channel is reset to white rather than clamped
            // channel by channel.
            if (!IsFinite(_color))
            {
                _color = Color.white;
            }

            _intensity = NormalizeNonNegative(_intensity);
            _transitionDuration = NormalizeNonNegative(_transitionDuration);
        }

        /// <summary>
        /// Non-finite values become 0 and negatives are clamped to 0. For example, NaN gives 0, -2
        /// gives 0, and 1.5 stays 1.5.
        /// </summary>
        private static float NormalizeNonNegative(float value)
        {
            if (!IsFinite(value))
            {
                return 0f;
            }

            return Mathf.Max(0f, value);
        }

        /// <summary>
        /// fieldName comes from nameof on the private field, so the message names _intensity or
        /// _transitionDuration.
        /// </summary>
        private static void EnsureFiniteNonNegative(float value, string fieldName)
        {
            if (!IsFinite(value) || value < 0f)
            {
                throw new InvalidOperationException(
                    $"GlobalLightingProfileSO содержит некорректное значение {fieldName}.");
            }
        }

        private static bool IsFinite(Color color)
        {
            return IsFinite(color.r)
                && IsFinite(color.g)
                && IsFinite(color.b)
                && IsFinite(color.a);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
