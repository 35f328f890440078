/*
 * Immutable tuning profile for one blood crystal type. It covers the heal amount, world lifetime
 * and pickup delay, ejection speeds, world fade-out, HUD lift, flight and absorb animation values
 * in pixels and seconds, an effect grant and a pickup policy. The constructor validates every
 * argument and throws on the first one that fails, so any constructed profile satisfies
 * IsInitialized. default(BloodCrystalProfileDefinition) fails IsInitialized because its TypeId is
 * uninitialized. Equality compares every field exactly, and the hash combines all of them.
 */
using System;

namespace Raid.Gameplay.BloodCrystals
{
    public readonly struct BloodCrystalProfileDefinition :
        IEquatable<BloodCrystalProfileDefinition>
    {
        /// <summary>
        /// Checks run in a fixed order that does not match the parameter order; for example,
        /// hudLiftDuration is checked before worldFadeOutDuration. The exception's parameter name
        /// identifies the first failing argument in that check order.
        /// </summary>
        public BloodCrystalProfileDefinition(
            BloodCrystalTypeId typeId,
            float healAmount,
            float worldLifetime,
            float pickupDelay,
            float minimumHorizontalEjectionSpeed,
            float maximumHorizontalEjectionSpeed,
            float verticalEjectionSpeed,
            float worldFadeOutDuration,
            float hudLiftDuration,
            float hudLiftDistancePixels,
            float hudFlightSpeedPixelsPerSecond,
            float hudFlightArcHeightPixels,
            float hudApproachOffsetFromHealthBarPixels,
            float hudAbsorbOffsetFromHealthBarPixels,
            float hudArrivalDistancePixels,
            float hudAbsorbDuration,
            BloodCrystalEffectGrantDefinition effectGrant = default,
            BloodCrystalPickupPolicy pickupPolicy = BloodCrystalPickupPolicy.Contact)
        {
            // A default BloodCrystalTypeId holds no text and is rejected here.
            if (!typeId.IsInitialized)
            {
                throw new ArgumentException("Тип кристалла должен быть инициализирован.", nameof(typeId));
            }

            // Heal amount and lifetime must be strictly positive, so zero is rejected. Pickup
            // delay may be zero, which makes the crystal collectable from the start.
            EnsurePositiveFinite(healAmount, nameof(healAmount));
            EnsurePositiveFinite(worldLifetime, nameof(worldLifetime));
            EnsureNonNegativeFinite(pickupDelay, nameof(pickupDelay));

            // The comparison is strict. A delay of 2 with a lifetime of 2 throws, while a lifetime
            // of 3 leaves a 1-second window in which the crystal can be picked up.
            if (pickupDelay >= worldLifetime)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(pickupDelay),
                    pickupDelay,
                    "Задержка подбора должна быть меньше времени жизни кристалла.");
            }

            EnsureNonNegativeFinite(
                minimumHorizontalEjectionSpeed,
                nameof(minimumHorizontalEjectionSpeed));
            EnsureNonNegativeFinite(
                maximumHorizontalEjectionSpeed,
                nameof(maximumHorizontalEjectionSpeed));

