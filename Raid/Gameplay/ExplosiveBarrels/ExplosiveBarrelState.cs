/*
 * Holds the runtime state of one explosive barrel: its id, its lifecycle stage of Ready, Triggered
 * or Detonated, and the fuse time left. The constructor requires an initialized id, one of those
 * three stages and a remaining fuse that is finite, non-negative and non-zero only while
 * Triggered; IsInitialized rechecks the same rules on stored values. Changes are made by building
 * new values. WithLifecycle resets the fuse to zero, so a caller moving a barrel to Triggered and
 * then setting its fuse must call WithLifecycle before WithRemainingFuseDuration.
 */
using System;
using Raid.Gameplay.Entities;

namespace Raid.Gameplay.ExplosiveBarrels
{
    public readonly struct ExplosiveBarrelState : IEquatable<ExplosiveBarrelState>
    {
        /// <summary>
        /// Used for stages with no fuse; passing Triggered gives a Triggered barrel with zero fuse
        /// left.
        /// </summary>
        public ExplosiveBarrelState(
            EntityId id,
            ExplosiveBarrelLifecycleState lifecycle)
            : this(id, lifecycle, remainingFuseDuration: 0.0f)
        {
        }

        public ExplosiveBarrelState(
            EntityId id,
            ExplosiveBarrelLifecycleState lifecycle,
            float remainingFuseDuration)
        {
            if (!id.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор бочки должен быть инициализирован.",
                    nameof(id));
            }

            EnsureLifecycleDefined(lifecycle);
            EnsureNonNegativeFinite(remainingFuseDuration, nameof(remainingFuseDuration));

            // For example, Ready with 0.5 throws, while Triggered with 0.5 or any stage with 0
            // passes.
            if (lifecycle != ExplosiveBarrelLifecycleState.Triggered &&
                remainingFuseDuration != 0.0f)
            {
                throw new ArgumentException(
                    "Fuse duration может оставаться только у Triggered-бочки.",
                    nameof(remainingFuseDuration));
            }

            Id = id;
            Lifecycle = lifecycle;
            RemainingFuseDuration = remainingFuseDuration;
        }

        public EntityId Id { get; }

        public ExplosiveBarrelLifecycleState Lifecycle { get; }

        public float RemainingFuseDuration { get; }

        /// <summary>
        /// Only a Ready barrel takes hits; Triggered and Detonated barrels do not.
        /// </summary>
        public bool CanReceiveHits =>
            Lifecycle == ExplosiveBarrelLifecycleState.Ready;

        /// <summary>
        /// A default instance fails here on its uninitialized Id.
        /// </summary>
        public bool IsInitialized =>
            Id.IsInitialized &&
            IsLifecycleDefined(Lifecycle) &&
            IsNonNegativeFinite(RemainingFuseDuration) &&
            (Lifecycle == ExplosiveBarrelLifecycleState.Triggered ||
             RemainingFuseDuration == 0.0f);

        /// <summary>
        /// Goes through the two-argument constructor, so any remaining fuse is dropped, even when
        /// the lifecycle stays Triggered.
        /// </summary>
        public ExplosiveBarrelState WithLifecycle(
            ExplosiveBarrelLifecycleState lifecycle) =>
            new ExplosiveBarrelState(Id, lifecycle);

        /// <summary>
        /// Throws InvalidOperationException for a barrel that is not Triggered, even when the new
        /// value is 0. The value itself is then checked by the constructor, so a negative or
        /// non-finite duration throws ArgumentOutOfRangeException.
        /// </summary>
        public ExplosiveBarrelState WithRemainingFuseDuration(
            float remainingFuseDuration)
        {
            if (Lifecycle != ExplosiveBarrelLifecycleState.Triggered)
            {
                throw new InvalidOperationException(
                    "Fuse duration можно изменять только у Triggered-бочки.");
            }

            return new ExplosiveBarrelState(
                Id,
                Lifecycle,
                remainingFuseDuration);
        }

        /// <summary>
        /// Id.Equals compares the raw values without throwing, so default instances can be
        /// compared.
        /// </summary>
        public bool Equals(ExplosiveBarrelState other) =>
            Id.Equals(other.Id) &&
            Lifecycle == other.Lifecycle &&
            RemainingFuseDuration == other.RemainingFuseDuration;

        public override bool Equals(object obj) =>
            obj is ExplosiveBarrelState other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Id.GetHashCode();
                hashCode = hashCode * 397 ^ (int)Lifecycle;
                hashCode = hashCode * 397 ^ RemainingFuseDuration.GetHashCode();

                return hashCode;
            }
        }

        public static bool operator ==(
            ExplosiveBarrelState left,
            ExplosiveBarrelState right) =>
            left.Equals(right);

        public static bool operator !=(
            ExplosiveBarrelState left,
            ExplosiveBarrelState right) =>
            !left.Equals(right);

        private static void EnsureLifecycleDefined(
            ExplosiveBarrelLifecycleState lifecycle)
        {
            if (!IsLifecycleDefined(lifecycle))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(lifecycle),
                    lifecycle,
                    "Lifecycle бочки не поддерживается.");
            }
        }

        /// <summary>
        /// Lists the accepted stages explicitly, so any other value of the enum fails.
        /// </summary>
        private static bool IsLifecycleDefined(
            ExplosiveBarrelLifecycleState lifecycle) =>
            lifecycle == ExplosiveBarrelLifecycleState.Ready ||
            lifecycle == ExplosiveBarrelLifecycleState.Triggered ||
            lifecycle == ExplosiveBarrelLifecycleState.Detonated;

        private static void EnsureNonNegativeFinite(
            float value,
            string parameterName)
        {
            if (!IsNonNegativeFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
            }
        }

        private static bool IsNonNegativeFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0.0f;
    }
}
