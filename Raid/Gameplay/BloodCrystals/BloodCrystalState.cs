/*
 * Tracks one live crystal's two countdowns, its remaining lifetime and remaining pickup delay.
 * Both are bounded above by the values in its drop snapshot. Create starts both countdowns at the
 * snapshot's full values. Advance returns a new state with both countdowns reduced by one fixed
 * step and clamped at zero. A crystal is expired once its lifetime reaches zero, and it can be
 * picked up once its delay reaches zero while it is not yet expired.
 */
using System;

namespace Raid.Gameplay.BloodCrystals
{
    public readonly struct BloodCrystalState : IEquatable<BloodCrystalState>
    {
        public BloodCrystalState(
            BloodCrystalId id,
            BloodCrystalDropSnapshot dropSnapshot,
            float remainingLifetime,
            float remainingPickupDelay)
        {
            if (!id.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор кристалла должен быть инициализирован.",
                    nameof(id));
            }

            if (!dropSnapshot.IsInitialized)
            {
                throw new ArgumentException(
                    "Drop snapshot должен быть инициализирован.",
                    nameof(dropSnapshot));
            }

            EnsureNonNegativeFinite(remainingLifetime, nameof(remainingLifetime));
            EnsureNonNegativeFinite(
                remainingPickupDelay,
                nameof(remainingPickupDelay));

            // Equality with the snapshot value is allowed, which is the case Create relies on.
            // Only larger values are rejected.
            if (remainingLifetime > dropSnapshot.WorldLifetime)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(remainingLifetime),
                    remainingLifetime,
                    "Оставшееся время жизни не должно превышать snapshot lifetime.");
            }

            // A delay larger than the snapshot's delay would mean time ran backwards, so it
            // throws.
            if (remainingPickupDelay > dropSnapshot.PickupDelay)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(remainingPickupDelay),
                    remainingPickupDelay,
                    "Оставшаяся задержка подбора не должна превышать snapshot delay.");
            }

            Id = id;
            DropSnapshot = dropSnapshot;
            RemainingLifetime = remainingLifetime;
            RemainingPickupDelay = remainingPickupDelay;
        }

        public BloodCrystalId Id { get; }

        public BloodCrystalDropSnapshot DropSnapshot { get; }

        public float RemainingLifetime { get; }

        public float RemainingPickupDelay { get; }

        /// <summary>
        /// Advance clamps the lifetime at zero, so reaching exactly zero counts as expired.
        /// </summary>
        public bool IsExpired => RemainingLifetime <= 0f;

        /// <summary>
        /// For example, with a lifetime of 5 and a delay of 0.5, one Advance(0.5) makes pickup
        /// available. It becomes unavailable again once the lifetime reaches zero.
        /// </summary>
        public bool IsPickupAvailable => !IsExpired && RemainingPickupDelay <= 0f;

        public bool IsInitialized =>
            Id.IsInitialized
            && DropSnapshot.IsInitialized
            && IsNonNegativeFinite(RemainingLifetime)
            && IsNonNegativeFinite(RemainingPickupDelay)
            && RemainingLifetime <= DropSnapshot.WorldLifetime
            && RemainingPickupDelay <= DropSnapshot.PickupDelay;

        /// <summary>
        /// Both countdowns start full, at exactly the snapshot's bounds, so the constructor's
        /// upper-bound checks pass.
        /// </summary>
        public static BloodCrystalState Create(
            BloodCrystalId id,
            BloodCrystalDropSnapshot dropSnapshot)
        {
            return new BloodCrystalState(
                id,
                dropSnapshot,
                dropSnapshot.WorldLifetime,
                dropSnapshot.PickupDelay);
        }

        public BloodCrystalState Advance(float fixedDeltaTime)
        {
            // A negative, NaN or infinite step throws before anything changes.
            EnsureNonNegativeFinite(fixedDeltaTime, nameof(fixedDeltaTime));

            // A zero step, or any step on an already expired crystal, returns this unchanged. An
            // expired state therefore stays fixed.
            if (fixedDeltaTime <= 0f || IsExpired)
            {
                return this;
            }

            // The clamp keeps both countdowns non-negative, so the constructor's checks still
            // pass. For example, a lifetime of 0.3 advanced by 0.5 becomes 0, not -0.2.
            float remainingLifetime = Math.Max(
                0f,
                RemainingLifetime - fixedDeltaTime);
            float remainingPickupDelay = Math.Max(
                0f,
                RemainingPickupDelay - fixedDeltaTime);

            // The new state goes back through the constructor, so every bound is checked again.
            return new BloodCrystalState(
                Id,
                DropSnapshot,
                remainingLifetime,
                remainingPickupDelay);
        }

        public bool Equals(BloodCrystalState other)
        {
            // Exact float equality is used, so states taken at slightly different times compare
            // unequal.
            return Id.Equals(other.Id)
                && DropSnapshot.Equals(other.DropSnapshot)
                && RemainingLifetime.Equals(other.RemainingLifetime)
                && RemainingPickupDelay.Equals(other.RemainingPickupDelay);
        }

        public override bool Equals(object obj)
        {
            return obj is BloodCrystalState other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = Id.GetHashCode();
                hashCode = (hashCode * 397) ^ DropSnapshot.GetHashCode();
                hashCode = (hashCode * 397) ^ RemainingLifetime.GetHashCode();
                hashCode = (hashCode * 397) ^ RemainingPickupDelay.GetHashCode();

                return hashCode;
            }
        }

        public static bool operator ==(
            BloodCrystalState left,
            BloodCrystalState right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            BloodCrystalState left,
            BloodCrystalState right)
        {
            return !left.Equals(right);
        }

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

        private static bool IsNonNegativeFinite(float value)
        {
            return !float.IsNaN(value)
                && !float.IsInfinity(value)
                && value >= 0f;
        }
    }
}
