/*
 * Tunable numbers for the player's ranged shot. They cover damage, health cost and a multiplier
 * tied to maximum health, the preparation and recovery phases, and movement slowdown while active.
 * They also hold an optional blood crystal profile, aim locking, reach, projectile shape and
 * flight, and the knockback and hit reaction a hit causes. Normalize repairs the values in place
 * with helpers that replace non-finite input with defaults and clamp or fall back at each lower
 * bound. It then keeps projectile length at least the projectile diameter, while the multiplier
 * getter applies its own rule on every read.
 */
using System;
using Raid.Content.Gameplay.BloodCrystals;
using UnityEngine;
using UnityEngine.Serialization;

namespace Raid.Content.Gameplay.Definitions
{
    [Serializable]
    public sealed class PlayerRangedWeaponSettings
    {
        private const float MinimumPositiveValue = 0.01f;
        private const float DefaultBaseDamage = 10f;
        private const float DefaultHealthCost = 0f;
        private const float DefaultMaximumHealthDamageMultiplier = 1f;
        private const float DefaultPreparationDuration = 0.35f;
        private const float DefaultActiveMovementMultiplier = 0.9f;
        private const float DefaultRecoveryDuration = 0.45f;
        private const float DefaultMaxDistance = 8f;
        private const float DefaultProjectileSpawnOffset = 0.35f;
        private const float DefaultProjectileRadius = 0.15f;
        private const float DefaultProjectileLength = 1f;
        private const float DefaultProjectileSpeed = 10f;
        private const float DefaultProjectileLifetime = 1.5f;
        private const float DefaultBaseKnockbackVelocity = 6f;
        private const float DefaultHitReactionDuration = 0.25f;

        [Header("Damage")]
        [SerializeField]
        [Min(0f)]
        private float _baseDamage = DefaultBaseDamage;

        [SerializeField]
        [Min(0f)]
        private float _healthCost = DefaultHealthCost;

        /// <summary>
        /// Values below 1 are not clamped but reset to 1, both in Normalize and in the getter: 0.5
        /// becomes 1, while 2.5 is kept.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        private float _maximumHealthDamageMultiplier = DefaultMaximumHealthDamageMultiplier;

        [Header("Cycle")]
        [SerializeField]
        [Min(0f)]
        private float _preparationDuration = DefaultPreparationDuration;

        [Header("Movement")]
        [SerializeField]
        [Range(0f, 1f)]
        private float _activeMovementMultiplier = DefaultActiveMovementMultiplier;

        [SerializeField]
        [Min(0f)]
        [FormerlySerializedAs("_betweenShotsDuration")]
        private float _recoveryDuration = DefaultRecoveryDuration;

        [Header("Blood Crystal")]
        [SerializeField]
        private BloodCrystalSettingsSO _bloodCrystalProfile;

        [Header("Aiming")]
        [SerializeField]
        [Tooltip("Если включено, направление фиксируется в начале подготовки. Если выключено, оружие использует актуальный aim непосредственно перед выстрелом.")]
        private bool _lockAimOnPreparationStart;

        [Header("Range")]
        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _maxDistance = DefaultMaxDistance;

        [Header("Projectile")]
        [SerializeField]
        [Min(0f)]
        private float _projectileSpawnOffset = DefaultProjectileSpawnOffset;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _projectileRadius = DefaultProjectileRadius;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _projectileLength = DefaultProjectileLength;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _projectileSpeed = DefaultProjectileSpeed;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _projectileLifetime = DefaultProjectileLifetime;

        [Header("Impact")]
        [SerializeField]
        [Min(0f)]
        private float _baseKnockbackVelocity = DefaultBaseKnockbackVelocity;

        [SerializeField]
        [Min(0f)]
        private float _hitReactionDuration = DefaultHitReactionDuration;

        public float BaseDamage => _baseDamage;

        public float ActiveMovementMultiplier => _activeMovementMultiplier;

        public float HealthCost => _healthCost;
        /// <summary>
        /// Applies the multiplier rule on every read, so the returned value is at least 1 even if
        /// Normalize has not run.
        /// </summary>
        public float MaximumHealthDamageMultiplier => NormalizeDamageMultiplier(_maximumHealthDamageMultiplier);

        public float PreparationDuration => _preparationDuration;

