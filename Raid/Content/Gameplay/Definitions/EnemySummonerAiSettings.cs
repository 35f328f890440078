/*
 * Stores a summoner enemy's base and engaged aggro radii and its expand and return durations, with
 * defaults from the constants. Normalize replaces invalid values with defaults and stops the
 * engaged radius from being smaller than the base radius.
 */
using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    [Serializable]
    public sealed class EnemySummonerAiSettings
    {
        private const float DefaultBaseAggroRadius = 9f;
        private const float DefaultEngagedAggroRadius = 14f;
        private const float DefaultExpandDuration = 0.45f;
        private const float DefaultReturnDuration = 2f;

        [SerializeField, Min(0.01f)] private float _baseAggroRadius = DefaultBaseAggroRadius;
        [SerializeField, Min(0.01f)] private float _engagedAggroRadius = DefaultEngagedAggroRadius;
        [SerializeField, Min(0f)] private float _expandDuration = DefaultExpandDuration;
        [SerializeField, Min(0f)] private float _returnDuration = DefaultReturnDuration;

        public float BaseAggroRadius => _baseAggroRadius;
        public float EngagedAggroRadius => _engagedAggroRadius;
        public float ExpandDuration => _expandDuration;
        public float ReturnDuration => _returnDuration;

        public static EnemySummonerAiSettings CreateDefault()
        {
            return new EnemySummonerAiSettings();
        }

        internal void Normalize()
        {
            // The base radius is settled first so the comparison two steps later uses a valid
            // value.
            _baseAggroRadius = NormalizePositiveFinite(_baseAggroRadius, DefaultBaseAggroRadius);
            _engagedAggroRadius = NormalizePositiveFinite(_engagedAggroRadius, DefaultEngagedAggroRadius);
            // Example: base 9 with engaged 5 gives engaged 9, while engaged 14 stays 14.
            _engagedAggroRadius = Mathf.Max(_baseAggroRadius, _engagedAggroRadius);
            _expandDuration = NormalizeNonNegativeFinite(_expandDuration, DefaultExpandDuration);
            _returnDuration = NormalizeNonNegativeFinite(_returnDuration, DefaultReturnDuration);
        }

        private static float NormalizePositiveFinite(float value, float fallback)
        {
            // Zero also fails the test, so a base radius of 0 becomes 9.
            return IsFinite(value) && value > 0f ? value : fallback;
        }

        private static float NormalizeNonNegativeFinite(float value, float fallback)
        {
            // A negative duration is replaced by its default here, not clamped, so -1 for the
            // return duration becomes 2.
            return IsFinite(value) && value >= 0f ? value : fallback;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
