/*
 * Validates and carries the full set of launch parameters for one homing projectile as an
 * immutable value. The constructor checks every argument before assigning anything and throws on
 * the first rule that is broken. IsInitialized re-evaluates the same rules on the stored values,
 * so a default value of the struct, whose flag is false, is rejected by consumers. The attack must
 * name both a source and an intended target, speed may only stay constant or decrease, and
 * interception flags are limited to the two supported bits.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Projectiles;

namespace Raid.Gameplay.Unity.Projectiles.Homing
{
    /// <summary>
    /// Полные runtime-данные запуска одного наводящегося снаряда.
    /// </summary>
    public readonly struct HomingProjectileLaunchData2D
    {
        /// <summary>
        /// Mask of the only interception flags a homing projectile may carry; any other bit makes
        /// the value invalid.
        /// </summary>
        private const ProjectileInterceptionCapabilities SupportedInterceptionCapabilities =
            ProjectileInterceptionCapabilities.Destructible
            | ProjectileInterceptionCapabilities.Reflectable;

        /// <summary>
        /// Stays false in default(HomingProjectileLaunchData2D), which is how an unconstructed
        /// value is told apart from one built through the constructor.
        /// </summary>
        private readonly bool _isInitialized;

        public HomingProjectileLaunchData2D(
            CreatureAttackPayload attack,
            WorldPosition2D spawnPosition,
            AimDirection2D initialDirection,
            float projectileRadius,
            float projectileLength,
            float initialSpeed,
            float finalSpeed,
            float lifetime,
            float turnRateDegreesPerSecond,
            float maximumDeviationDegrees,
            ProjectileInterceptionCapabilities interceptionCapabilities =
                ProjectileInterceptionCapabilities.None)
        {
            // A homing projectile needs both a locked target to steer at and a source entity, so
            // an attack lacking either is refused before any other argument is looked at.
            if (!attack.IsInitialized || !attack.HasSourceEntity || !attack.HasIntendedTarget)
            {
                throw new ArgumentException(
                    "Homing projectile требует target-locked attack с source.",
                    nameof(attack));
            }

            if (!initialDirection.IsInitialized)
            {
                throw new ArgumentException(
                    "Начальное направление должно быть инициализировано.",
                    nameof(initialDirection));
            }

            EnsureInterceptionCapabilities(interceptionCapabilities);

            // The spawn position only has to be finite; any coordinate, including the origin, is
            // accepted.
            EnsureFinite(spawnPosition.X, nameof(spawnPosition));
            EnsureFinite(spawnPosition.Y, nameof(spawnPosition));
            EnsurePositiveFinite(projectileRadius, nameof(projectileRadius));
            // Runs after the radius check so the radius is already known to be positive; the
            // length must cover at least the diameter, e.g. radius 0.25 requires a length of 0.5
            // or more.
            EnsureProjectileLength(projectileLength, projectileRadius);
            EnsurePositiveFinite(initialSpeed, nameof(initialSpeed));
            EnsurePositiveFinite(finalSpeed, nameof(finalSpeed));

            // Speed may fall during flight or stay constant but never rise: with initial speed 12,
            // a final speed of 8 or 12 passes and 15 throws.
            if (finalSpeed > initialSpeed)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(finalSpeed),
                    finalSpeed,
                    "Финальная скорость не может превышать начальную.");
            }

            EnsurePositiveFinite(lifetime, nameof(lifetime));
            // A turn rate of zero is refused, since the value must be strictly positive.
            EnsurePositiveFinite(
                turnRateDegreesPerSecond,
                nameof(turnRateDegreesPerSecond));
            // Unlike the turn rate, the deviation may be zero.
            EnsureDeviation(maximumDeviationDegrees);

            // Assignment starts only after every check has passed.
            Attack = attack;
            SpawnPosition = spawnPosition;
            InitialDirection = initialDirection;
            ProjectileRadius = projectileRadius;
            ProjectileLength = projectileLength;
            InitialSpeed = initialSpeed;
            FinalSpeed = finalSpeed;
            Lifetime = lifetime;
            TurnRateDegreesPerSecond = turnRateDegreesPerSecond;
            MaximumDeviationDegrees = maximumDeviationDegrees;
            InterceptionCapabilities = interceptionCapabilities;
            _isInitialized = true;
        }

        public CreatureAttackPayload Attack { get; }

        public ProjectileInterceptionCapabilities InterceptionCapabilities { get; }

        public WorldPosition2D SpawnPosition { get; }

        public AimDirection2D InitialDirection { get; }

        public float ProjectileRadius { get; }

        public float ProjectileLength { get; }

        public float InitialSpeed { get; }

        public float FinalSpeed { get; }

        public float Lifetime { get; }

        public float TurnRateDegreesPerSecond { get; }

        public float MaximumDeviationDegrees { get; }

        public bool IsInitialized
        {
            get
            {
                // Repeats the constructor's rules on the stored values, so a struct obtained
                // through default reports false instead of passing zero sizes and speeds along.
                return _isInitialized
                       && Attack.IsInitialized
                       && Attack.HasSourceEntity
                       && Attack.HasIntendedTarget
                       && InitialDirection.IsInitialized
                       && IsPositiveFinite(ProjectileRadius)
                       && IsValidProjectileLength(ProjectileLength, ProjectileRadius)
                       && IsPositiveFinite(InitialSpeed)
                       && IsPositiveFinite(FinalSpeed)
                       && FinalSpeed <= InitialSpeed
                       && IsPositiveFinite(Lifetime)
                       && IsPositiveFinite(TurnRateDegreesPerSecond)
                       && IsValidDeviation(MaximumDeviationDegrees)
                       && IsValidInterceptionCapabilities(InterceptionCapabilities);
            }
        }

        private static void EnsureProjectileLength(float length, float radius)
        {
            if (!IsValidProjectileLength(length, radius))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(length),
                    length,
                    "Длина projectile должна быть не меньше его диаметра.");
            }
        }

        private static bool IsValidProjectileLength(float length, float radius)
        {
            // The radius is checked again here because IsInitialized calls this directly, without
            // the constructor's earlier radius check.
            return IsPositiveFinite(length)
                   && IsPositiveFinite(radius)
                   && length >= radius * 2f;
        }

        private static void EnsureDeviation(float value)
        {
            if (!IsValidDeviation(value))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    value,
                    "Homing deviation должен находиться в диапазоне [0, 180].");
            }
        }

        private static bool IsValidDeviation(float value)
        {
            // Both ends are inclusive, so 0 and 180 pass; NaN and infinities fail through
            // IsFinite.
            return IsFinite(value) && value >= 0f && value <= 180f;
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

        private static void EnsureInterceptionCapabilities(
            ProjectileInterceptionCapabilities capabilities)
        {
            if (!IsValidInterceptionCapabilities(capabilities))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(capabilities),
                    capabilities,
                    "Homing projectile содержит неизвестные interception capabilities.");
            }
        }

        private static bool IsValidInterceptionCapabilities(
            ProjectileInterceptionCapabilities capabilities)
        {
            // Clears the supported bits and requires nothing to remain: None, Destructible,
            // Reflectable and their combination pass, and any other bit fails.
            return (capabilities & ~SupportedInterceptionCapabilities)
                   == ProjectileInterceptionCapabilities.None;
        }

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

        private static bool IsPositiveFinite(float value)
        {
            return IsFinite(value) && value > 0f;
        }

        private static bool IsFinite(float value)
        {
            // Rejects NaN and both infinities; every range check here goes through it, so
            // non-finite input never reaches a comparison.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
