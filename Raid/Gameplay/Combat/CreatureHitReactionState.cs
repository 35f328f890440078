/*
 * Models a creature's hit reaction as an immutable value that callers replace on each step: Begin
 * starts a timeline from a duration and launch velocity, Tick shortens the remaining time, and
 * ResolveContacts reshapes or ends it from body contacts. CurrentVelocity is recomputed from
 * Progress on every read, so the arc follows from remaining versus total duration. A default value
 * is not initialized, and Begin, Tick, ResolveContacts, Complete, Progress and CurrentVelocity
 * throw on it, so chains must start from Inactive.
 */
using System;
using Raid.Gameplay.Bodies;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Combat {
    /// <summary>
    /// Immutable reaction timeline: ascend for the first half of the duration,
    /// then descend for the second half.
    /// </summary>
    public readonly struct CreatureHitReactionState : IEquatable<CreatureHitReactionState> {
        private const float ExpirationEpsilon = 0.0001f;
        private const float MinimumVelocitySqrMagnitude = 1.0e-6f;

        /// <summary>
        /// False only in a default value; every constructor call here passes true.
        /// </summary>
        private readonly bool _isInitialized;
        /// <summary>
        /// Set by ResolveContacts on a wall contact and kept by Tick; only Begin or Inactive clears
        /// it. While set, CurrentVelocity reports zero horizontal speed.
        /// </summary>
        private readonly bool _isHorizontalBlocked;

        private CreatureHitReactionState(
            float totalDuration,
            float remainingDuration,
            LinearVelocity2D initialVelocity,
            bool isHorizontalBlocked,
            bool isInitialized) {
            TotalDuration = totalDuration;
            RemainingDuration = remainingDuration;
            InitialVelocity = initialVelocity;
            _isHorizontalBlocked = isHorizontalBlocked;
            _isInitialized = isInitialized;
        }

        /// <summary>
        /// Initialized with zero durations, so IsActive is false and Progress reads 1.
        /// </summary>
        public static CreatureHitReactionState Inactive =>
            new CreatureHitReactionState(0.0f, 0.0f, default, false, true);

        public float TotalDuration { get; }
        public float RemainingDuration { get; }
        public LinearVelocity2D InitialVelocity { get; }
        public bool IsInitialized =>
            _isInitialized && IsNonNegativeFinite(TotalDuration) && IsNonNegativeFinite(RemainingDuration) &&
            RemainingDuration <= TotalDuration + ExpirationEpsilon;
        public bool IsActive => IsInitialized && RemainingDuration > 0.0f;
        /// <summary>
        /// A squared speed of at most 1e-6 counts as no trajectory: CurrentVelocity returns zero
        /// and ResolveContacts leaves the state unchanged.
        /// </summary>
        public bool HasTrajectory => InitialVelocity.SqrMagnitude > MinimumVelocitySqrMagnitude;
        public bool IsHorizontalBlocked => _isHorizontalBlocked;

        public float Progress {
            get {
                EnsureInitialized();
                if (TotalDuration <= ExpirationEpsilon) {
                    return 1.0f;
                }

                // Example: total 0.8 and remaining 0.6 give 1 - 0.75 = 0.25.
                return Clamp01(1.0f - RemainingDuration / TotalDuration);
            }
        }

        /// <summary>
        /// The velocity keeps the magnitude of the initial velocity and rotates from the take-off
        /// angle through horizontal at the midpoint to the mirrored landing angle.
        /// </summary>
        public LinearVelocity2D CurrentVelocity {
            get {
                EnsureInitialized();
                if (!IsActive || !HasTrajectory) {
                    return default;
                }

                var speed = (float)Math.Sqrt(InitialVelocity.SqrMagnitude);
                // Absolute values make the reaction always start upward whatever the sign of the
                // initial Y; only the sign of X survives, through direction below.
                var injectedHorizontalSpeed = Math.Abs(InitialVelocity.X);
                var injectedVerticalSpeed = Math.Abs(InitialVelocity.Y);

                // With no horizontal component, speed scales by cos(pi * progress): full speed up
                // at 0, zero at the midpoint, full speed down at 1.
                if (injectedHorizontalSpeed <= ExpirationEpsilon) {
                    var verticalPhaseAngle = Math.PI * Progress;
                    var verticalOnlySpeed = (float)Math.Cos(verticalPhaseAngle);
                    return new LinearVelocity2D(0.0f, speed * verticalOnlySpeed);
                }

                var direction = InitialVelocity.X < 0.0f ? -1.0f : 1.0f;

                var tangentLimitedAngle =
                    (float)Math.Atan2(injectedVerticalSpeed, injectedHorizontalSpeed);
                // The angle falls linearly from the launch angle to its mirror. Example: initial
                // (3, 4) has speed 5 and angle about 53.13 degrees; at progress 0.25 the phase is
                // about 26.57 degrees, giving about (4.47, 2.24), and at 0.5 it is (5, 0). A
                // purely horizontal launch gives angle 0, so vertical speed stays 0.
                var phaseAngle = tangentLimitedAngle * (1.0f - 2.0f * Progress);
                var horizontalSpeed = _isHorizontalBlocked
                    ? 0.0f
                    : direction * speed * (float)Math.Cos(phaseAngle);
                var verticalSpeed = speed * (float)Math.Sin(phaseAngle);

                return new LinearVelocity2D(horizontalSpeed, verticalSpeed);
            }
        }

        /// <summary>
        /// The current state only has to be initialized; the result starts fresh with the block
        /// flag cleared, or is Inactive for durations at or below 0.0001.
        /// </summary>
        public CreatureHitReactionState Begin(float duration, LinearVelocity2D initialVelocity) {
            EnsureInitialized();
            EnsureNonNegativeFinite(duration, nameof(duration));

            if (duration <= ExpirationEpsilon) {
                return Inactive;
            }

            return new CreatureHitReactionState(duration, duration, initialVelocity, false, true);
        }

        public CreatureHitReactionState Tick(float deltaTime) {
            EnsureInitialized();
            EnsureNonNegativeFinite(deltaTime, nameof(deltaTime));

            // An inactive state or a zero step comes back unchanged.
            if (!IsActive || deltaTime <= 0.0f) {
                return this;
            }

            var remainingDuration = RemainingDuration - deltaTime;
            // Snaps to Inactive rather than keeping a near-zero remainder. Example: remaining 0.3
            // with step 0.3 leaves 0 and ends the reaction.
            if (remainingDuration <= ExpirationEpsilon) {
                return Inactive;
            }

            return new CreatureHitReactionState(
                TotalDuration,
                remainingDuration,
                InitialVelocity,
                _isHorizontalBlocked,
                true);
        }

        /// <summary>
        /// Checks run as landing, then ceiling, then walls; velocity is recomputed after the
        /// ceiling step so the wall checks see the adjusted direction.
        /// </summary>
        public CreatureHitReactionState ResolveContacts(BodyContacts2D contacts) {
            EnsureInitialized();
            if (!IsActive || !HasTrajectory) {
                return this;
            }

            var state = this;
            var currentVelocity = state.CurrentVelocity;
            // Ground contact while rising is ignored; with a horizontal launch Y is already 0, so
            // grounding ends it at once.
            if (currentVelocity.Y <= 0.0f && contacts.IsGrounded) {
                return Inactive;
            }

            if (currentVelocity.Y > 0.0f && contacts.TouchesCeiling) {
                // Jumping to the midpoint zeroes vertical speed and drops the rest of the ascent,
                // leaving only the descent.
                state = state.MoveToDescendingHalf();
                currentVelocity = state.CurrentVelocity;
            }

            // A wall blocks only when moving toward it; once blocked, X reads zero, so later calls
            // do not change the flag.
            var blockedLeft = currentVelocity.X < 0.0f && contacts.TouchesWallLeft;
            var blockedRight = currentVelocity.X > 0.0f && contacts.TouchesWallRight;
            if ((blockedLeft || blockedRight) && !state._isHorizontalBlocked) {
                state = new CreatureHitReactionState(
                    state.TotalDuration,
                    state.RemainingDuration,
                    state.InitialVelocity,
                    true,
                    true);
            }

            return state;
        }

        /// <summary>
        /// Ends the reaction at once, but still rejects a default value.
        /// </summary>
        public CreatureHitReactionState Complete() {
            EnsureInitialized();
            return Inactive;
        }

        public bool Equals(CreatureHitReactionState other) {
            return TotalDuration.Equals(other.TotalDuration) &&
                   RemainingDuration.Equals(other.RemainingDuration) &&
                   InitialVelocity.Equals(other.InitialVelocity) &&
                   _isHorizontalBlocked == other._isHorizontalBlocked &&
                   _isInitialized == other._isInitialized;
        }

        public override bool Equals(object obj) =>
            obj is CreatureHitReactionState state && Equals(state);

        public override int GetHashCode() =>
            (((((TotalDuration.GetHashCode() * 397) ^ RemainingDuration.GetHashCode()) * 397) ^
              InitialVelocity.GetHashCode()) * 397 ^ _isHorizontalBlocked.GetHashCode()) * 397 ^
            _isInitialized.GetHashCode();

        public static bool operator ==(CreatureHitReactionState left, CreatureHitReactionState right) =>
            left.Equals(right);

        public static bool operator !=(CreatureHitReactionState left, CreatureHitReactionState right) =>
            !left.Equals(right);

        private CreatureHitReactionState MoveToDescendingHalf() {
            var halfDuration = TotalDuration * 0.5f;
            // Already in the second half leaves the state as is; otherwise remaining becomes half
            // the total, making Progress exactly 0.5.
            if (RemainingDuration <= halfDuration) {
                return this;
            }

            return new CreatureHitReactionState(
                TotalDuration,
                halfDuration,
                InitialVelocity,
                _isHorizontalBlocked,
                true);
        }

        private void EnsureInitialized() {
            if (!IsInitialized) {
                throw new InvalidOperationException("Состояние реакции существа не было инициализировано.");
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName) {
            if (!IsNonNegativeFinite(value)) {
                throw new ArgumentOutOfRangeException(parameterName, value, "Длительность реакции должна быть конечной и неотрицательной.");
            }
        }

        private static bool IsNonNegativeFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0.0f;

        private static float Clamp01(float value) {
            if (value <= 0.0f) {
                return 0.0f;
            }

            return value >= 1.0f ? 1.0f : value;
        }
    }
}