            // Equal minimum and maximum are allowed, which gives a single fixed horizontal speed.
            // A maximum of 1 with a minimum of 2 throws.
            if (maximumHorizontalEjectionSpeed < minimumHorizontalEjectionSpeed)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumHorizontalEjectionSpeed),
                    maximumHorizontalEjectionSpeed,
                    "Максимальная горизонтальная скорость вылета не должна быть меньше минимальной.");
            }

            // The vertical speed must be strictly positive, while either horizontal speed may be
            // zero.
            EnsurePositiveFinite(verticalEjectionSpeed, nameof(verticalEjectionSpeed));

            // Durations and the flight speed must be strictly positive. Pixel distances, arc
            // height and the health-bar offsets may be zero.
            EnsurePositiveFinite(hudLiftDuration, nameof(hudLiftDuration));
            EnsureNonNegativeFinite(hudLiftDistancePixels, nameof(hudLiftDistancePixels));
            EnsurePositiveFinite(
                hudFlightSpeedPixelsPerSecond,
                nameof(hudFlightSpeedPixelsPerSecond));
            EnsureNonNegativeFinite(
                hudFlightArcHeightPixels,
                nameof(hudFlightArcHeightPixels));
            EnsureNonNegativeFinite(
                hudArrivalDistancePixels,
                nameof(hudArrivalDistancePixels));
            EnsurePositiveFinite(hudAbsorbDuration, nameof(hudAbsorbDuration));
            EnsurePositiveFinite(worldFadeOutDuration, nameof(worldFadeOutDuration));
            EnsureNonNegativeFinite(
                hudApproachOffsetFromHealthBarPixels,
                nameof(hudApproachOffsetFromHealthBarPixels));
            EnsureNonNegativeFinite(
                hudAbsorbOffsetFromHealthBarPixels,
                nameof(hudAbsorbOffsetFromHealthBarPixels));

            // The default argument for effectGrant passes only if its own IsValid accepts a
            // default grant.
            if (!effectGrant.IsValid)
            {
                throw new ArgumentException(
                    "Effect grant кровяного кристалла содержит некорректные данные.",
                    nameof(effectGrant));
            }

            // Only Contact and AutomaticPlayer pass. Any other enum member, or an integer cast to
            // the enum, throws.
            if (!IsSupportedPickupPolicy(pickupPolicy))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(pickupPolicy),
                    pickupPolicy,
                    "Политика подбора кровяного кристалла не поддерживается.");
            }

            // No property is assigned until every check above has passed, so a failed construction
            // never yields a partly filled value.
            PickupPolicy = pickupPolicy;

            TypeId = typeId;
            HealAmount = healAmount;
            WorldLifetime = worldLifetime;
            PickupDelay = pickupDelay;
            MinimumHorizontalEjectionSpeed = minimumHorizontalEjectionSpeed;
            MaximumHorizontalEjectionSpeed = maximumHorizontalEjectionSpeed;
            VerticalEjectionSpeed = verticalEjectionSpeed;
            HudLiftDuration = hudLiftDuration;
            HudLiftDistancePixels = hudLiftDistancePixels;
            HudFlightSpeedPixelsPerSecond = hudFlightSpeedPixelsPerSecond;
            HudFlightArcHeightPixels = hudFlightArcHeightPixels;
            HudArrivalDistancePixels = hudArrivalDistancePixels;
            HudAbsorbDuration = hudAbsorbDuration;
            WorldFadeOutDuration = worldFadeOutDuration;
            HudApproachOffsetFromHealthBarPixels =
                hudApproachOffsetFromHealthBarPixels;
            HudAbsorbOffsetFromHealthBarPixels =
                hudAbsorbOffsetFromHealthBarPixels;
            EffectGrant = effectGrant;
        }

        public BloodCrystalPickupPolicy PickupPolicy { get; }

        public BloodCrystalTypeId TypeId { get; }
        public BloodCrystalEffectGrantDefinition EffectGrant { get; }

        public float HealAmount { get; }

        public float WorldLifetime { get; }

        public float PickupDelay { get; }

        public float MinimumHorizontalEjectionSpeed { get; }

        public float MaximumHorizontalEjectionSpeed { get; }

        public float VerticalEjectionSpeed { get; }

        public float HudLiftDuration { get; }

        public float HudLiftDistancePixels { get; }

        public float HudFlightSpeedPixelsPerSecond { get; }

        public float HudFlightArcHeightPixels { get; }

        public float HudArrivalDistancePixels { get; }

        public float HudAbsorbDuration { get; }

        public float WorldFadeOutDuration { get; }

        public float HudApproachOffsetFromHealthBarPixels { get; }

        public float HudAbsorbOffsetFromHealthBarPixels { get; }

        /// <summary>
        /// This repeats the constructor's rules so that values not built through the constructor
        /// can be tested. A default instance fails at TypeId, and the rest of the chain is
        /// short-circuited.
        /// </summary>
        public bool IsInitialized =>
            TypeId.IsInitialized
            && IsPositiveFinite(HealAmount)
            && IsPositiveFinite(WorldLifetime)
            && IsSupportedPickupPolicy(PickupPolicy)
            && IsNonNegativeFinite(PickupDelay)
            && PickupDelay < WorldLifetime
            && IsNonNegativeFinite(MinimumHorizontalEjectionSpeed)
            && IsNonNegativeFinite(MaximumHorizontalEjectionSpeed)
            && MaximumHorizontalEjectionSpeed >= MinimumHorizontalEjectionSpeed
            && IsPositiveFinite(VerticalEjectionSpeed)
            && IsPositiveFinite(HudLiftDuration)
            && IsNonNegativeFinite(HudLiftDistancePixels)
            && IsPositiveFinite(HudFlightSpeedPixelsPerSecond)
            && IsNonNegativeFinite(HudFlightArcHeightPixels)
            && IsNonNegativeFinite(HudArrivalDistancePixels)
            && IsPositiveFinite(WorldFadeOutDuration)
            && IsNonNegativeFinite(HudApproachOffsetFromHealthBarPixels)
            && IsNonNegativeFinite(HudAbsorbOffsetFromHealthBarPixels)
            && IsPositiveFinite(HudAbsorbDuration)
            && EffectGrant.IsValid;

        public bool Equals(BloodCrystalProfileDefinition other)
        {
            // Floats are compared exactly, so profiles that differ only by float rounding are
            // unequal. Two NaN fields cannot occur in constructed profiles.
            return TypeId.Equals(other.TypeId)
                && HealAmount.Equals(other.HealAmount)
                && WorldLifetime.Equals(other.WorldLifetime)
                && PickupPolicy == other.PickupPolicy
                && PickupDelay.Equals(other.PickupDelay)
                && MinimumHorizontalEjectionSpeed.Equals(
                    other.MinimumHorizontalEjectionSpeed)
                && MaximumHorizontalEjectionSpeed.Equals(
                    other.MaximumHorizontalEjectionSpeed)
                && VerticalEjectionSpeed.Equals(other.VerticalEjectionSpeed)
                && HudLiftDuration.Equals(other.HudLiftDuration)
                && HudLiftDistancePixels.Equals(other.HudLiftDistancePixels)
                && HudFlightSpeedPixelsPerSecond.Equals(
                    other.HudFlightSpeedPixelsPerSecond)
                && HudFlightArcHeightPixels.Equals(other.HudFlightArcHeightPixels)
                && HudArrivalDistancePixels.Equals(other.HudArrivalDistancePixels)
                && WorldFadeOutDuration.Equals(other.WorldFadeOutDuration)
                && HudApproachOffsetFromHealthBarPixels.Equals(
                    other.HudApproachOffsetFromHealthBarPixels)
                && HudAbsorbOffsetFromHealthBarPixels.Equals(
                    other.HudAbsorbOffsetFromHealthBarPixels)
                && HudAbsorbDuration.Equals(other.HudAbsorbDuration)
                && EffectGrant.Equals(other.EffectGrant);
        }

        public override bool Equals(object obj)
        {
            return obj is BloodCrystalProfileDefinition other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The fields are folded in a different order from Equals, but the set of fields is
                // the same, so equal profiles still hash equally.
                int hashCode = TypeId.GetHashCode();
                hashCode = (hashCode * 397) ^ HealAmount.GetHashCode();
                hashCode = (hashCode * 397) ^ WorldLifetime.GetHashCode();
                hashCode = (hashCode * 397) ^ PickupDelay.GetHashCode();
                hashCode = (hashCode * 397) ^ PickupPolicy.GetHashCode();
                hashCode = (hashCode * 397)
                    ^ MinimumHorizontalEjectionSpeed.GetHashCode();
                hashCode = (hashCode * 397)
                    ^ MaximumHorizontalEjectionSpeed.GetHashCode();
                hashCode = (hashCode * 397) ^ VerticalEjectionSpeed.GetHashCode();
                hashCode = (hashCode * 397) ^ HudLiftDuration.GetHashCode();
                hashCode = (hashCode * 397) ^ HudLiftDistancePixels.GetHashCode();
                hashCode = (hashCode * 397)
                    ^ HudFlightSpeedPixelsPerSecond.GetHashCode();
                hashCode = (hashCode * 397)
                    ^ HudFlightArcHeightPixels.GetHashCode();
                hashCode = (hashCode * 397)
                    ^ HudArrivalDistancePixels.GetHashCode();
                hashCode = (hashCode * 397) ^ WorldFadeOutDuration.GetHashCode();
                hashCode = (hashCode * 397)
                    ^ HudApproachOffsetFromHealthBarPixels.GetHashCode();
                hashCode = (hashCode * 397)
                    ^ HudAbsorbOffsetFromHealthBarPixels.GetHashCode();
                hashCode = (hashCode * 397) ^ HudAbsorbDuration.GetHashCode();
                hashCode = (hashCode * 397) ^ EffectGrant.GetHashCode();

                return hashCode;
            }
        }

        public static bool operator ==(
            BloodCrystalProfileDefinition left,
            BloodCrystalProfileDefinition right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            BloodCrystalProfileDefinition left,
            BloodCrystalProfileDefinition right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// The thrown exception carries the offending value, so a log shows both which argument
        /// failed and what it was.
        /// </summary>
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

        private static bool IsSupportedPickupPolicy(
            BloodCrystalPickupPolicy pickupPolicy)
        {
            return pickupPolicy == BloodCrystalPickupPolicy.Contact
                || pickupPolicy == BloodCrystalPickupPolicy.AutomaticPlayer;
        }

        /// <summary>
        /// A NaN value fails IsFinite, and infinities are rejected explicitly. Because the
        /// comparison is strict, zero fails here but passes IsNonNegativeFinite.
        /// </summary>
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
