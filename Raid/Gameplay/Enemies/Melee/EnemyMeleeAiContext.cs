/*
 * Immutable per-tick input for EnemyMeleeAi.FixedTick. The constructor rejects a bad delta time,
 * velocity, facing, attack radius or preferred-distance fraction with ArgumentOutOfRangeException.
 * Derived properties give what the AI asks for: whether a target exists and is visible, the
 * preferred approach distance and the observed distance. The shorter constructor sets not grounded
 * and zero velocity. A default-constructed instance reports IsInitialized as false, which
 * FixedTick rejects.
 */
using System;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Enemies.Melee
{
    /// <summary>
    /// Read-only снимок состояния enemy и внешнего мира для одного fixed-tick AI.
    /// Context описывает наблюдения; он не мутирует Condition или movement-компоненты.
    /// </summary>
    public readonly struct EnemyMeleeAiContext
    {
        /// <summary>
        /// Stays false in default(EnemyMeleeAiContext), since only the constructor sets it.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// With IsGrounded false, TickReturningHome never rebases home and never runs its stuck
        /// timer for contexts built by this overload.
        /// </summary>
        public EnemyMeleeAiContext(
            float fixedDeltaTime,
            Core.Space.WorldPosition2D ownerPosition,
            HorizontalFacing currentFacing,
            EnemyTargetSnapshot target,
            bool hasLineOfSight,
            EnemyTargetingObservation targetingObservation,
            float attackRadius,
            float preferredDistancePercent)
            : this(
                fixedDeltaTime,
                ownerPosition,
                false,
                0f,
                currentFacing,
                target,
                hasLineOfSight,
                targetingObservation,
                attackRadius,
                preferredDistancePercent)
        {
        }

        public EnemyMeleeAiContext(
            float fixedDeltaTime,
            Core.Space.WorldPosition2D ownerPosition,
            bool isGrounded,
            float horizontalVelocity,
            HorizontalFacing currentFacing,
            EnemyTargetSnapshot target,
            bool hasLineOfSight,
            EnemyTargetingObservation targetingObservation,
            float attackRadius,
            float preferredDistancePercent)
        {
            // Zero is allowed; a zero delta leaves every AI timer unchanged for that tick.
            if (!IsNonNegativeFinite(fixedDeltaTime))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(fixedDeltaTime),
                    fixedDeltaTime,
                    "Fixed delta time должен быть конечным и неотрицательным.");
            }

            if (!IsFinite(horizontalVelocity))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(horizontalVelocity),
                    horizontalVelocity,
                    "Горизонтальная скорость должна быть конечной.");
            }

            EnsureFacing(currentFacing);

            if (!IsNonNegativeFinite(attackRadius))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(attackRadius),
                    attackRadius,
                    "Радиус атаки должен быть конечным и неотрицательным.");
            }

            // Fraction of AttackRadius in (0,1]; e.g. 0.5 with radius 3 makes the enemy approach
            // to 1.5 before it starts attacking.
            if (!IsPositiveFinite(preferredDistancePercent) ||
                preferredDistancePercent > 1f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(preferredDistancePercent),
                    preferredDistancePercent,
                    "Процент целевой дистанции должен быть больше 0 и не больше 1.");
            }

            FixedDeltaTime = fixedDeltaTime;
            OwnerPosition = ownerPosition;
            IsGrounded = isGrounded;
            HorizontalVelocity = horizontalVelocity;
            CurrentFacing = currentFacing;
            // Target and targeting observation are stored without checks; an uninitialized value
            // means no target or no observation.
            Target = target;
            HasLineOfSight = hasLineOfSight;
            TargetingObservation = targetingObservation;
            AttackRadius = attackRadius;
            PreferredDistancePercent = preferredDistancePercent;
            _isInitialized = true;
        }

        public float FixedDeltaTime { get; }

        public Core.Space.WorldPosition2D OwnerPosition { get; }

        public bool IsGrounded { get; }

        public float HorizontalVelocity { get; }

        public HorizontalFacing CurrentFacing { get; }

        public EnemyTargetSnapshot Target { get; }

        public bool HasLineOfSight { get; }

        public EnemyTargetingObservation TargetingObservation { get; }

        public float AttackRadius { get; }

        public float PreferredDistancePercent { get; }

        /// <summary>
        /// Approach distance the AI must reach before its first attack; given the checks above, it
        /// lies between 0 and AttackRadius.
        /// </summary>
        public float PreferredDistance => AttackRadius * PreferredDistancePercent;

        public bool HasTargetingObservation => TargetingObservation.IsInitialized;

        /// <summary>
        /// Zero without an observation; TickEngaged checks HasTargetingObservation first, so this
        /// zero never starts an attack.
        /// </summary>
        public float TargetDistance =>
            HasTargetingObservation ? TargetingObservation.Distance : 0f;

        /// <summary>
        /// Absolute horizontal delta from the observation, or zero without one.
        /// </summary>
        public float HorizontalTargetGap =>
            HasTargetingObservation
                ? Math.Abs(TargetingObservation.HorizontalDelta)
                : 0f;

        public bool HasTarget => Target.IsInitialized;

        /// <summary>
        /// Acquisition needs both; an engaged enemy only needs HasTarget and counts lost sight with
        /// its grace timer.
        /// </summary>
        public bool HasVisibleTarget => HasTarget && HasLineOfSight;

        /// <summary>
        /// Rechecks the constructor's rules together with the flag.
        /// </summary>
        public bool IsInitialized => _isInitialized &&
                                     IsNonNegativeFinite(FixedDeltaTime) &&
                                     IsFinite(HorizontalVelocity) &&
                                     IsDefinedFacing(CurrentFacing) &&
                                     IsNonNegativeFinite(AttackRadius) &&
                                     IsPositiveFinite(PreferredDistancePercent) &&
                                     PreferredDistancePercent <= 1f;

        private static void EnsureFacing(HorizontalFacing facing)
        {
            if (!IsDefinedFacing(facing))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(facing),
                    facing,
                    "Направление взгляда должно быть Left или Right.");
            }
        }

        /// <summary>
        /// Only Left and Right pass; any other enum value, including an undefined cast, fails.
        /// </summary>
        private static bool IsDefinedFacing(HorizontalFacing facing)
        {
            return facing == HorizontalFacing.Left ||
                   facing == HorizontalFacing.Right;
        }

        private static bool IsPositiveFinite(float value)
        {
            return IsFinite(value) && value > 0f;
        }

        private static bool IsNonNegativeFinite(float value)
        {
            return IsFinite(value) && value >= 0f;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
