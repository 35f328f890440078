/*
 * Holds serializable Unity settings for world health bars: timing values in seconds for fill
 * smoothing, for the lag animation's damage and heal delays and catch-up durations, and for player
 * floating text. The private fields can be edited in the Inspector and are exposed read-only
 * through properties.
 */
using System;
using UnityEngine;

namespace Raid.Gameplay.Unity.Presentation
{
    [Serializable]
    public sealed class WorldHealthBarPresentationConfig
    {
        [SerializeField] private float _fillSmoothTime = 0.065f;
        [SerializeField] private float _lagDamageDelaySeconds = 0.2f;
        [SerializeField] private float _lagDamageCatchUpSeconds = 0.52f;
        [SerializeField] private float _lagHealDelaySeconds = 0.42f;
        [SerializeField] private float _lagHealCatchUpSeconds = 0.86f;
        [SerializeField] private float _playerFloatingTextDuration = 0.8f;

        public float FillSmoothTime => _fillSmoothTime;
        public float LagDamageDelaySeconds => _lagDamageDelaySeconds;
        public float LagDamageCatchUpSeconds => _lagDamageCatchUpSeconds;
        public float LagHealDelaySeconds => _lagHealDelaySeconds;
        public float LagHealCatchUpSeconds => _lagHealCatchUpSeconds;
        public float PlayerFloatingTextDuration => _playerFloatingTextDuration;

        /// <summary>
        /// Builds an instance in code with the same defaults as the serialized fields; the object
        /// initializer can set private fields because it runs inside the class. Nothing is checked
        /// here, but WorldHealthBarLagAnimator rejects negative delays and catch-up durations that
        /// are not positive.
        /// </summary>
        public static WorldHealthBarPresentationConfig CreateForTests(
            float fillSmoothTime = 0.065f,
            float lagDamageDelaySeconds = 0.2f,
            float lagDamageCatchUpSeconds = 0.52f,
            float lagHealDelaySeconds = 0.42f,
            float lagHealCatchUpSeconds = 0.86f,
            float playerFloatingTextDuration = 0.8f)
        {
            return new WorldHealthBarPresentationConfig
            {
                _fillSmoothTime = fillSmoothTime,
                _lagDamageDelaySeconds = lagDamageDelaySeconds,
                _lagDamageCatchUpSeconds = lagDamageCatchUpSeconds,
                _lagHealDelaySeconds = lagHealDelaySeconds,
                _lagHealCatchUpSeconds = lagHealCatchUpSeconds,
                _playerFloatingTextDuration = playerFloatingTextDuration,
            };
        }
    }
}
