/*
 * Holds the immutable, validated values needed to launch a projectile: the attack, spawn position,
 * motion, capsule radius and length, lifetime, interception capabilities and impact follow-up.
 * Every constructor funnels into the last one. The direction-based overloads first build a linear
 * motion from direction, speed and max distance, and omitted capabilities default to None and
 * omitted follow-up to default. Direction, Speed and MaxDistance are read back from the motion
 * rather than stored. Invalid input throws from the constructor, and IsInitialized repeats the
 * same checks so that a default instance reports false.
 */
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Projectiles;
using System;

namespace Raid.Gameplay.Unity.Projectiles
{
    /// <summary>
    /// Immutable runtime-данные для запуска projectile.
    /// </summary>
    public readonly struct ProjectileLaunchData2D
    {
        /// <summary>
        /// Only these flags may be set; any other bit in the capabilities is rejected.
        /// </summary>
        private const ProjectileInterceptionCapabilities SupportedInterceptionCapabilities
            = ProjectileInterceptionCapabilities.Destructible
                | ProjectileInterceptionCapabilities.Reflectable;

        /// <summary>
        /// False in a default value of the struct, because default skips every constructor. It is
        /// set only at the end of a constructor after all checks have passed.
        /// </summary>
        private readonly bool _isInitialized;

        public ProjectileLaunchData2D(
            CreatureAttackPayload attack,
            WorldPosition2D spawnPosition,
            AimDirection2D direction,
            float projectileRadius,
            float projectileLength,
            float speed,
            float lifetime,
            float maxDistance)
            : this(
                attack,
                spawnPosition,
                direction,
                projectileRadius,
                projectileLength,
                speed,
                lifetime,
                maxDistance,
                ProjectileInterceptionCapabilities.None,
                default)
        {
        }

        public ProjectileLaunchData2D(
            CreatureAttackPayload attack,
            WorldPosition2D spawnPosition,
            AimDirection2D direction,
            float projectileRadius,
            float projectileLength,
            float speed,
            float lifetime,
            float maxDistance,
            ProjectileImpactFollowUp impactFollowUp)
            : this(
                attack,
                spawnPosition,
                direction,
                projectileRadius,
                projectileLength,
                speed,
                lifetime,
                maxDistance,
                ProjectileInterceptionCapabilities.None,
                impactFollowUp)
        {
        }

        public ProjectileLaunchData2D(
            CreatureAttackPayload attack,
            WorldPosition2D spawnPosition,
            AimDirection2D direction,
            float projectileRadius,
            float projectileLength,
            float speed,
            float lifetime,
            float maxDistance,
            ProjectileInterceptionCapabilities interceptionCapabilities)
            : this(
                attack,
                spawnPosition,
                direction,
                projectileRadius,
                projectileLength,
                speed,
                lifetime,
                maxDistance,
                interceptionCapabilities,
                default)
        {
        }

        /// <summary>
        /// CreateLinear runs in the constructor initializer, so it executes before any check in the
        /// target constructor's body.
        /// </summary>
        public ProjectileLaunchData2D(
            CreatureAttackPayload attack,
            WorldPosition2D spawnPosition,
            AimDirection2D direction,
            float projectileRadius,
            float projectileLength,
            float speed,
            float lifetime,
            float maxDistance,
            ProjectileInterceptionCapabilities interceptionCapabilities,
            ProjectileImpactFollowUp impactFollowUp)
            : this(
                attack,
                spawnPosition,
                ProjectileMotion2D.CreateLinear(direction, speed, maxDistance),
                projectileRadius,
                projectileLength,
                lifetime,
                interceptionCapabilities,
                impactFollowUp)
        {
        }

        public ProjectileLaunchData2D(
            CreatureAttackPayload attack,
            WorldPosition2D spawnPosition,
            ProjectileMotion2D motion,
            float projectileRadius,
            float projectileLength,
            float lifetime)
            : this(
                attack,
                spawnPosition,
                motion,
                projectileRadius,
                projectileLength,
                lifetime,
                ProjectileInterceptionCapabilities.None,
                default)
        {
        }

        public ProjectileLaunchData2D(
            CreatureAttackPayload attack,
            WorldPosition2D spawnPosition,
            ProjectileMotion2D motion,
            float projectileRadius,
            float projectileLength,
            float lifetime,
            ProjectileInterceptionCapabilities interceptionCapabilities)
            : this(
                attack,
                spawnPosition,
                motion,
                projectileRadius,
                projectileLength,
                lifetime,
                interceptionCapabilities,
                default)
        {
        }

        /// <summary>
        /// Checks run in order (attack, motion, spawn coordinates, radius, length, lifetime,
        /// capabilities), and the first failure throws. Properties are assigned only after every
        /// check passes. The attack must be initialized and carry a source entity, and the motion
        /// must be initialized.
        /// </summary>
        public ProjectileLaunchData2D(
            CreatureAttackPayload attack,
            WorldPosition2D spawnPosition,
            ProjectileMotion2D motion,
            float projectileRadius,
            float projectileLength,
            float lifetime,
            ProjectileInterceptionCapabilities interceptionCapabilities,
            ProjectileImpactFollowUp impactFollowUp)
        {
            if (!attack.IsInitialized || !attack.HasSourceEntity)
            {
                throw new ArgumentException("Projectile attack должен содержать инициализированный source.", nameof(attack));
            }

            if (!motion.IsInitialized)
            {
                throw new ArgumentException("Projectile motion должен быть инициализирован.", nameof(motion));
            }

            EnsureFinite(spawnPosition.X, nameof(spawnPosition));
            EnsureFinite(spawnPosition.Y, nameof(spawnPosition));
            EnsurePositiveFinite(projectileRadius, nameof(projectileRadius));
            // Length is tip to tip and must be at least the diameter, matching the capsule rule in
            // ProjectileInterceptionGeometry2D. For example, radius 0.25 requires a length of at
            // least 0.5.
            EnsureProjectileLength(projectileLength, projectileRadius);
            EnsurePositiveFinite(lifetime, nameof(lifetime));
            EnsureInterceptionCapabilities(interceptionCapabilities);

            Attack = attack;
            SpawnPosition = spawnPosition;
            Motion = motion;
            ProjectileRadius = projectileRadius;
            ProjectileLength = projectileLength;
            Lifetime = lifetime;
            InterceptionCapabilities = interceptionCapabilities;
            ImpactFollowUp = impactFollowUp;
            _isInitialized = true;
        }

        public CreatureAttackPayload Attack { get; }
        public WorldPosition2D SpawnPosition { get; }
        public ProjectileMotion2D Motion { get; }
        /// <summary>
        /// Taken from the motion's initial direction; Speed and MaxDistance are likewise read from
        /// Motion.
        /// </summary>
        public AimDirection2D Direction => Motion.InitialDirection;
        public float ProjectileRadius { get; }
        public float ProjectileLength { get; }
        public float Speed => Motion.InitialSpeed;
        public float Lifetime { get; }
        public float MaxDistance => Motion.MaxTravelDistance;
        public ProjectileInterceptionCapabilities InterceptionCapabilities { get; }
        public ProjectileImpactFollowUp ImpactFollowUp { get; }
        /// <summary>
        /// Built from the same X and Y components as the launch direction.
        /// </summary>
        public CreatureHitDirection2D HitDirection => new(Direction.X, Direction.Y);
        /// <summary>
        /// True when the attack names an intended target.
        /// </summary>
        public bool IsTargetLocked => Attack.HasIntendedTarget;
        /// <summary>
        /// Recomputes every constructor rule instead of trusting the flag alone. Default instances,
        /// and any instance whose attack or motion no longer reports itself initialized, therefore
        /// return false.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized &&
            Attack.IsInitialized &&
            Attack.HasSourceEntity &&
            Motion.IsInitialized &&
            IsFinite(SpawnPosition.X) &&
            IsFinite(SpawnPosition.Y) &&
            IsPositiveFinite(ProjectileRadius) &&
            IsValidProjectileLength(ProjectileLength, ProjectileRadius) &&
            IsPositiveFinite(Lifetime) &&
            IsValidInterceptionCapabilities(InterceptionCapabilities);

        private static void EnsureInterceptionCapabilities(ProjectileInterceptionCapabilities capabilities)
        {
            if (!IsValidInterceptionCapabilities(capabilities))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(capabilities),
                    capabilities,
                    "Projectile содержит неизвестные interception capabilities.");
            }
        }

        /// <summary>
        /// Masks out the supported flags and requires nothing to remain. Example: Destructible |
        /// Reflectable leaves None and passes, while any extra flag leaves its bit set and fails.
        /// </summary>
        private static bool IsValidInterceptionCapabilities(ProjectileInterceptionCapabilities capabilities)
            => (capabilities & ~SupportedInterceptionCapabilities) == ProjectileInterceptionCapabilities.None;

        private static void EnsureProjectileLength(float projectileLength, float projectileRadius)
        {
            if (!IsValidProjectileLength(projectileLength, projectileRadius))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(projectileLength),
                    projectileLength,
                    "Длина projectile должна быть конечной и не меньше его диаметра.");
            }
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsPositiveFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и положительным.");
            }
        }

        private static void EnsureFinite(float value, string parameterName)
        {
            if (!IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным.");
            }
        }

        /// <summary>
        /// Radius is checked here as well, so an invalid radius also makes the length invalid. A
        /// length equal to the diameter is allowed.
        /// </summary>
        private static bool IsValidProjectileLength(float projectileLength, float projectileRadius)
        {
            if (!IsPositiveFinite(projectileLength) || !IsPositiveFinite(projectileRadius))
            {
                return false;
            }

            var diameter = projectileRadius * 2f;
            return projectileLength >= diameter;
        }

        /// <summary>
        /// NaN and the infinities fail IsFinite, so they never count as positive.
        /// </summary>
        private static bool IsPositiveFinite(float value)
        {
            return IsFinite(value) && value > 0f;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
