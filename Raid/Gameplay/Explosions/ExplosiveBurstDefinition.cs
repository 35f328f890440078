/*
 * Holds the settings for a burst of projectiles released by an explosion: how many, an angle
 * offset, how far from the centre they spawn, their size, speed, lifetime, travel limit and which
 * interception flags they carry. The constructor checks each argument in turn and throws on the
 * first one that fails. IsInitialized repeats the same checks against the stored values, so a
 * default instance, with a count of zero and no flag set, reports false. Equality and hashing
 * cover every property plus the private flag.
 */
using System;
using Raid.Gameplay.Projectiles;

namespace Raid.Gameplay.Explosions
{
    public readonly struct ExplosiveBurstDefinition : IEquatable<ExplosiveBurstDefinition>
    {
        /// <summary>
        /// Only these two interception flags may appear on a burst projectile;
        /// IsValidInterceptionCapabilities rejects any value with a bit outside this mask.
        /// </summary>
        private const ProjectileInterceptionCapabilities
            SupportedInterceptionCapabilities =
                ProjectileInterceptionCapabilities.Destructible |
                ProjectileInterceptionCapabilities.Reflectable;

        /// <summary>
        /// Set only by the constructor; it distinguishes a built value from
        /// default(ExplosiveBurstDefinition).
        /// </summary>
        private readonly bool _isInitialized;

        public ExplosiveBurstDefinition(
            int projectileCount,
            float angleOffsetDegrees,
            float spawnOffset,
            float projectileRadius,
            float projectileLength,
            float projectileSpeed,
            float projectileLifetime,
            float projectileMaxDistance,
            ProjectileInterceptionCapabilities interceptionCapabilities)
        {
            // Zero or negative counts throw; there is no upper limit on the count here.
            if (projectileCount <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(projectileCount),
                    projectileCount,
                    "Количество projectile должно быть положительным.");
            }

            // The angle offset may be any finite value, negative included, while the spawn offset
            // may be zero but not negative; radius, speed, lifetime and maximum distance must all
            // be strictly positive.
            EnsureFinite(angleOffsetDegrees, nameof(angleOffsetDegrees));
            EnsureNonNegativeFinite(spawnOffset, nameof(spawnOffset));
            EnsurePositiveFinite(projectileRadius, nameof(projectileRadius));
            // Placed after the radius check so that a bad radius is reported under its own name
            // before the length comparison uses it.
            EnsureProjectileLength(projectileLength, projectileRadius);
            EnsurePositiveFinite(projectileSpeed, nameof(projectileSpeed));
            EnsurePositiveFinite(projectileLifetime, nameof(projectileLifetime));
            EnsurePositiveFinite(projectileMaxDistance, nameof(projectileMaxDistance));
            EnsureInterceptionCapabilities(interceptionCapabilities);

            ProjectileCount = projectileCount;
            AngleOffsetDegrees = angleOffsetDegrees;
            SpawnOffset = spawnOffset;
            ProjectileRadius = projectileRadius;
            ProjectileLength = projectileLength;
            ProjectileSpeed = projectileSpeed;
            ProjectileLifetime = projectileLifetime;
            ProjectileMaxDistance = projectileMaxDistance;
            InterceptionCapabilities = interceptionCapabilities;
            _isInitialized = true;
        }

        public int ProjectileCount { get; }

        public float AngleOffsetDegrees { get; }

        public float SpawnOffset { get; }

        public float ProjectileRadius { get; }

        public float ProjectileLength { get; }

        public float ProjectileSpeed { get; }

        public float ProjectileLifetime { get; }

        public float ProjectileMaxDistance { get; }

        public ProjectileInterceptionCapabilities InterceptionCapabilities { get; }

        /// <summary>
        /// Mirrors the constructor's checks on the stored values, so it is false for a default
        /// instance even though every property of that instance can be read.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized &&
            ProjectileCount > 0 &&
            IsFinite(AngleOffsetDegrees) &&
            IsNonNegativeFinite(SpawnOffset) &&
            IsPositiveFinite(ProjectileRadius) &&
            IsValidProjectileLength(
                ProjectileLength,
                ProjectileRadius) &&
            IsPositiveFinite(ProjectileSpeed) &&
            IsPositiveFinite(ProjectileLifetime) &&
            IsPositiveFinite(ProjectileMaxDistance) &&
            IsValidInterceptionCapabilities(InterceptionCapabilities);

