/*
 * Holds a thrower enemy's weapon tuning, including an arced projectile described by minimum,
 * preferred and maximum arc heights. A new instance takes the Default constants, and the thrower
 * definition asset runs Normalize on validation. Normalize rewrites the fields in place and
 * replaces non-finite values, and values with the wrong sign, with defaults. It clamps projectile
 * radius, length and arc heights into the same bounds the Inspector Range attributes use. It then
 * makes the length cover the diameter and puts the three arc heights in non-decreasing order.
 */
using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    [Serializable]
    public sealed class EnemyThrowerWeaponSettings
    {
        /// <summary>
        /// Inspector floor for damage, range, speed and lifetime; Normalize only requires these
        /// values to be above zero.
        /// </summary>
        private const float MinimumPositiveValue = 0.0001f;
        private const float MinimumProjectileRadius = 0.02f;
        private const float MaximumProjectileRadius = 2f;
        private const float MinimumProjectileLength = 0.04f;
        private const float MaximumProjectileLength = 6f;
        private const float MinimumAuthoredArcHeight = 0.1f;
        private const float MaximumAuthoredArcHeight = 6f;
        private const float DefaultBaseDamage = 35f;
        private const float DefaultPreparationDuration = 1.2f;
        private const float DefaultBetweenShotsDuration = 0f;
        private const int DefaultMagazineSize = 1;
        private const float DefaultReloadDuration = 2.4f;
        private const float DefaultMaxDistance = 14f;
        private const float DefaultProjectileRadius = 0.16f;
        private const float DefaultProjectileLength = 1.8f;
        private const float DefaultProjectileSpeed = 11f;
        private const float DefaultMinimumArcHeight = 1f;
        private const float DefaultPreferredArcHeight = 2.2f;
        private const float DefaultMaximumArcHeight = 3f;
        private const float DefaultProjectileLifetime = 2.5f;
        private const float DefaultBaseKnockbackVelocity = 9f;
        private const float DefaultHitReactionDuration = 0.16f;
        private const float DefaultActiveMovementMultiplier = 0.65f;

        /// <summary>
        /// Damage must be positive here, so Normalize turns 0 into 35, whereas the other weapon
        /// settings accept 0.
        /// </summary>
        [SerializeField, Min(MinimumPositiveValue)] private float _baseDamage = DefaultBaseDamage;

        [SerializeField, Min(0f)] private float _preparationDuration = DefaultPreparationDuration;
        /// <summary>
        /// Has no initializer, so it starts at 0, which equals DefaultBetweenShotsDuration.
        /// </summary>
        [SerializeField, Min(0f)] private float _betweenShotsDuration;
        [SerializeField, Min(1)] private int _magazineSize = DefaultMagazineSize;
        [SerializeField, Min(0f)] private float _reloadDuration = DefaultReloadDuration;

        [SerializeField, Min(MinimumPositiveValue)] private float _maxDistance = DefaultMaxDistance;

        /// <summary>
        /// Radius bounds of 0.02..2 put twice the radius at no more than 4, below the length cap of
        /// 6, so the diameter rule in Normalize never pushes the length past that cap.
        /// </summary>
        [SerializeField, Range(MinimumProjectileRadius, MaximumProjectileRadius)] private float _projectileRadius = DefaultProjectileRadius;
        [SerializeField, Range(MinimumProjectileLength, MaximumProjectileLength)] private float _projectileLength = DefaultProjectileLength;
        [SerializeField, Min(MinimumPositiveValue)] private float _projectileSpeed = DefaultProjectileSpeed;
        [SerializeField, Range(MinimumAuthoredArcHeight, MaximumAuthoredArcHeight)] private float _minimumArcHeight = DefaultMinimumArcHeight;
        [SerializeField, Range(MinimumAuthoredArcHeight, MaximumAuthoredArcHeight)] private float _preferredArcHeight = DefaultPreferredArcHeight;
        [SerializeField, Range(MinimumAuthoredArcHeight, MaximumAuthoredArcHeight)] private float _maximumArcHeight = DefaultMaximumArcHeight;
        [SerializeField, Min(MinimumPositiveValue)] private float _projectileLifetime = DefaultProjectileLifetime;

        [SerializeField, Min(0f)] private float _baseKnockbackVelocity = DefaultBaseKnockbackVelocity;
        [SerializeField, Min(0f)] private float _hitReactionDuration = DefaultHitReactionDuration;

        [SerializeField, Range(0f, 1f)] private float _activeMovementMultiplier = DefaultActiveMovementMultiplier;

        [SerializeField] private ProjectileInterceptionCapabilitiesAuthoring _interceptionCapabilities =
            ProjectileInterceptionCapabilitiesAuthoring.Destructible |
            ProjectileInterceptionCapabilitiesAuthoring.Reflectable;

        public float BaseDamage => _baseDamage;
        public float PreparationDuration => _preparationDuration;
        public float BetweenShotsDuration => _betweenShotsDuration;
        public int MagazineSize => _magazineSize;
        public float ReloadDuration => _reloadDuration;
        public float MaxDistance => _maxDistance;
        public float ProjectileRadius => _projectileRadius;
        public float ProjectileLength => _projectileLength;
        public float ProjectileSpeed => _projectileSpeed;
        public float MinimumArcHeight => _minimumArcHeight;
        public float PreferredArcHeight => _preferredArcHeight;
        public float MaximumArcHeight => _maximumArcHeight;
        public float ProjectileLifetime => _projectileLifetime;
        public ProjectileInterceptionCapabilitiesAuthoring InterceptionCapabilities => _interceptionCapabilities;
        public float BaseKnockbackVelocity => _baseKnockbackVelocity;
        public float HitReactionDuration => _hitReactionDuration;
        public float ActiveMovementMultiplier => _activeMovementMultiplier;

        public static EnemyThrowerWeaponSettings CreateDefault()
        {
            return new EnemyThrowerWeaponSettings();
        }

        /// <summary>
        /// Steps run in dependency order: the radius before the length that must cover it, and each
        /// arc height clamped before the three are ordered.
        /// </summary>
        internal void Normalize()
        {
            // A flags value with every bit set reverts to Destructible plus Reflectable.
            if (_interceptionCapabilities == (ProjectileInterceptionCapabilitiesAuthoring)~0)
            {
                _interceptionCapabilities =
                    ProjectileInterceptionCapabilitiesAuthoring.Destructible |
                    ProjectileInterceptionCapabilitiesAuthoring.Reflectable;
            }

            _baseDamage = NormalizePositiveFinite(_baseDamage, DefaultBaseDamage);
            _preparationDuration = NormalizeNonNegativeFinite(_preparationDuration, DefaultPreparationDuration);
            _betweenShotsDuration = NormalizeNonNegativeFinite(_betweenShotsDuration, DefaultBetweenShotsDuration);
            // Zero or negative becomes 1, which is also the default here.
            _magazineSize = Mathf.Max(1, _magazineSize);
            _reloadDuration = NormalizeNonNegativeFinite(_reloadDuration, DefaultReloadDuration);
            _maxDistance = NormalizePositiveFinite(_maxDistance, DefaultMaxDistance);
            // A non-positive or non-finite radius takes 0.16 first, and then the clamp applies:
            // 0.005 becomes 0.02 and 3 becomes 2.
            _projectileRadius = Mathf.Clamp(
                NormalizePositiveFinite(_projectileRadius, DefaultProjectileRadius),
                MinimumProjectileRadius,
                MaximumProjectileRadius);
            _projectileLength = Mathf.Clamp(
                NormalizePositiveFinite(_projectileLength, DefaultProjectileLength),
                MinimumProjectileLength,
                MaximumProjectileLength);
            // Example: a radius of 1.5 with a length of 1.8 gives a length of 3.
            _projectileLength = Mathf.Max(_projectileLength, _projectileRadius * 2f);
            _projectileSpeed = NormalizePositiveFinite(_projectileSpeed, DefaultProjectileSpeed);
            _minimumArcHeight = NormalizeArcHeight(_minimumArcHeight, DefaultMinimumArcHeight);
            _preferredArcHeight = NormalizeArcHeight(_preferredArcHeight, DefaultPreferredArcHeight);
            _maximumArcHeight = NormalizeArcHeight(_maximumArcHeight, DefaultMaximumArcHeight);
            // Preferred is raised to at least minimum, then maximum to at least the new preferred,
            // so minimum ≤ preferred ≤ maximum holds afterwards and minimum is never lowered. For
            // example, heights of 3, 2 and 2.5 become 3, 3 and 3.
            _preferredArcHeight = Mathf.Max(_minimumArcHeight, _preferredArcHeight);
            _maximumArcHeight = Mathf.Max(_preferredArcHeight, _maximumArcHeight);
            _projectileLifetime = NormalizePositiveFinite(_projectileLifetime, DefaultProjectileLifetime);
            _baseKnockbackVelocity = NormalizeNonNegativeFinite(_baseKnockbackVelocity, DefaultBaseKnockbackVelocity);
            _hitReactionDuration = NormalizeNonNegativeFinite(_hitReactionDuration, DefaultHitReactionDuration);
            _activeMovementMultiplier = NormalizeFinite01(_activeMovementMultiplier, DefaultActiveMovementMultiplier);
        }

        /// <summary>
        /// Invalid input takes the fallback, and the result is then clamped to 0.1..6: 0 becomes
        /// the fallback, 0.05 becomes 0.1 and 9 becomes 6.
        /// </summary>
        private static float NormalizeArcHeight(float value, float fallback)
        {
            return Mathf.Clamp(
                NormalizePositiveFinite(value, fallback),
                MinimumAuthoredArcHeight,
                MaximumAuthoredArcHeight);
        }

        private static float NormalizePositiveFinite(float value, float fallback)
        {
            return IsFinite(value) && value > 0f ? value : fallback;
        }

        private static float NormalizeNonNegativeFinite(float value, float fallback)
        {
            // Negative values are replaced by the fallback, not clamped to zero.
            return IsFinite(value) && value >= 0f ? value : fallback;
        }

        /// <summary>
        /// NaN or infinity takes the fallback, 0.65 for the movement multiplier, and finite values
        /// are clamped into 0..1.
        /// </summary>
        private static float NormalizeFinite01(float value, float fallback)
        {
            return Mathf.Clamp01(IsFinite(value) ? value : fallback);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
