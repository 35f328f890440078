/*
 * Holds the inspector-edited layout of a burst of projectile segments spread around the player,
 * plus the interception capabilities each segment carries. The properties return the stored fields
 * as they are, so the ranges described here hold only after Normalize has repaired the fields in
 * place. Normalize passes each float through a small helper that swaps NaN, infinite or
 * out-of-range input for the matching default constant. It then ties segment length to segment
 * radius.
 */
using System;
using Raid.Gameplay.Combat;
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    [Serializable]
    public sealed class ExplosiveBurstSettings
    {
        /// <summary>
        /// Used only as an inspector floor; the positive check in Normalize accepts any value above
        /// zero, so a smaller positive value set outside the inspector is kept.
        /// </summary>
        private const float MinimumPositiveValue = 0.0001f;
        private const int DefaultProjectileCount = 8;
        /// <summary>
        /// Fallback for a NaN or infinite angle; the angle field has no initializer, so it also
        /// starts at zero.
        /// </summary>
        private const float DefaultAngleOffsetDegrees = 0f;
        private const float DefaultSpawnOffset = 0.3f;
        private const float DefaultProjectileRadius = 0.08f;
        private const float DefaultProjectileLength = 0.65f;
        private const float DefaultProjectileSpeed = 14f;
        private const float DefaultProjectileLifetime = 0.8f;
        private const float DefaultProjectileMaxDistance = 6f;

        [SerializeField]
        [Min(1f)]
        private int _projectileCount = DefaultProjectileCount;

        [SerializeField]
        [Range(0f, 360f)]
        private float _angleOffsetDegrees;

        [SerializeField]
        [Min(0f)]
        private float _spawnOffset = DefaultSpawnOffset;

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

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _projectileMaxDistance = DefaultProjectileMaxDistance;

        /// <summary>
        /// New instances start with Destructible and Reflectable set; Normalize maps the
        /// all-bits-inverted None value back to this same pair and keeps every other combination.
        /// </summary>
        [SerializeField]
        private ProjectileInterceptionCapabilitiesAuthoring _interceptionCapabilities =
            ProjectileInterceptionCapabilitiesAuthoring.Destructible | ProjectileInterceptionCapabilitiesAuthoring.Reflectable;

        /// <summary>Количество действующих сегментов, расставленных по полному окружению.</summary>
        public int ProjectileCount => _projectileCount;

        /// <summary>Угол первого сегмента. 0 означает выравнивание по текущему направлению взгляда.</summary>
        public float AngleOffsetDegrees => _angleOffsetDegrees;

        /// <summary>Радиус точки появления относительно игрока.</summary>
        public float SpawnOffset => _spawnOffset;

        /// <summary>Половина ширины боковой поверхности каждого сегмента.</summary>
        public float ProjectileRadius => _projectileRadius;

        /// <summary>Полная длина сегмента вдоль кольца; всегда не меньше его диаметра.</summary>
        public float ProjectileLength => _projectileLength;

        /// <summary>Единообразная скорость расширения круга.</summary>
        public float ProjectileSpeed => _projectileSpeed;

        /// <summary>Время жизни каждого сегмента, если он раньше не встретил помеху.</summary>
        public float ProjectileLifetime => _projectileLifetime;

        /// <summary>Радиус максимального расширения кольца перед досрочным исчезновением.</summary>
        public float ProjectileMaxDistance => _projectileMaxDistance;

        /// <summary>Способность каждого сегмента обрабатывать чужие снаряды.</summary>
        public ProjectileInterceptionCapabilitiesAuthoring InterceptionCapabilities => _interceptionCapabilities;

        /// <summary>
        /// The returned instance carries the field initializer values, which match the default
        /// constants.
        /// </summary>
        public static ExplosiveBurstSettings CreateDefault() => new();

        internal void Normalize()
        {
            // Защита для Prefab, сериализованных до появления флага, по-прежнему даёт стандартное поведение укрытий.
            if (_interceptionCapabilities == ~ProjectileInterceptionCapabilitiesAuthoring.None)
            {
                _interceptionCapabilities = ProjectileInterceptionCapabilitiesAuthoring.Destructible | ProjectileInterceptionCapabilitiesAuthoring.Reflectable;
            }

            // Count is floored at 1 with no upper bound, so a zero or negative count becomes a
            // single segment.
            _projectileCount = Mathf.Max(1, _projectileCount);
            // Wraps the angle into [0, 360): -90 becomes 270 and 720 becomes 0, while NaN or
            // infinity gives 0.
            _angleOffsetDegrees = NormalizeAngle(_angleOffsetDegrees, DefaultAngleOffsetDegrees);
            _spawnOffset = NormalizeNonNegativeFinite(_spawnOffset, DefaultSpawnOffset);
            // Radius is normalized before length because the length step two lines below reads the
            // final radius.
            _projectileRadius = NormalizePositiveFinite(_projectileRadius, DefaultProjectileRadius);
            _projectileLength = NormalizePositiveFinite(_projectileLength, DefaultProjectileLength);
            // Keeps length at least the diameter: a radius of 0.5 with a length of 0.65 gives a
            // length of 1.0.
            _projectileLength = Mathf.Max(_projectileLength, _projectileRadius * 2f);
            _projectileSpeed = NormalizePositiveFinite(_projectileSpeed, DefaultProjectileSpeed);
            _projectileLifetime = NormalizePositiveFinite(_projectileLifetime, DefaultProjectileLifetime);
            _projectileMaxDistance = NormalizePositiveFinite(_projectileMaxDistance, DefaultProjectileMaxDistance);
        }

        /// <summary>
        /// Mathf.Repeat subtracts the largest multiple of 360 not above the value, so a finite
        /// result is never negative.
        /// </summary>
        private static float NormalizeAngle(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Repeat(value, 360f);
        }

        private static float NormalizePositiveFinite(float value, float fallback)
        {
            // Zero and negative values fall back to the default rather than being clamped: a
            // radius of -3 becomes 0.08.
            return !IsFinite(value) || value <= 0f ? fallback : value;
        }

        private static float NormalizeNonNegativeFinite(float value, float fallback)
        {
            // Zero is kept here, but a negative value is replaced by the default instead of 0: a
            // spawn offset of -1 becomes 0.3.
            return !IsFinite(value) || value < 0f ? fallback : value;
        }

        /// <summary>
        /// Finite means neither NaN nor positive or negative infinity.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