        /// <summary>
        /// Floats are compared with ==, so values must match exactly; _isInitialized is included so
        /// a default instance never equals a constructed one.
        /// </summary>
        public bool Equals(ExplosiveBurstDefinition other) =>
            ProjectileCount == other.ProjectileCount &&
            AngleOffsetDegrees == other.AngleOffsetDegrees &&
            SpawnOffset == other.SpawnOffset &&
            ProjectileRadius == other.ProjectileRadius &&
            ProjectileLength == other.ProjectileLength &&
            ProjectileSpeed == other.ProjectileSpeed &&
            ProjectileLifetime == other.ProjectileLifetime &&
            ProjectileMaxDistance == other.ProjectileMaxDistance &&
            InterceptionCapabilities == other.InterceptionCapabilities &&
            _isInitialized == other._isInitialized;

        public override bool Equals(object obj) =>
            obj is ExplosiveBurstDefinition other && Equals(other);

        /// <summary>
        /// Starts from the count and folds each further field in with multiply-by-397 and XOR
        /// inside unchecked, so overflow wraps. It uses the same fields as Equals, so equal values
        /// hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = ProjectileCount;
                hashCode = hashCode * 397 ^ AngleOffsetDegrees.GetHashCode();
                hashCode = hashCode * 397 ^ SpawnOffset.GetHashCode();
                hashCode = hashCode * 397 ^ ProjectileRadius.GetHashCode();
                hashCode = hashCode * 397 ^ ProjectileLength.GetHashCode();
                hashCode = hashCode * 397 ^ ProjectileSpeed.GetHashCode();
                hashCode = hashCode * 397 ^ ProjectileLifetime.GetHashCode();
                hashCode = hashCode * 397 ^ ProjectileMaxDistance.GetHashCode();
                hashCode = hashCode * 397 ^ (int)InterceptionCapabilities;
                hashCode = hashCode * 397 ^ _isInitialized.GetHashCode();

                return hashCode;
            }
        }

        public static bool operator ==(
            ExplosiveBurstDefinition left,
            ExplosiveBurstDefinition right) =>
            left.Equals(right);

        public static bool operator !=(
            ExplosiveBurstDefinition left,
            ExplosiveBurstDefinition right) =>
            !left.Equals(right);

        private static void EnsureProjectileLength(
            float projectileLength,
            float projectileRadius)
        {
            if (!IsValidProjectileLength(
                    projectileLength,
                    projectileRadius))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(projectileLength),
                    projectileLength,
                    "Длина projectile должна быть конечной и не меньше его диаметра.");
            }
        }

        /// <summary>
        /// The length must cover at least the full diameter: with radius 0.5 the length must be at
        /// least 1.0, so 1.0 passes and 0.8 throws.
        /// </summary>
        private static bool IsValidProjectileLength(
            float projectileLength,
            float projectileRadius) =>
            IsPositiveFinite(projectileLength) &&
            projectileLength >= projectileRadius * 2.0f;

        private static void EnsureInterceptionCapabilities(
            ProjectileInterceptionCapabilities capabilities)
        {
            if (!IsValidInterceptionCapabilities(capabilities))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(capabilities),
                    capabilities,
                    "Explosion projectile содержит неизвестные interception capabilities.");
            }
        }

        /// <summary>
        /// Clears the supported bits and requires nothing to be left. A value with no bits set
        /// therefore passes, as do Destructible, Reflectable or both, while any other bit fails.
        /// </summary>
        private static bool IsValidInterceptionCapabilities(
            ProjectileInterceptionCapabilities capabilities) =>
            (capabilities & ~SupportedInterceptionCapabilities) == 0;

        /// <summary>
        /// These helpers throw with the parameter name passed in, so each exception names the
        /// argument that failed.
        /// </summary>
        private static void EnsureFinite(float value, string parameterName)
        {
            if (!IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным.");
            }
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsPositiveFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и положительным.");
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsNonNegativeFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
            }
        }

        /// <summary>
        /// The positive and non-negative checks both reuse IsFinite, so NaN and infinities fail
        /// before the sign comparison.
        /// </summary>
        private static bool IsPositiveFinite(float value) =>
            IsFinite(value) && value > 0.0f;

        private static bool IsNonNegativeFinite(float value) =>
            IsFinite(value) && value >= 0.0f;

        private static bool IsFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
