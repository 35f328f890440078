/*
 * Validated, immutable set of movement tuning numbers for a creature: maximum horizontal speed,
 * separate ground and air acceleration and deceleration, jump speed with coyote, buffer and cut
 * settings, normal and fast fall limits, a backpedal multiplier and a nested dash definition. The
 * full constructor checks every value and throws ArgumentOutOfRangeException on the first one that
 * fails. The two shorter constructors only fill in values and chain to it, so every built instance
 * passes the same checks. IsInitialized lets holders such as enemy and player definitions reject a
 * default struct.
 */
using System;

namespace Raid.Gameplay.Definitions
{
    public readonly struct CreatureMovementDefinition : IEquatable<CreatureMovementDefinition>
    {
        /// <summary>
        /// backpedalMovementMultiplier is the only optional parameter and defaults to 1. It and
        /// jumpCutMultiplier must lie in 0..1, the two fall caps must be strictly positive, and the
        /// other floats only non-negative, so zero acceleration or a zero jump speed is accepted.
        /// </summary>
        public CreatureMovementDefinition(
            float maximumHorizontalSpeed,
            float groundAcceleration,
            float groundDeceleration,
            float airAcceleration,
            float airDeceleration,
            float jumpSpeed,
            float coyoteTime,
            float jumpBufferTime,
            float jumpCutMultiplier,
            float maximumFallSpeed,
            float fastFallAcceleration,
            float maximumFastFallSpeed,
            CreatureDashDefinition dash,
            float backpedalMovementMultiplier = 1f)
        {
            EnsureNonNegativeFinite(maximumHorizontalSpeed, nameof(maximumHorizontalSpeed));
            EnsureNonNegativeFinite(groundAcceleration, nameof(groundAcceleration));
            EnsureNonNegativeFinite(groundDeceleration, nameof(groundDeceleration));
            EnsureNonNegativeFinite(airAcceleration, nameof(airAcceleration));
            EnsureNonNegativeFinite(airDeceleration, nameof(airDeceleration));
            // Checks run in this order and stop at the first failure, so with two bad arguments
            // the exception names the earlier one. The backpedal check runs before jump speed even
            // though backpedal is the last parameter.
            EnsureUnitInterval(backpedalMovementMultiplier, nameof(backpedalMovementMultiplier));
            EnsureNonNegativeFinite(jumpSpeed, nameof(jumpSpeed));
            EnsureNonNegativeFinite(coyoteTime, nameof(coyoteTime));
            EnsureNonNegativeFinite(jumpBufferTime, nameof(jumpBufferTime));
            EnsureUnitInterval(jumpCutMultiplier, nameof(jumpCutMultiplier));
            EnsurePositiveFinite(maximumFallSpeed, nameof(maximumFallSpeed));
            EnsureNonNegativeFinite(fastFallAcceleration, nameof(fastFallAcceleration));
            EnsurePositiveFinite(maximumFastFallSpeed, nameof(maximumFastFallSpeed));

            // Equal caps pass. Example: maximumFallSpeed 20 with maximumFastFallSpeed 28 passes,
            // but 20 with 18 throws, so the fast fall cap can never be below the normal one.
            if (maximumFastFallSpeed < maximumFallSpeed)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumFastFallSpeed),
                    "Максимальная скорость fast fall не может быть меньше обычной скорости падения.");
            }

            // Refusing a default dash here, together with the positive fall caps checked above,
            // makes IsInitialized true for every instance this constructor finishes.
            if (!dash.IsInitialized)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(dash),
                    "Dash definition должен быть инициализирован.");
            }

            MaximumHorizontalSpeed = maximumHorizontalSpeed;
            GroundAcceleration = groundAcceleration;
            GroundDeceleration = groundDeceleration;
            AirAcceleration = airAcceleration;
            AirDeceleration = airDeceleration;
            BackpedalMovementMultiplier = backpedalMovementMultiplier;
            JumpSpeed = jumpSpeed;
            CoyoteTime = coyoteTime;
            JumpBufferTime = jumpBufferTime;
            JumpCutMultiplier = jumpCutMultiplier;
            MaximumFallSpeed = maximumFallSpeed;
            FastFallAcceleration = fastFallAcceleration;
            MaximumFastFallSpeed = maximumFastFallSpeed;
            Dash = dash;
        }

        /// <summary>
        /// Same as the full constructor, but uses CreatureDashDefinition.Default as the dash and a
        /// backpedal multiplier of 1. That dash still goes through the initialized check.
        /// </summary>
        public CreatureMovementDefinition(
            float maximumHorizontalSpeed,
            float groundAcceleration,
            float groundDeceleration,
            float airAcceleration,
            float airDeceleration,
            float jumpSpeed,
            float coyoteTime,
            float jumpBufferTime,
            float jumpCutMultiplier,
            float maximumFallSpeed,
            float fastFallAcceleration,
            float maximumFastFallSpeed)
            : this(
                maximumHorizontalSpeed,
                groundAcceleration,
                groundDeceleration,
                airAcceleration,
                airDeceleration,
                jumpSpeed,
                coyoteTime,
                jumpBufferTime,
                jumpCutMultiplier,
                maximumFallSpeed,
                fastFallAcceleration,
                maximumFastFallSpeed,
                CreatureDashDefinition.Default)
        {
        }

        /// <summary>
        /// Fills in fixed values: 0.12 coyote time, 0.12 jump buffer, 0.5 jump cut, fall cap 20,
        /// fast fall acceleration 30 and fast fall cap 28. Since 28 ≥ 20, the fast fall check
        /// passes.
        /// </summary>
        public CreatureMovementDefinition(
            float maximumHorizontalSpeed,
            float groundAcceleration,
            float groundDeceleration,
            float airAcceleration,
            float airDeceleration,
            float jumpSpeed)
            : this(
                maximumHorizontalSpeed,
                groundAcceleration,
                groundDeceleration,
                airAcceleration,
                airDeceleration,
                jumpSpeed,
                coyoteTime: 0.12f,
                jumpBufferTime: 0.12f,
                jumpCutMultiplier: 0.5f,
                maximumFallSpeed: 20f,
                fastFallAcceleration: 30f,
                maximumFastFallSpeed: 28f)
        {
        }

        public float MaximumHorizontalSpeed { get; }

        public float GroundAcceleration { get; }

        public float GroundDeceleration { get; }

        public float AirAcceleration { get; }

        public float AirDeceleration { get; }

        public float JumpSpeed { get; }

        public float CoyoteTime { get; }

        public float JumpBufferTime { get; }

        public float JumpCutMultiplier { get; }

        public float MaximumFallSpeed { get; }

        public float FastFallAcceleration { get; }

        public float MaximumFastFallSpeed { get; }

        public float BackpedalMovementMultiplier { get; }

        public CreatureDashDefinition Dash { get; }

        /// <summary>
        /// Derived, not stored. default(CreatureMovementDefinition) has zero fall caps and returns
        /// false. Every constructed instance has both caps above zero and a dash that already
        /// passed this same flag.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return MaximumFallSpeed > 0f
                    && MaximumFastFallSpeed > 0f
                    && Dash.IsInitialized;
            }
        }

        /// <summary>
        /// Compares every property, including the nested dash, with float.Equals. Values must match
        /// exactly, so definitions that differ by the smallest float step are not equal.
        /// </summary>
        public bool Equals(CreatureMovementDefinition other)
        {
            return MaximumHorizontalSpeed.Equals(other.MaximumHorizontalSpeed)
                && GroundAcceleration.Equals(other.GroundAcceleration)
                && GroundDeceleration.Equals(other.GroundDeceleration)
                && AirAcceleration.Equals(other.AirAcceleration)
                && AirDeceleration.Equals(other.AirDeceleration)
                && JumpSpeed.Equals(other.JumpSpeed)
                && CoyoteTime.Equals(other.CoyoteTime)
                && JumpBufferTime.Equals(other.JumpBufferTime)
                && JumpCutMultiplier.Equals(other.JumpCutMultiplier)
                && MaximumFallSpeed.Equals(other.MaximumFallSpeed)
                && FastFallAcceleration.Equals(other.FastFallAcceleration)
                && MaximumFastFallSpeed.Equals(other.MaximumFastFallSpeed)
                && BackpedalMovementMultiplier.Equals(other.BackpedalMovementMultiplier)
                && Dash.Equals(other.Dash);
        }

        public override bool Equals(object obj)
        {
            return obj is CreatureMovementDefinition definition && Equals(definition);
        }

        /// <summary>
        /// Mixes in the same fields as Equals, only in a different order. Equal instances still get
        /// equal hashes because the set of fields is the same.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = MaximumHorizontalSpeed.GetHashCode();
                hashCode = (hashCode * 397) ^ GroundAcceleration.GetHashCode();
                hashCode = (hashCode * 397) ^ GroundDeceleration.GetHashCode();
                hashCode = (hashCode * 397) ^ AirAcceleration.GetHashCode();
                hashCode = (hashCode * 397) ^ AirDeceleration.GetHashCode();
                hashCode = (hashCode * 397) ^ BackpedalMovementMultiplier.GetHashCode();
                hashCode = (hashCode * 397) ^ JumpSpeed.GetHashCode();
                hashCode = (hashCode * 397) ^ CoyoteTime.GetHashCode();
                hashCode = (hashCode * 397) ^ JumpBufferTime.GetHashCode();
                hashCode = (hashCode * 397) ^ JumpCutMultiplier.GetHashCode();
                hashCode = (hashCode * 397) ^ MaximumFallSpeed.GetHashCode();
                hashCode = (hashCode * 397) ^ FastFallAcceleration.GetHashCode();
                hashCode = (hashCode * 397) ^ MaximumFastFallSpeed.GetHashCode();
                return (hashCode * 397) ^ Dash.GetHashCode();
            }
        }

        public static bool operator ==(CreatureMovementDefinition left, CreatureMovementDefinition right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(CreatureMovementDefinition left, CreatureMovementDefinition right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// NaN fails every ordered comparison, so it is tested explicitly. Positive infinity would
        /// otherwise pass the value &lt; 0f test.
        /// </summary>
        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Параметр движения должен быть конечным и неотрицательным.");
            }
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Параметр движения должен быть конечным и положительным.");
            }
        }

        /// <summary>
        /// Both ends are inclusive: 0 and 1 pass, while 1.0001 or -0.01 throws.
        /// </summary>
        private static void EnsureUnitInterval(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f || value > 1f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Множитель должен находиться в диапазоне от 0 до 1.");
            }
        }
    }
}
