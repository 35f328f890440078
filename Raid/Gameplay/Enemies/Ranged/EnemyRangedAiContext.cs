/*
 * Carries one tick's inputs for the ranged AI: owner position and motion, facing, the target
 * snapshot and its targeting observation, reload status and weapon distance parameters. The
 * constructors throw ArgumentOutOfRangeException on non-finite values, a negative delta time, an
 * undefined facing, a percentage outside (0, 1], or a retreat percentage above the preferred one.
 * IsInitialized re-checks the same rules plus the private flag, so a default struct is rejected by
 * the AI. Derived properties turn the percentages into absolute distances and report whether a
 * target and an observation are present.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Enemies.Ranged
{
    public readonly struct EnemyRangedAiContext
    {
        private readonly bool _isInitialized;

        /// <summary>
        /// Passes isGrounded false and velocity zero. With this overload ReturningHome skips its
        /// grounded checks, so its timer never drains and home is never rebased.
        /// </summary>
        public EnemyRangedAiContext(
            float fixedDeltaTime,
            WorldPosition2D ownerPosition,
            HorizontalFacing currentFacing,
            EnemyTargetSnapshot target,
            bool canTrackTarget,
            EnemyTargetingObservation targetingObservation,
            bool isWeaponReloading,
            float maxDistance,
            float preferredDistancePercent,
            float retreatDistancePercent)
            : this(
                fixedDeltaTime,
                ownerPosition,
                false,
                0.0f,
                currentFacing,
                target,
                canTrackTarget,
                targetingObservation,
                isWeaponReloading,
                maxDistance,
                preferredDistancePercent,
                retreatDistancePercent)
        {
        }

        public EnemyRangedAiContext(
            float fixedDeltaTime,
            WorldPosition2D ownerPosition,
            bool isGrounded,
            float horizontalVelocity,
            HorizontalFacing currentFacing,
            EnemyTargetSnapshot target,
            bool canTrackTarget,
            EnemyTargetingObservation targetingObservation,
            bool isWeaponReloading,
            float maxDistance,
            float preferredDistancePercent,
            float retreatDistancePercent)
        {
            // Validation runs before any assignment, so a failed argument never yields a partly
            // filled value.
            EnsureNonNegativeFinite(fixedDeltaTime, "fixedDeltaTime");
            EnsureFinite(horizontalVelocity, "horizontalVelocity");
            EnsureFacing(currentFacing);
            EnsurePositiveFinite(maxDistance, "maxDistance");
            EnsurePercent(preferredDistancePercent, "preferredDistancePercent");
            EnsurePercent(retreatDistancePercent, "retreatDistancePercent");

            // Keeps the retreat band inside the preferred band for the AI's reload spacing.
            if (retreatDistancePercent > preferredDistancePercent)
            {
                throw new ArgumentOutOfRangeException(
                    "retreatDistancePercent",
                    retreatDistancePercent,
                    "Процент дистанции отступления не может превышать целевой.");
            }

            FixedDeltaTime = fixedDeltaTime;
            OwnerPosition = ownerPosition;
            IsGrounded = isGrounded;
            HorizontalVelocity = horizontalVelocity;
            CurrentFacing = currentFacing;
            Target = target;
            CanTrackTarget = canTrackTarget;
            TargetingObservation = targetingObservation;
            IsWeaponReloading = isWeaponReloading;
            MaxDistance = maxDistance;
            PreferredDistancePercent = preferredDistancePercent;
            RetreatDistancePercent = retreatDistancePercent;
            _isInitialized = true;
        }

        public float FixedDeltaTime { get; }
        public WorldPosition2D OwnerPosition { get; }
        public bool IsGrounded { get; }
        public float HorizontalVelocity { get; }
        public HorizontalFacing CurrentFacing { get; }
        public EnemyTargetSnapshot Target { get; }
        public bool CanTrackTarget { get; }
        public EnemyTargetingObservation TargetingObservation { get; }
        public bool IsWeaponReloading { get; }
        public float MaxDistance { get; }
        public float PreferredDistancePercent { get; }
        public float RetreatDistancePercent { get; }
        /// <summary>
        /// Converts a percentage into an absolute distance; for example, MaxDistance 12 and 0.75
        /// give 9.
        /// </summary>
        public float PreferredDistance => MaxDistance * PreferredDistancePercent;
        public float RetreatDistance => MaxDistance * RetreatDistancePercent;
        public bool HasTargetingObservation => TargetingObservation.IsInitialized;
        /// <summary>
        /// Returns 0 without an observation; the AI reads it only after checking
        /// HasTargetingObservation.
        /// </summary>
        public float TargetDistance => HasTargetingObservation ? TargetingObservation.Distance : 0.0f;
        public bool HasTarget => Target.IsInitialized;
        /// <summary>
        /// Used for acquisition, where both a target and the ability to track it are required.
        /// </summary>
        public bool HasTrackableTarget => HasTarget && CanTrackTarget;

        /// <summary>
        /// Repeats the constructor checks. The private flag is false in a default struct, so such a
        /// value always fails here.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized &&
            IsNonNegativeFinite(FixedDeltaTime) &&
            IsFinite(HorizontalVelocity) &&
            IsDefinedFacing(CurrentFacing) &&
            IsPositiveFinite(MaxDistance) &&
            IsPercent(PreferredDistancePercent) &&
            IsPercent(RetreatDistancePercent) &&
            RetreatDistancePercent <= PreferredDistancePercent;

        private static void EnsureFacing(HorizontalFacing facing)
        {
            if (!IsDefinedFacing(facing))
                throw new ArgumentOutOfRangeException("facing", facing, "Направление взгляда должно быть Left или Right.");
        }

        private static void EnsurePercent(float value, string parameterName)
        {
            if (!IsPercent(value))
                throw new ArgumentOutOfRangeException(parameterName, value, "Процент дистанции должен быть больше 0 и не больше 1.");
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsPositiveFinite(value))
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и положительным.");
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsNonNegativeFinite(value))
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и неотрицательным.");
        }

        private static void EnsureFinite(float value, string parameterName)
        {
            if (!IsFinite(value))
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным.");
        }

        /// <summary>
        /// Accepts (0, 1]; zero is rejected along with NaN and infinity.
        /// </summary>
        private static bool IsPercent(float value)
        {
            return IsPositiveFinite(value) && value <= 1.0f;
        }

        private static bool IsPositiveFinite(float value)
        {
            return IsFinite(value) && value > 0.0f;
        }

        private static bool IsNonNegativeFinite(float value)
        {
            return IsFinite(value) && value >= 0.0f;
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Any other value of the enum, such as a cast integer, is rejected.
        /// </summary>
        private static bool IsDefinedFacing(HorizontalFacing facing)
        {
            return facing == HorizontalFacing.Left || facing == HorizontalFacing.Right;
        }
    }
}
