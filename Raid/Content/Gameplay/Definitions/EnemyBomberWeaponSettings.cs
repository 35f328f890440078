using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace Raid.Content.Gameplay.Definitions
{
    /// <summary>
    /// Authoring data for the small bomb thrown by a bomber and the shards released when it reaches its target.
    /// </summary>
    [Serializable]
    public sealed class EnemyBomberWeaponSettings
    {
        /// <summary>
        /// Unlike the other settings classes, this one's NormalizePositiveFinite resets values at
        /// or below zero to their defaults, so this constant only guards the inspector.
        /// </summary>
        private const float MinimumPositiveValue = 0.0001f;
        /// <summary>
        /// Inspector range limits; Normalize also clamps to them, so values that bypass the
        /// inspector end up inside them too.
        /// </summary>
        private const float MinimumBombRadius = 0.02f;
        private const float MaximumBombRadius = 2f;
        private const float MinimumBombLength = 0.04f;
        private const float MaximumBombLength = 6f;
        private const float MinimumAuthoredArcHeight = 0.1f;
        private const float MaximumAuthoredArcHeight = 6f;
        private const float DefaultShardDamage = 30f;
        private const float DefaultPrimaryExplosionDamage = 45f;
        private const float DefaultPrimaryExplosionRadius = 1.5f;
        private const float DefaultPreparationDuration = 1.25f;
        private const float DefaultBetweenShotsDuration = 0f;
        private const int DefaultMagazineSize = 1;
        private const float DefaultReloadDuration = 2.8f;
        private const float DefaultMaxDistance = 9f;
        private const float DefaultBombRadius = 0.24f;
        private const float DefaultBombLength = 0.5f;
        private const float DefaultBombLaunchSpeed = 8f;
        private const float DefaultMinimumArcHeight = 0.8f;
        private const float DefaultPreferredArcHeight = 1.7f;
        private const float DefaultMaximumArcHeight = 2.6f;
        private const float DefaultFuseDuration = 2f;
        private const float DefaultBaseKnockbackVelocity = 8f;
        private const float DefaultHitReactionDuration = 0.16f;
        private const float DefaultActiveMovementMultiplier = 0.55f;

        [Header("Damage")]
        [FormerlySerializedAs("_baseDamage")]
        [SerializeField]
        [Min(0f)]
        private float _shardDamage = DefaultShardDamage;

        [SerializeField]
        [Min(0f)]
        private float _primaryExplosionDamage = DefaultPrimaryExplosionDamage;

        [Header("Cycle")]
        [SerializeField]
        [Min(0f)]
        private float _preparationDuration = DefaultPreparationDuration;

        [SerializeField]
        [Min(0f)]
        private float _betweenShotsDuration = DefaultBetweenShotsDuration;

        [SerializeField]
        [Min(1)]
        private int _magazineSize = DefaultMagazineSize;

        [SerializeField]
        [Min(0f)]
        private float _reloadDuration = DefaultReloadDuration;

        [Header("Movement")]
        [SerializeField]
        [Range(0f, 1f)]
        private float _activeMovementMultiplier = DefaultActiveMovementMultiplier;

        [Header("Delivery")]
        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _maxDistance = DefaultMaxDistance;

        [SerializeField]
        [Range(MinimumBombRadius, MaximumBombRadius)]
        private float _bombRadius = DefaultBombRadius;

        [SerializeField]
        [Range(MinimumBombLength, MaximumBombLength)]
        private float _bombLength = DefaultBombLength;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _bombLaunchSpeed = DefaultBombLaunchSpeed;

        [SerializeField]
        [Range(MinimumAuthoredArcHeight, MaximumAuthoredArcHeight)]
        private float _minimumArcHeight = DefaultMinimumArcHeight;

        [SerializeField]
        [Range(MinimumAuthoredArcHeight, MaximumAuthoredArcHeight)]
        private float _preferredArcHeight = DefaultPreferredArcHeight;

        [SerializeField]
        [Range(MinimumAuthoredArcHeight, MaximumAuthoredArcHeight)]
        private float _maximumArcHeight = DefaultMaximumArcHeight;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _fuseDuration = DefaultFuseDuration;

        [Header("Primary Explosion")]
        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _primaryExplosionRadius = DefaultPrimaryExplosionRadius;

        [Header("Shard Burst")]
        [FormerlySerializedAs("_explosion")]
        [SerializeField]
        private ExplosiveBurstSettings _shardBurst = ExplosiveBurstSettings.CreateDefault();

        [Header("Impact")]
        [SerializeField]
        [Min(0f)]
        private float _baseKnockbackVelocity = DefaultBaseKnockbackVelocity;

        [SerializeField]
        [Min(0f)]
        private float _hitReactionDuration = DefaultHitReactionDuration;

        /// <summary>
        /// Runtime shard burst payload before enemy and bomb specific source/origin are applied.
        /// </summary>
        public float ShardDamage => _shardDamage;

        /// <summary>
        /// Runtime payload for the primary point explosion.
        /// </summary>
        public float PrimaryExplosionDamage => _primaryExplosionDamage;

        /// <summary>
        /// Time from entering an attack state to launching the thrown bomb.
        /// </summary>
        public float PreparationDuration => _preparationDuration;

        /// <summary>
        /// Delay between shots while magazine allows sustained fire.
        /// </summary>
        public float BetweenShotsDuration => _betweenShotsDuration;

        /// <summary>
        /// Shots available before reload is needed.
        /// </summary>
        public int MagazineSize => _magazineSize;

        /// <summary>
        /// Cooldown after a magazine empties.
        /// </summary>
        public float ReloadDuration => _reloadDuration;

        /// <summary>
        /// Fraction of max movement speed used while preparing and reloading.
        /// </summary>
        public float ActiveMovementMultiplier => _activeMovementMultiplier;

        /// <summary>
        /// Maximum throw distance used when shard delivery is launched in the runtime.
        /// </summary>
        public float MaxDistance => _maxDistance;

        /// <summary>
        /// Circular collision radius of the flying bomb sprite, in Unity units.
        /// </summary>
        public float BombRadius => _bombRadius;

        /// <summary>
        /// Nominal horizontal span of the relatively small flying bomb sprite, in Unity units.
        /// </summary>
        public float BombLength => _bombLength;

        /// <summary>
        /// Shared projectile travel speed for bomb launches.
        /// </summary>
        public float BombLaunchSpeed => _bombLaunchSpeed;

        /// <summary>
        /// Lowest close throw arc that can still clear local drag above the launch point.
        /// </summary>
        public float MinimumArcHeight => _minimumArcHeight;

        /// <summary>
        /// Preferred throw arc for mid-range launch angles.
        /// </summary>
        public float PreferredArcHeight => _preferredArcHeight;

        /// <summary>
        /// Highest arc allowed when flattening the throw at longer range.
        /// </summary>
        public float MaximumArcHeight => _maximumArcHeight;

        /// <summary>
        /// Remaining lifetime after the bomb reaches its target.
        /// </summary>
        public float FuseDuration => _fuseDuration;

        /// <summary>
        /// Radius of the point explosion gated by the gunnery check at the end of the fuse.
        /// </summary>
        public float PrimaryExplosionRadius => _primaryExplosionRadius;

        /// <summary>
        /// Shared point-explosion burst authoring used after the primary bomb fuse ends.
        /// </summary>
        public ExplosiveBurstSettings ShardBurst => _shardBurst;

        /// <summary>
        /// Base impulse strength used for bomber impacts.
        /// </summary>
        public float BaseKnockbackVelocity => _baseKnockbackVelocity;

        /// <summary>
        /// Bomber hitstun duration.
        /// </summary>
        public float HitReactionDuration => _hitReactionDuration;

        /// <summary>
        /// Creates default bomb authoring for a content definition.
        /// </summary>
        public static EnemyBomberWeaponSettings CreateDefault()
        {
            return new EnemyBomberWeaponSettings();
        }

        /// <summary>
        /// Here an invalid value, such as a negative, zero where positivity is required, or
        /// non-finite, is replaced by its default rather than clamped. For example, a fuse of 0
        /// becomes 2, not a tiny positive number.
        /// </summary>
        internal void Normalize()
        {
            _shardDamage = NormalizeNonNegativeFinite(_shardDamage, DefaultShardDamage);
            _primaryExplosionDamage = NormalizeNonNegativeFinite(
                _primaryExplosionDamage,
                DefaultPrimaryExplosionDamage);
            _preparationDuration = NormalizeNonNegativeFinite(_preparationDuration, DefaultPreparationDuration);
            _betweenShotsDuration = NormalizeNonNegativeFinite(_betweenShotsDuration, DefaultBetweenShotsDuration);
            // An integer cannot be NaN, so it is only floored at one shot per magazine.
            _magazineSize = Mathf.Max(1, _magazineSize);
            _reloadDuration = NormalizeNonNegativeFinite(_reloadDuration, DefaultReloadDuration);
            // A non-finite value takes the default; a finite value is clamped to [0, 1].
            _activeMovementMultiplier = NormalizeFinite01(
                _activeMovementMultiplier,
                DefaultActiveMovementMultiplier);
            _maxDistance = NormalizePositiveFinite(_maxDistance, DefaultMaxDistance);
            // Invalid values take the default first and are then clamped to the authored range,
            // e.g. 5 gives 2.
            _bombRadius = Mathf.Clamp(
                NormalizePositiveFinite(_bombRadius, DefaultBombRadius),
                MinimumBombRadius,
                MaximumBombRadius);
            _bombLength = Mathf.Clamp(
                NormalizePositiveFinite(_bombLength, DefaultBombLength),
                MinimumBombLength,
                MaximumBombLength);
            // Must follow both clamps: the length is never shorter than the diameter. For example,
            // radius 0.4 with length 0.5 gives length 0.8. This can exceed the inspector range
            // only if radius exceeds 3, which the clamp above prevents.
            _bombLength = Mathf.Max(_bombLength, _bombRadius * 2f);
            _bombLaunchSpeed = NormalizePositiveFinite(_bombLaunchSpeed, DefaultBombLaunchSpeed);
            // All three heights are normalized before ordering, so the ordering below compares
            // values that are already in range.
            _minimumArcHeight = NormalizeArcHeight(_minimumArcHeight, DefaultMinimumArcHeight);
            _preferredArcHeight = NormalizeArcHeight(_preferredArcHeight, DefaultPreferredArcHeight);
            _maximumArcHeight = NormalizeArcHeight(_maximumArcHeight, DefaultMaximumArcHeight);
            // The order matters: preferred is raised to minimum first, then maximum to preferred,
            // giving min ≤ preferred ≤ max. For example, 2.0, 1.0 and 1.5 become 2.0, 2.0 and 2.0.
            _preferredArcHeight = Mathf.Max(_minimumArcHeight, _preferredArcHeight);
            _maximumArcHeight = Mathf.Max(_preferredArcHeight, _maximumArcHeight);
            _fuseDuration = NormalizePositiveFinite(_fuseDuration, DefaultFuseDuration);
            _primaryExplosionRadius = NormalizePositiveFinite(
                _primaryExplosionRadius,
                DefaultPrimaryExplosionRadius);

            // Unity can leave a nested serializable field null on old assets, so it is recreated
            // before normalization.
            if (_shardBurst == null)
            {
                _shardBurst = ExplosiveBurstSettings.CreateDefault();
            }

            _shardBurst.Normalize();
            _baseKnockbackVelocity = NormalizeNonNegativeFinite(
                _baseKnockbackVelocity,
                DefaultBaseKnockbackVelocity);
            _hitReactionDuration = NormalizeNonNegativeFinite(
                _hitReactionDuration,
                DefaultHitReactionDuration);
        }

        /// <summary>
        /// Non-positive or non-finite values take the fallback, and the result is then clamped to
        /// [0.1, 6].
        /// </summary>
        private static float NormalizeArcHeight(float value, float fallback)
        {
            return Mathf.Clamp(
                NormalizePositiveFinite(value, fallback),
                MinimumAuthoredArcHeight,
                MaximumAuthoredArcHeight);
        }

        /// <summary>
        /// Zero counts as invalid here and returns the fallback, unlike the clamping helpers in the
        /// other settings classes.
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
        /// Negatives return the fallback rather than 0; for example, a preparation duration of -1
        /// becomes 1.25.
        /// </summary>
        private static float NormalizeNonNegativeFinite(float value, float fallback)
        {
            if (!IsFinite(value) || value < 0f)
            {
                return fallback;
            }

            return value;
        }

        /// <summary>
        /// The fallback is also passed through Clamp01, so the result is always within [0, 1].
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
