using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    /// <summary>
    /// Authoring data for an enemy's contact attack.
    /// Damage, knockback, and hit-stun values become runtime settings when the enemy instance is spawned.
    /// </summary>
    [Serializable]
    public sealed class EnemyContactAttackSettings
    {
        /// <summary>
        /// Floor for damage, so a contact hit always deals some damage.
        /// </summary>
        private const float MinimumPositiveValue = 0.01f;
        private const float DefaultDamage = 10f;
        private const float DefaultBaseKnockbackVelocity = 8f;
        private const float DefaultKnockbackAngleDegrees = 40f;
        private const float MinimumKnockbackAngleDegrees = 0f;
        private const float MaximumKnockbackAngleDegrees = 90f;
        private const float DefaultHitStunDuration = 0.2f;

        [SerializeField]
        [Min(0f)]
        private float _hitStunDuration = DefaultHitStunDuration;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _damage = DefaultDamage;

        [SerializeField]
        [Min(0f)]
        private float _baseKnockbackVelocity = DefaultBaseKnockbackVelocity;

        [SerializeField]
        [Range(MinimumKnockbackAngleDegrees, MaximumKnockbackAngleDegrees)]
        private float _knockbackAngleDegrees = DefaultKnockbackAngleDegrees;

        /// <summary>
        /// Gets the hit-stun duration in seconds.
        /// </summary>
        public float HitStunDuration => _hitStunDuration;

        /// <summary>
        /// Gets damage applied to a valid contact target.
        /// </summary>
        public float Damage => _damage;

        /// <summary>
        /// Gets base knockback strength before hitbox direction scaling.
        /// </summary>
        public float BaseKnockbackVelocity => _baseKnockbackVelocity;

        /// <summary>
        /// Gets knockback launch angle in degrees.
        /// </summary>
        public float KnockbackAngleDegrees => _knockbackAngleDegrees;

        /// <summary>
        /// Creates default contact attack settings for enemy definitions.
        /// </summary>
        public static EnemyContactAttackSettings CreateDefault()
        {
            return new EnemyContactAttackSettings();
        }

        /// <summary>
        /// Called by the owning enemy definition during validation. Finite values are clamped and
        /// only NaN or infinity take the defaults, e.g. damage 0 becomes 0.01.
        /// </summary>
        internal void Normalize()
        {
            _damage = NormalizePositiveFinite(_damage, DefaultDamage);
            _baseKnockbackVelocity = NormalizeNonNegativeFinite(
                _baseKnockbackVelocity,
                DefaultBaseKnockbackVelocity);
            _knockbackAngleDegrees = NormalizeAngle(
                _knockbackAngleDegrees,
                DefaultKnockbackAngleDegrees);
            _hitStunDuration = NormalizeNonNegativeFinite(_hitStunDuration, DefaultHitStunDuration);
        }

        private static float NormalizePositiveFinite(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Max(MinimumPositiveValue, value);
        }

        private static float NormalizeNonNegativeFinite(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Max(0f, value);
        }

        /// <summary>
        /// Finite angles are clamped to [0, 90] degrees, so -30 gives 0 and 120 gives 90.
        /// </summary>
        private static float NormalizeAngle(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Clamp(value, MinimumKnockbackAngleDegrees, MaximumKnockbackAngleDegrees);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
