/*
 * Holds an immutable snapshot of one melee enemy's AI: its home position, current mode, patrol
 * target on the X axis, two countdown timers, a random-generator state and whether it is holding
 * attack range. Both constructors validate every argument and throw ArgumentOutOfRangeException on
 * bad input, so a constructed value always meets the invariants. A default(EnemyMeleeAiState)
 * skips the constructors and reports IsInitialized as false. Equality and hashing cover every
 * stored field, so comparing two snapshots detects any change.
 */
using System;

using Raid.Core.Space;

namespace Raid.Gameplay.Enemies.Melee
{
    /// <summary>
    /// Стабильный снимок состояния ближнего врага.
    /// </summary>
    public readonly struct EnemyMeleeAiState : IEquatable<EnemyMeleeAiState>
    {
        /// <summary>
        /// Only the full constructor sets this flag, so it stays false in a default value and marks
        /// that value as never constructed.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Shorthand that delegates to the full constructor with isHoldingAttackRange set to false.
        /// </summary>
        public EnemyMeleeAiState(
            WorldPosition2D homePosition,
            EnemyMeleeAiMode mode,
            float patrolTargetX,
            float stateTimerRemaining,
            float lostSightRemaining,
            uint randomState)
            : this(homePosition, mode, patrolTargetX, stateTimerRemaining, lostSightRemaining, randomState, isHoldingAttackRange: false)
        {
        }

        public EnemyMeleeAiState(
            WorldPosition2D homePosition,
            EnemyMeleeAiMode mode,
            float patrolTargetX,
            float stateTimerRemaining,
            float lostSightRemaining,
            uint randomState,
            bool isHoldingAttackRange)
        {
            // Any integer can be cast to the enum, so values outside the five known modes are
            // rejected here.
            if (!IsDefinedMode(mode))
            {
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Режим AI должен быть определён.");
            }

            EnsureFinite(patrolTargetX, nameof(patrolTargetX));
            // Timers may be exactly zero but never negative, NaN or infinite.
            EnsureNonNegativeFinite(stateTimerRemaining, nameof(stateTimerRemaining));
            EnsureNonNegativeFinite(lostSightRemaining, nameof(lostSightRemaining));
            // Rejecting zero here, together with the check in IsInitialized, keeps RandomState
            // non-zero in every valid snapshot.
            if (randomState == 0u)
            {
                throw new ArgumentOutOfRangeException(nameof(randomState), randomState, "Состояние генератора случайных чисел не может быть нулевым.");
            }

            HomePosition = homePosition;
            Mode = mode;
            PatrolTargetX = patrolTargetX;
            StateTimerRemaining = stateTimerRemaining;
            LostSightRemaining = lostSightRemaining;
            RandomState = randomState;
            IsHoldingAttackRange = isHoldingAttackRange;
            _isInitialized = true;
        }

        public WorldPosition2D HomePosition { get; }

        public EnemyMeleeAiMode Mode { get; }

        public float PatrolTargetX { get; }

        public float StateTimerRemaining { get; }

        public float LostSightRemaining { get; }

        public uint RandomState { get; }

        public bool IsHoldingAttackRange { get; }

        public bool IsEngaged => Mode == EnemyMeleeAiMode.Engaged;

        /// <summary>
        /// Re-checks every invariant, not only the flag. A default value fails on both the flag and
        /// RandomState being 0.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized &&
            IsDefinedMode(Mode) &&
            IsFinite(PatrolTargetX) &&
            IsNonNegativeFinite(StateTimerRemaining) &&
            IsNonNegativeFinite(LostSightRemaining) &&
            RandomState != 0u;

        /// <summary>
        /// float.Equals is used instead of ==, so each field compares equal to itself even for NaN,
        /// and Equals stays consistent with GetHashCode.
        /// </summary>
        public bool Equals(EnemyMeleeAiState other)
        {
            return HomePosition.Equals(other.HomePosition) &&
                Mode == other.Mode &&
                PatrolTargetX.Equals(other.PatrolTargetX) &&
                StateTimerRemaining.Equals(other.StateTimerRemaining) &&
                LostSightRemaining.Equals(other.LostSightRemaining) &&
                RandomState == other.RandomState &&
                IsHoldingAttackRange == other.IsHoldingAttackRange &&
                _isInitialized == other._isInitialized;
        }

        public override bool Equals(object obj)
        {
            return obj is EnemyMeleeAiState state && Equals(state);
        }

        public override int GetHashCode()
        {
            // Unchecked lets the multiplication by 397 wrap on overflow instead of throwing in
            // checked builds. Each step computes hash times 397, then XORs in the next field. For
            // example, a running hash of 1 and a mode value of 2 give 397 ^ 2 = 399.
            unchecked
            {
                int hash = HomePosition.GetHashCode();
                hash = (hash * 397) ^ (int)Mode;
                hash = (hash * 397) ^ PatrolTargetX.GetHashCode();
                hash = (hash * 397) ^ StateTimerRemaining.GetHashCode();
                hash = (hash * 397) ^ LostSightRemaining.GetHashCode();
                // In unchecked context the uint-to-int cast keeps the bits, so states above
                // int.MaxValue become negative numbers rather than throwing.
                hash = (hash * 397) ^ (int)RandomState;
                hash = (hash * 397) ^ IsHoldingAttackRange.GetHashCode();
                hash = (hash * 397) ^ _isInitialized.GetHashCode();
                return hash;
            }
        }

        public static bool operator ==(EnemyMeleeAiState left, EnemyMeleeAiState right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(EnemyMeleeAiState left, EnemyMeleeAiState right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Only these five members count as defined; any other numeric value cast to the enum
        /// returns false.
        /// </summary>
        private static bool IsDefinedMode(EnemyMeleeAiMode mode)
        {
            return mode == EnemyMeleeAiMode.HomeIdle ||
                mode == EnemyMeleeAiMode.Patrolling ||
                mode == EnemyMeleeAiMode.PatrolIdle ||
                mode == EnemyMeleeAiMode.ReturningHome ||
                mode == EnemyMeleeAiMode.Engaged;
        }

        private static void EnsureFinite(float value, string parameterName)
        {
            if (!IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным.");
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsNonNegativeFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и неотрицательным.");
            }
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Zero passes, and so does -0f, because -0f &gt;= 0f is true.
        /// </summary>
        private static bool IsNonNegativeFinite(float value)
        {
            return IsFinite(value) && value >= 0f;
        }
    }
}