        public float RecoveryDuration => _recoveryDuration;

        public BloodCrystalSettingsSO BloodCrystalProfile => _bloodCrystalProfile;

        public bool LockAimOnPreparationStart => _lockAimOnPreparationStart;

        public float MaxDistance => _maxDistance;

        public float ProjectileSpawnOffset => _projectileSpawnOffset;

        public float ProjectileRadius => _projectileRadius;

        public float ProjectileLength => _projectileLength;

        public float ProjectileSpeed => _projectileSpeed;

        public float ProjectileLifetime => _projectileLifetime;

        public float BaseKnockbackVelocity => _baseKnockbackVelocity;

        public float HitReactionDuration => _hitReactionDuration;

        public static PlayerRangedWeaponSettings CreateDefault() => new();

        internal void Normalize()
        {
            // Negative amounts clamp to 0 here rather than falling back: a base damage of -4
            // becomes 0, while NaN becomes 10.
            _baseDamage = NormalizeNonNegativeFinite(_baseDamage, DefaultBaseDamage);
            _healthCost = NormalizeNonNegativeFinite(_healthCost, DefaultHealthCost);
            _maximumHealthDamageMultiplier = NormalizeDamageMultiplier(_maximumHealthDamageMultiplier);
            _preparationDuration = NormalizeNonNegativeFinite(_preparationDuration, DefaultPreparationDuration);
            _recoveryDuration = NormalizeNonNegativeFinite(_recoveryDuration, DefaultRecoveryDuration);
            _maxDistance = NormalizePositiveFinite(_maxDistance, DefaultMaxDistance);
            _projectileSpawnOffset = NormalizeNonNegativeFinite(_projectileSpawnOffset, DefaultProjectileSpawnOffset);
            _projectileRadius = NormalizePositiveFinite(_projectileRadius, DefaultProjectileRadius);
            _projectileLength = NormalizePositiveFinite(_projectileLength, DefaultProjectileLength);
            // Finite values are clamped into [0, 1]; only NaN or infinity takes the default 0.9.
            _activeMovementMultiplier = NormalizeUnitInterval(
                _activeMovementMultiplier,
                DefaultActiveMovementMultiplier);

            // The diameter is computed in double so that doubling a huge radius cannot overflow to
            // float infinity. A radius of 2e38 gives 4e38, which is above float.MaxValue, so the
            // radius resets to 0.15 and the minimum length becomes 0.3.
            double minimumProjectileLength = _projectileRadius * 2d;
            if (minimumProjectileLength > float.MaxValue)
            {
                _projectileRadius = DefaultProjectileRadius;
                minimumProjectileLength = _projectileRadius * 2d;
            }

            // Stretches a short projectile to its diameter: a radius of 0.6 with a length of 1
            // gives a length of 1.2, and the diameter now fits in a float for the cast.
            if (_projectileLength < minimumProjectileLength)
            {
                _projectileLength = (float)minimumProjectileLength;
            }

            // Speed, lifetime and impact values do not depend on the length step, so running them
            // after it does not change their result.
            _projectileSpeed = NormalizePositiveFinite(_projectileSpeed, DefaultProjectileSpeed);
            _projectileLifetime = NormalizePositiveFinite(_projectileLifetime, DefaultProjectileLifetime);
            _baseKnockbackVelocity = NormalizeNonNegativeFinite(_baseKnockbackVelocity, DefaultBaseKnockbackVelocity);
            _hitReactionDuration = NormalizeNonNegativeFinite(_hitReactionDuration, DefaultHitReactionDuration);
        }

        /// <summary>
        /// Zero and negatives take the fallback instead of being clamped: a max distance of 0
        /// becomes 8.
        /// </summary>
        private static float NormalizePositiveFinite(float value, float fallback)
        {
            return !IsFinite(value) || value <= 0f ? fallback : value;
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
        /// Finite negatives become 0; only NaN and infinities take the fallback.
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
        /// Unlike the other helpers, this one has a fixed fallback of 1, which is the lowest
        /// accepted multiplier.
        /// </summary>
        private static float NormalizeDamageMultiplier(float value)
        {
            return !IsFinite(value) || value < 1f
                ? DefaultMaximumHealthDamageMultiplier
                : value;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
