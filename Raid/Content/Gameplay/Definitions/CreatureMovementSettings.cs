/*
 * Holds one creature's serialized movement tuning and repairs it in place, so the getters return
 * usable numbers. The player factory keeps the field initializers, and the enemy factory overrides
 * only the five horizontal speed and acceleration fields. NormalizePlayerDefaults and
 * NormalizeEnemyDefaults both route into one Normalize. It replaces NaN or infinite values with a
 * default and clamps finite ones into range. It then keeps fast fall no slower than normal fall
 * and normalizes the nested dash settings.
 */
using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    /// <summary>
    /// Authoring data for a creature's horizontal movement, dash timing, jump behaviour,
    /// and falling speeds.
    /// </summary>
    [Serializable]
    public sealed class CreatureMovementSettings
    {
        /// <summary>
        /// Floor for fields that must stay above zero; the Min attributes on both fall speeds and
        /// NormalizePositiveFinite both use it, so an authored 0 becomes 0.01.
        /// </summary>
        private const float MinimumPositiveValue = 0.01f;

        /// <summary>
        /// Player and enemy defaults differ only for horizontal speed and the four acceleration and
        /// deceleration rates; the jump, fall and backpedal defaults below are shared by both.
        /// </summary>
        private const float DefaultPlayerMaximumHorizontalSpeed = 4f;
        private const float DefaultEnemyMaximumHorizontalSpeed = 3f;
        private const float DefaultPlayerGroundAcceleration = 20f;
        private const float DefaultEnemyGroundAcceleration = 10f;
        private const float DefaultPlayerGroundDeceleration = 20f;
        private const float DefaultEnemyGroundDeceleration = 10f;
        private const float DefaultPlayerAirAcceleration = 20f;
        private const float DefaultEnemyAirAcceleration = 10f;
        private const float DefaultPlayerAirDeceleration = 20f;
        private const float DefaultEnemyAirDeceleration = 10f;
        private const float DefaultJumpSpeed = 10f;
        private const float DefaultCoyoteTime = 0.12f;
        private const float DefaultJumpBufferTime = 0.12f;
        private const float DefaultJumpCutMultiplier = 0.5f;
        private const float DefaultMaximumFallSpeed = 20f;
        private const float DefaultFastFallAcceleration = 30f;
        private const float DefaultMaximumFastFallSpeed = 28f;
        private const float DefaultBackpedalMovementMultiplier = 0.9f;

        /// <summary>
        /// Field initializers use the player constants, so a plain constructor call yields player
        /// tuning; the Min and Range attributes limit Inspector input only, and Normalize enforces
        /// the same bounds in code.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float _maximumHorizontalSpeed = DefaultPlayerMaximumHorizontalSpeed;

        [SerializeField]
        [Min(0f)]
        private float _groundAcceleration = DefaultPlayerGroundAcceleration;

        [SerializeField]
        [Min(0f)]
        private float _groundDeceleration = DefaultPlayerGroundDeceleration;

        [SerializeField]
        [Min(0f)]
        private float _airAcceleration = DefaultPlayerAirAcceleration;

        [SerializeField]
        [Min(0f)]
        private float _airDeceleration = DefaultPlayerAirDeceleration;

        /// <summary>
        /// Kept in 0..1 by the Range attribute and again by NormalizeUnitInterval, so a stored 1.4
        /// becomes 1 and -0.2 becomes 0.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        private float _backpedalMovementMultiplier = DefaultBackpedalMovementMultiplier;

        [SerializeField]
        [Min(0f)]
        private float _jumpSpeed = DefaultJumpSpeed;

        [SerializeField]
        [Min(0f)]
        private float _coyoteTime = DefaultCoyoteTime;

        [SerializeField]
        [Min(0f)]
        private float _jumpBufferTime = DefaultJumpBufferTime;

        [SerializeField]
        [Range(0f, 1f)]
        private float _jumpCutMultiplier = DefaultJumpCutMultiplier;

        /// <summary>
        /// Both fall-speed caps use the positive floor rather than 0, and Normalize also raises
        /// _maximumFastFallSpeed to at least this value.
        /// </summary>
        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _maximumFallSpeed = DefaultMaximumFallSpeed;

        [SerializeField]
        [Min(0f)]
        private float _fastFallAcceleration = DefaultFastFallAcceleration;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _maximumFastFallSpeed = DefaultMaximumFastFallSpeed;

        /// <summary>
        /// A missing reference here is replaced with a new instance inside Normalize before the
        /// dash settings' own Normalize runs.
        /// </summary>
        [SerializeField]
        private CreatureDashSettings _dash = new CreatureDashSettings();

        /// <summary>
        /// Gets maximum horizontal speed.
        /// </summary>
        public float MaximumHorizontalSpeed => _maximumHorizontalSpeed;

        /// <summary>
        /// Gets ground acceleration per second.
        /// </summary>
        public float GroundAcceleration => _groundAcceleration;

        /// <summary>
        /// Gets ground deceleration per second.
        /// </summary>
        public float GroundDeceleration => _groundDeceleration;

        /// <summary>
        /// Gets air acceleration per second.
        /// </summary>
        public float AirAcceleration => _airAcceleration;

        /// <summary>
        /// Gets air deceleration per second.
        /// </summary>
        public float AirDeceleration => _airDeceleration;

        /// <summary>
        /// Gets initial vertical velocity for a jump.
        /// </summary>
        public float JumpSpeed => _jumpSpeed;

        /// <summary>
        /// Gets coyote time in seconds.
        /// </summary>
        public float CoyoteTime => _coyoteTime;

        /// <summary>
        /// Gets jump input buffer duration in seconds.
        /// </summary>
        public float JumpBufferTime => _jumpBufferTime;

        /// <summary>
        /// Gets the upward velocity retained after releasing jump early.
        /// </summary>
        public float JumpCutMultiplier => _jumpCutMultiplier;

        /// <summary>
        /// Gets maximum downward speed from normal gravity.
        /// </summary>
        public float MaximumFallSpeed => _maximumFallSpeed;

        /// <summary>
        /// Gets extra acceleration applied while fast fall is held in the air.
        /// </summary>
        public float FastFallAcceleration => _fastFallAcceleration;

        /// <summary>
        /// Gets maximum downward speed while fast fall is held.
        /// </summary>
        public float MaximumFastFallSpeed => _maximumFastFallSpeed;

        /// <summary>
        /// Gets dash settings.
        /// </summary>
        public CreatureDashSettings Dash => _dash;

        /// <summary>
        /// Gets the fraction of maximum movement speed used when the creature is moving backwards while aiming.
        /// </summary>
        public float BackpedalMovementMultiplier => _backpedalMovementMultiplier;

        /// <summary>
        /// Creates default settings for the player definition.
        /// </summary>
        public static CreatureMovementSettings CreatePlayerDefault()
        {
            // Every field keeps its initializer, and those initializers are the player constants.
            return new CreatureMovementSettings();
        }

        /// <summary>
        /// Creates default settings for enemy definitions that use acceleration-based movement.
        /// </summary>
        public static CreatureMovementSettings CreateEnemyDefault()
        {
            // The object initializer may set private fields because it runs inside this class;
            // only the five horizontal fields change, so enemies share the player's jump, fall,
            // backpedal and dash defaults.
            return new CreatureMovementSettings
            {
                _maximumHorizontalSpeed = DefaultEnemyMaximumHorizontalSpeed,
                _groundAcceleration = DefaultEnemyGroundAcceleration,
                _groundDeceleration = DefaultEnemyGroundDeceleration,
                _airAcceleration = DefaultEnemyAirAcceleration,
                _airDeceleration = DefaultEnemyAirDeceleration
            };
        }

        /// <summary>
        /// The two entry points differ only in the horizontal fallbacks they pass. Those fallbacks
        /// replace only non-finite values, so an enemy's finite authored speed of -1 becomes 0, not
        /// 3.
        /// </summary>
        internal void NormalizePlayerDefaults()
        {
            Normalize(
                DefaultPlayerMaximumHorizontalSpeed,
                DefaultPlayerGroundAcceleration,
                DefaultPlayerGroundDeceleration,
                DefaultPlayerAirAcceleration,
                DefaultPlayerAirDeceleration);
        }

        internal void NormalizeEnemyDefaults()
        {
            Normalize(
                DefaultEnemyMaximumHorizontalSpeed,
                DefaultEnemyGroundAcceleration,
                DefaultEnemyGroundDeceleration,
                DefaultEnemyAirAcceleration,
                DefaultEnemyAirDeceleration);
        }

        /// <summary>
        /// Each field is repaired on its own before the cross-field rule, because a NaN fall speed
        /// would make the later comparison false and slip through unchanged.
        /// </summary>
        private void Normalize(
            float defaultMaximumHorizontalSpeed,
            float defaultGroundAcceleration,
            float defaultGroundDeceleration,
            float defaultAirAcceleration,
            float defaultAirDeceleration)
        {
            // Non-finite values take the caller's fallback and finite negatives are clamped to 0,
            // so -5 becomes 0 while NaN becomes 4 for a player.
            _maximumHorizontalSpeed = NormalizeNonNegativeFinite(_maximumHorizontalSpeed, defaultMaximumHorizontalSpeed);
            _groundAcceleration = NormalizeNonNegativeFinite(_groundAcceleration, defaultGroundAcceleration);
            _groundDeceleration = NormalizeNonNegativeFinite(_groundDeceleration, defaultGroundDeceleration);
            _airAcceleration = NormalizeNonNegativeFinite(_airAcceleration, defaultAirAcceleration);
            _airDeceleration = NormalizeNonNegativeFinite(_airDeceleration, defaultAirDeceleration);

            _jumpSpeed = NormalizeNonNegativeFinite(_jumpSpeed, DefaultJumpSpeed);
            _coyoteTime = NormalizeNonNegativeFinite(_coyoteTime, DefaultCoyoteTime);
            _jumpBufferTime = NormalizeNonNegativeFinite(_jumpBufferTime, DefaultJumpBufferTime);
            // Unit-interval values are clamped rather than reset, so 1.5 becomes 1 while infinity
            // becomes the 0.5 default.
            _jumpCutMultiplier = NormalizeUnitInterval(_jumpCutMultiplier, DefaultJumpCutMultiplier);
            _maximumFallSpeed = NormalizePositiveFinite(_maximumFallSpeed, DefaultMaximumFallSpeed);
            _fastFallAcceleration = NormalizeNonNegativeFinite(_fastFallAcceleration, DefaultFastFallAcceleration);
            _maximumFastFallSpeed = NormalizePositiveFinite(_maximumFastFallSpeed, DefaultMaximumFastFallSpeed);
            _backpedalMovementMultiplier = NormalizeUnitInterval(
                _backpedalMovementMultiplier,
                DefaultBackpedalMovementMultiplier);

            // With a fall cap of 20 and a fast-fall cap of 15, the fast-fall cap is raised to 20.
            if (_maximumFastFallSpeed < _maximumFallSpeed)
            {
                _maximumFastFallSpeed = _maximumFallSpeed;
            }

            if (_dash == null)
            {
                _dash = new CreatureDashSettings();
            }

            // Runs after the null replacement, so there is always an instance to call.
            _dash.Normalize();
        }

        /// <summary>
        /// Returns the fallback only for NaN or infinity; any finite value comes back unchanged, or
        /// as 0 if negative.
        /// </summary>
        private static float NormalizeNonNegativeFinite(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Max(0f, value);
        }

        /// <summary>
        /// Same shape, but the floor is MinimumPositiveValue: 0 gives 0.01 and 7 stays 7.
        /// </summary>
        private static float NormalizePositiveFinite(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Max(MinimumPositiveValue, value);
        }

        private static float NormalizeUnitInterval(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Clamp01(value);
        }

        /// <summary>
        /// Rejects NaN and both infinities, so even float.MaxValue counts as finite and is kept.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
