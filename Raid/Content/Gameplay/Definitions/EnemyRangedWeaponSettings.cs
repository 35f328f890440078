/*
 * Holds the tunable numbers for an enemy ranged weapon (damage, firing cycle, aim lock, movement
 * slowdown, range, projectile shape and motion, hit impact) as a serializable block that Unity
 * stores inside its owning object. Field initializers give a new instance the Default constants,
 * and read-only properties expose the values. Normalize repairs the fields in place. Non-finite
 * values fall back to their defaults, and out-of-range ones are clamped or reset. It then makes
 * the projectile at least as long as its diameter.
 */
using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    [Serializable]
    public sealed class EnemyRangedWeaponSettings
    {
        /// <summary>
        /// Floor used by the Inspector Min attributes on the range and projectile fields; Normalize
        /// only requires these values to be above zero, so data that reaches it without passing
        /// through the Inspector can stay below this floor.
        /// </summary>
        private const float MinimumPositiveValue = 0.01f;
        private const float DefaultActiveMovementMultiplier = 0.9f;
        private const float DefaultBaseDamage = 10f;
        private const float DefaultPreparationDuration = 0.35f;
        private const float DefaultBetweenShotsDuration = 0.45f;
        private const int DefaultMagazineSize = 3;
        private const float DefaultReloadDuration = 1.5f;
        private const float DefaultMaxDistance = 8f;
        private const float DefaultProjectileSpawnOffset = 0.35f;
        private const float DefaultProjectileRadius = 0.15f;
        private const float DefaultProjectileLength = 1f;
        private const float DefaultProjectileSpeed = 10f;
        private const float DefaultProjectileLifetime = 1.5f;
        private const float DefaultBaseKnockbackVelocity = 6f;
        private const float DefaultHitReactionDuration = 0.25f;

        [Header("Damage")]
        [SerializeField, Min(0f)] private float _baseDamage = DefaultBaseDamage;

        [Header("Cycle")]
        [SerializeField, Min(0f)] private float _preparationDuration = DefaultPreparationDuration;

        [Header("Aiming")]
        [Tooltip("Если включено, направление фиксируется в начале подготовки. Если выключено, оружие сопровождает цель до момента выстрела.")]
        [SerializeField] private bool _lockAimOnPreparationStart = true;

        [SerializeField, Min(0f)] private float _betweenShotsDuration = DefaultBetweenShotsDuration;
        /// <summary>
        /// The Inspector keeps this at 1 or more, but Normalize resets a zero or negative count to
        /// 3, not to 1.
        /// </summary>
        [SerializeField, Min(1)] private int _magazineSize = DefaultMagazineSize;
        [SerializeField, Min(0f)] private float _reloadDuration = DefaultReloadDuration;

        [Header("Movement")]
        [SerializeField, Range(0f, 1f)] private float _activeMovementMultiplier = DefaultActiveMovementMultiplier;

        [Header("Range")]
        [SerializeField, Min(MinimumPositiveValue)] private float _maxDistance = DefaultMaxDistance;

        [Header("Projectile")]
        [SerializeField, Min(0f)] private float _projectileSpawnOffset = DefaultProjectileSpawnOffset;
        /// <summary>
        /// Defaults to the Destructible and Reflectable flags together; Normalize also restores
        /// this pair when the field has every bit set.
        /// </summary>
        [SerializeField] private ProjectileInterceptionCapabilitiesAuthoring _interceptionCapabilities =
            ProjectileInterceptionCapabilitiesAuthoring.Destructible |
            ProjectileInterceptionCapabilitiesAuthoring.Reflectable;

        [SerializeField, Min(MinimumPositiveValue)] private float _projectileRadius = DefaultProjectileRadius;

        [SerializeField, Min(MinimumPositiveValue)] private float _projectileLength = DefaultProjectileLength;
        [SerializeField, Min(MinimumPositiveValue)] private float _projectileSpeed = DefaultProjectileSpeed;
        [SerializeField, Min(MinimumPositiveValue)] private float _projectileLifetime = DefaultProjectileLifetime;

        [Header("Impact")]
        [SerializeField, Min(0f)] private float _baseKnockbackVelocity = DefaultBaseKnockbackVelocity;
        [SerializeField, Min(0f)] private float _hitReactionDuration = DefaultHitReactionDuration;

        public float BaseDamage => _baseDamage;
        public bool LockAimOnPreparationStart => _lockAimOnPreparationStart;
        public float PreparationDuration => _preparationDuration;
        public float BetweenShotsDuration => _betweenShotsDuration;
        public int MagazineSize => _magazineSize;
        public float ActiveMovementMultiplier => _activeMovementMultiplier;
        public float ReloadDuration => _reloadDuration;
        public float MaxDistance => _maxDistance;
        public float ProjectileSpawnOffset => _projectileSpawnOffset;
        public float ProjectileRadius => _projectileRadius;
        public float ProjectileLength => _projectileLength;
        public float ProjectileSpeed => _projectileSpeed;
        public float ProjectileLifetime => _projectileLifetime;
        public ProjectileInterceptionCapabilitiesAuthoring InterceptionCapabilities => _interceptionCapabilities;
        public float BaseKnockbackVelocity => _baseKnockbackVelocity;
        public float HitReactionDuration => _hitReactionDuration;

        /// <summary>
        /// Returns an instance holding the Default values from the field initializers; no
        /// normalization runs.
        /// </summary>
        public static EnemyRangedWeaponSettings CreateDefault()
        {
            return new EnemyRangedWeaponSettings();
        }

        /// <summary>
        /// Min and Range attributes only limit edits made in the Inspector, so this pass is what
        /// keeps serialized values valid when they are set another way. Each step writes back to
        /// its field, and a second call leaves the results unchanged.
        /// </summary>
        internal void Normalize()
        {
            if (_interceptionCapabilities == (ProjectileInterceptionCapabilitiesAuthoring)~0)
            {
                _interceptionCapabilities =
                    ProjectileInterceptionCapabilitiesAuthoring.Destructible |
                    ProjectileInterceptionCapabilitiesAuthoring.Reflectable;
            }

            _baseDamage = NormalizeNonNegativeFinite(_baseDamage, DefaultBaseDamage);
            _preparationDuration = NormalizeNonNegativeFinite(_preparationDuration, DefaultPreparationDuration);
            _betweenShotsDuration = NormalizeNonNegativeFinite(_betweenShotsDuration, DefaultBetweenShotsDuration);

            // Unlike the summoner and thrower settings, which raise a bad count to 1, this resets
            // it to the default, so 0 or -4 becomes 3.
            if (_magazineSize <= 0)
            {
                _magazineSize = DefaultMagazineSize;
            }

            _reloadDuration = NormalizeNonNegativeFinite(_reloadDuration, DefaultReloadDuration);
            _maxDistance = NormalizePositiveFinite(_maxDistance, DefaultMaxDistance);
            _projectileSpawnOffset = NormalizeNonNegativeFinite(_projectileSpawnOffset, DefaultProjectileSpawnOffset);
            _projectileRadius = NormalizePositiveFinite(_projectileRadius, DefaultProjectileRadius);
            _projectileLength = NormalizePositiveFinite(_projectileLength, DefaultProjectileLength);
            _activeMovementMultiplier = NormalizeUnitInterval(_activeMovementMultiplier, DefaultActiveMovementMultiplier);

            // The doubling is done in double precision so that a finite radius near float.MaxValue
            // cannot overflow. Radius and length were already normalized above, so this compares
            // valid numbers.
            double minimumProjectileLength = _projectileRadius * 2.0;
            // If twice the radius would not fit in a float, the radius falls back to 0.15 and the
            // minimum length becomes 0.3.
            if (minimumProjectileLength > float.MaxValue)
            {
                _projectileRadius = DefaultProjectileRadius;
                minimumProjectileLength = _projectileRadius * 2.0;
            }

            // Keeps the length at least the diameter: a radius of 0.4 with a length of 0.5 gives a
            // minimum of 0.8, so the length is raised to 0.8.
            if (_projectileLength < minimumProjectileLength)
            {
                _projectileLength = (float)minimumProjectileLength;
            }

            _projectileSpeed = NormalizePositiveFinite(_projectileSpeed, DefaultProjectileSpeed);
            _projectileLifetime = NormalizePositiveFinite(_projectileLifetime, DefaultProjectileLifetime);
            _baseKnockbackVelocity = NormalizeNonNegativeFinite(_baseKnockbackVelocity, DefaultBaseKnockbackVelocity);
            _hitReactionDuration = NormalizeNonNegativeFinite(_hitReactionDuration, DefaultHitReactionDuration);
        }

        /// <summary>
        /// Zero, negative, NaN or infinite input returns the fallback, so a max distance of 0
        /// becomes 8.
        /// </summary>
        private static float NormalizePositiveFinite(float value, float fallback)
        {
            if (!IsFinite(value) || value <= 0f)
            {
                return fallback;
            }

            return value;
        }

        /// <summary>
        /// Only non-finite input takes the fallback, and finite values are clamped into 0..1. For
        /// the movement multiplier, NaN becomes 0.9, 1.4 becomes 1 and -0.3 becomes 0.
        /// </summary>
        private static float NormalizeUnitInterval(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Clamp01(value);
        }

        /// <summary>
        /// Non-finite input takes the fallback, but a finite negative is clamped to 0 instead of
        /// being replaced. Damage of -2 becomes 0 here, whereas the summoner and thrower versions
        /// return the default.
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
        /// True for every value except NaN and the two infinities.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
