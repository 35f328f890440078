using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    /// <summary>
    /// Authoring data for a creature's dash: speed, duration, cooldown and air dashes. Defaults
    /// match the runtime dash default (12 × 0.16 s, 0.2 s cooldown, one air dash).
    /// </summary>
    [Serializable]
    public sealed class CreatureDashSettings
    {
        private const float DefaultSpeed = 12f;
        private const float DefaultDuration = 0.16f;
        private const float DefaultCooldown = 0.2f;
        private const int DefaultAirDashCount = 1;

        [SerializeField]
        [Min(0.01f)]
        private float _speed = DefaultSpeed;

        [SerializeField]
        [Min(0.01f)]
        private float _duration = DefaultDuration;

        [SerializeField]
        [Min(0f)]
        private float _cooldown = DefaultCooldown;

        [SerializeField]
        [Min(0)]
        private int _airDashCount = DefaultAirDashCount;

        /// <summary>
        /// Gets dash speed in units per second.
        /// </summary>
        public float Speed => _speed;

        /// <summary>
        /// Gets dash duration in seconds.
        /// </summary>
        public float Duration => _duration;

        /// <summary>
        /// Gets the pause after a dash before the next one, in seconds.
        /// </summary>
        public float Cooldown => _cooldown;

        /// <summary>
        /// Gets how many dashes are allowed before landing again.
        /// </summary>
        public int AirDashCount => _airDashCount;

        /// <summary>
        /// Called by the owning movement settings: speed and duration that are not positive and
        /// finite take the defaults, a non-finite or negative cooldown takes its default, and a
        /// negative air dash count becomes 0.
        /// </summary>
        internal void Normalize()
        {
            _speed = IsFinite(_speed) && _speed > 0f ? _speed : DefaultSpeed;
            _duration = IsFinite(_duration) && _duration > 0f ? _duration : DefaultDuration;
            _cooldown = IsFinite(_cooldown) && _cooldown >= 0f ? _cooldown : DefaultCooldown;
            _airDashCount = Mathf.Max(0, _airDashCount);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
