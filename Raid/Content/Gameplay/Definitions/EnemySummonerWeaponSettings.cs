/*
 * Holds a summoner enemy's weapon tuning: damage, shot cycle, projectile size, a projectile speed
 * with an initial and a final value, lifetime, homing limits and impact. A new instance takes the
 * Default constants. Normalize runs when the summoner definition asset is validated and rewrites
 * fields in place. Non-finite values, and values with the wrong sign, are replaced by defaults
 * rather than clamped. The magazine size and homing deviation are clamped instead. It also
 * enforces two cross-field rules: the projectile is at least as long as its diameter, and the
 * final speed never exceeds the initial speed.
 */
using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    [Serializable]
    public sealed class EnemySummonerWeaponSettings
    {
        private const float DefaultDamage = 20f;
        /// <summary>
        /// Preparation defaults to zero, unlike the ranged and thrower weapon settings.
        /// </summary>
        private const float DefaultPreparationDuration = 0f;
        private const float DefaultBetweenShotsDuration = 0.14f;
        private const int DefaultMagazineSize = 3;
        private const float DefaultReloadDuration = 3f;
        private const float DefaultProjectileSpawnOffset = 0.25f;
        private const float DefaultProjectileRadius = 0.16f;
        private const float DefaultProjectileLength = 0.45f;
        private const float DefaultInitialProjectileSpeed = 13f;
        private const float DefaultFinalProjectileSpeed = 5f;
        private const float DefaultProjectileLifetime = 2.6f;
        private const float DefaultHomingTurnRate = 90f;
        private const float DefaultMaximumHomingDeviation = 65f;
        private const float DefaultBaseKnockbackVelocity = 5f;
        private const float DefaultHitReactionDuration = 0.12f;

        [Header("Damage")]
        [SerializeField, Min(0f)] private float _damage = DefaultDamage;

        [Header("Cycle")]
        [SerializeField, Min(0f)] private float _preparationDuration = DefaultPreparationDuration;
        [SerializeField, Min(0f)] private float _betweenShotsDuration = DefaultBetweenShotsDuration;
        [SerializeField, Min(1)] private int _magazineSize = DefaultMagazineSize;
        [SerializeField, Min(0f)] private float _reloadDuration = DefaultReloadDuration;

        [Header("Projectile")]
        [SerializeField, Min(0f)] private float _projectileSpawnOffset = DefaultProjectileSpawnOffset;
        [SerializeField, Min(0.01f)] private float _projectileRadius = DefaultProjectileRadius;
        /// <summary>
        /// The Inspector floor of 0.02 is twice the 0.01 radius floor, matching the rule in
        /// Normalize that the length covers the diameter.
        /// </summary>
        [SerializeField, Min(0.02f)] private float _projectileLength = DefaultProjectileLength;
        [SerializeField, Min(0.01f)] private float _initialProjectileSpeed = DefaultInitialProjectileSpeed;
        [SerializeField, Min(0.01f)] private float _finalProjectileSpeed = DefaultFinalProjectileSpeed;
        [SerializeField, Min(0.01f)] private float _projectileLifetime = DefaultProjectileLifetime;
        [SerializeField] private ProjectileInterceptionCapabilitiesAuthoring _interceptionCapabilities =
            ProjectileInterceptionCapabilitiesAuthoring.Destructible |
            ProjectileInterceptionCapabilitiesAuthoring.Reflectable;

        [Header("Homing")]
        [SerializeField, Min(0.01f)] private float _homingTurnRateDegreesPerSecond = DefaultHomingTurnRate;
        [SerializeField, Range(0f, 180f)] private float _maximumHomingDeviationDegrees = DefaultMaximumHomingDeviation;

        [Header("Impact")]
        [SerializeField, Min(0f)] private float _baseKnockbackVelocity = DefaultBaseKnockbackVelocity;
        [SerializeField, Min(0f)] private float _hitReactionDuration = DefaultHitReactionDuration;

        public ProjectileInterceptionCapabilitiesAuthoring InterceptionCapabilities => _interceptionCapabilities;

        public float Damage => _damage;
        public float PreparationDuration => _preparationDuration;
        public float BetweenShotsDuration => _betweenShotsDuration;
        public int MagazineSize => _magazineSize;
        public float ReloadDuration => _reloadDuration;
        public float ProjectileSpawnOffset => _projectileSpawnOffset;
        public float ProjectileRadius => _projectileRadius;
        public float ProjectileLength => _projectileLength;
        public float InitialProjectileSpeed => _initialProjectileSpeed;
        public float FinalProjectileSpeed => _finalProjectileSpeed;
        public float ProjectileLifetime => _projectileLifetime;
        public float HomingTurnRateDegreesPerSecond => _homingTurnRateDegreesPerSecond;
        public float MaximumHomingDeviationDegrees => _maximumHomingDeviationDegrees;
        public float BaseKnockbackVelocity => _baseKnockbackVelocity;
        public float HitReactionDuration => _hitReactionDuration;

        /// <summary>
        /// Returns an instance holding the Default values; no normalization runs.
        /// </summary>
        public static EnemySummonerWeaponSettings CreateDefault()
        {
            return new EnemySummonerWeaponSettings();
        }

        /// <summary>
        /// Order matters here: radius is normalized before length is compared with it, and initial
        /// speed is normalized before it caps the final speed.
        /// </summary>
        internal void Normalize()
        {
            // A flags value with every bit set reverts to Destructible plus Reflectable, the same
            // pair the initializer uses.
            if (_interceptionCapabilities == (ProjectileInterceptionCapabilitiesAuthoring)~0)
            {
                _interceptionCapabilities =
                    ProjectileInterceptionCapabilitiesAuthoring.Destructible |
                    ProjectileInterceptionCapabilitiesAuthoring.Reflectable;
            }

            _damage = NormalizeNonNegativeFinite(_damage, DefaultDamage);
            _preparationDuration = NormalizeNonNegativeFinite(_preparationDuration, DefaultPreparationDuration);
            _betweenShotsDuration = NormalizeNonNegativeFinite(_betweenShotsDuration, DefaultBetweenShotsDuration);
            // Zero or negative sizes become 1, not the default of 3.
            _magazineSize = Mathf.Max(1, _magazineSize);
            _reloadDuration = NormalizeNonNegativeFinite(_reloadDuration, DefaultReloadDuration);
            _projectileSpawnOffset = NormalizeNonNegativeFinite(_projectileSpawnOffset, DefaultProjectileSpawnOffset);
            _projectileRadius = NormalizePositiveFinite(_projectileRadius, DefaultProjectileRadius);
            _projectileLength = NormalizePositiveFinite(_projectileLength, DefaultProjectileLength);
            // Example: a radius of 0.3 with a length of 0.45 gives a length of 0.6.
            _projectileLength = Mathf.Max(_projectileLength, _projectileRadius * 2f);
            _initialProjectileSpeed = NormalizePositiveFinite(_initialProjectileSpeed, DefaultInitialProjectileSpeed);
            _finalProjectileSpeed = NormalizePositiveFinite(_finalProjectileSpeed, DefaultFinalProjectileSpeed);
            // Keeps the projectile from ending faster than it starts. An initial speed of 8 with a
            // final speed of 12 gives a final speed of 8, while the defaults of 13 and 5 are left
            // unchanged.
            _finalProjectileSpeed = Mathf.Min(_finalProjectileSpeed, _initialProjectileSpeed);
            _projectileLifetime = NormalizePositiveFinite(_projectileLifetime, DefaultProjectileLifetime);
            _homingTurnRateDegreesPerSecond = NormalizePositiveFinite(_homingTurnRateDegreesPerSecond, DefaultHomingTurnRate);
            // A non-finite angle takes 65 before clamping; 200 becomes 180 and -10 becomes 0.
            _maximumHomingDeviationDegrees = Mathf.Clamp(
                IsFinite(_maximumHomingDeviationDegrees) ? _maximumHomingDeviationDegrees : DefaultMaximumHomingDeviation,
                0f,
                180f);
            _baseKnockbackVelocity = NormalizeNonNegativeFinite(_baseKnockbackVelocity, DefaultBaseKnockbackVelocity);
            _hitReactionDuration = NormalizeNonNegativeFinite(_hitReactionDuration, DefaultHitReactionDuration);
        }

        private static float NormalizePositiveFinite(float value, float fallback)
        {
            // Zero fails the test as well, so an initial speed of 0 becomes 13.
            return IsFinite(value) && value > 0f ? value : fallback;
        }

        private static float NormalizeNonNegativeFinite(float value, float fallback)
        {
            // Negative, NaN or infinite input returns the fallback, so -0.5 for reload becomes 3.
            return IsFinite(value) && value >= 0f ? value : fallback;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
