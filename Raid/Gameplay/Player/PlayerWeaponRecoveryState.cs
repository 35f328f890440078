/*
 * Tracks a weapon cooldown as a total Duration and a Remaining time in seconds, stepped by fixed
 * intervals. Start creates a full countdown and Advance returns a new value with less time left.
 * Both collapse to Ready (0, 0) once the time is at or under 0.0001 s, so callers must keep each
 * returned value. Advance and Remaining01 throw InvalidOperationException on a value that is not
 * initialized, including default. IsInitialized also requires finite, non-negative times with
 * Remaining no more than Duration plus the tolerance.
 */
using System;

namespace Raid.Gameplay.Player
{
    /// <summary>
    /// Состояние восстановления оружия игрока в секундах.
    /// </summary>
    public readonly struct PlayerWeaponRecoveryState : IEquatable<PlayerWeaponRecoveryState>
    {
        /// <summary>
        /// Times at or below this count as zero, both for ending a countdown and as slack when
        /// checking Remaining &lt;= Duration.
        /// </summary>
        private const float ComparisonEpsilon = 0.0001f;

        /// <summary>
        /// False in default(PlayerWeaponRecoveryState), which makes IsInitialized false and causes
        /// Advance and Remaining01 to throw.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Stores values unchecked. Ready, Start and Advance, its only callers, pass either zeros
        /// or times already validated or computed to be above the tolerance.
        /// </summary>
        private PlayerWeaponRecoveryState(float duration, float remaining, bool isInitialized)
        {
            Duration = duration;
            Remaining = remaining;
            _isInitialized = isInitialized;
        }

        /// <summary>
        /// Готовое к выстрелу оружие.
        /// </summary>
        public static PlayerWeaponRecoveryState Ready => new PlayerWeaponRecoveryState(0f, 0f, true);

        /// <summary>
        /// Полная длительность текущего восстановления.
        /// </summary>
        public float Duration { get; }

        /// <summary>
        /// Оставшееся время восстановления.
        /// </summary>
        public float Remaining { get; }

        /// <summary>
        /// Есть ли активное восстановление.
        /// </summary>
        public bool IsActive => IsInitialized && Remaining > ComparisonEpsilon;

        /// <summary>
        /// Инициализировано ли значение.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized
            && IsNonNegativeFinite(Duration)
            && IsNonNegativeFinite(Remaining)
            && Remaining <= Duration + ComparisonEpsilon;

        /// <summary>
        /// Доля оставшегося восстановления в диапазоне от 0 до 1.
        /// </summary>
        public float Remaining01
        {
            // With Duration 0.5 and Remaining 0.2, the getter returns 0.4. A fresh Start returns
            // 1, and Ready returns 0.
            get
            {
                EnsureInitialized();

                // Catching a near-zero Duration before the division avoids dividing by zero or by
                // a tiny number.
                if (IsActive == false || Duration <= ComparisonEpsilon)
                {
                    return 0f;
                }

                // Remaining may exceed Duration by up to the tolerance, so the ratio can go
                // slightly past 1; the clamp keeps it in the 0 to 1 range.
                float value = Remaining / Duration;
                if (value <= 0f)
                {
                    return 0f;
                }

                if (value >= 1f)
                {
                    return 1f;
                }

                return value;
            }
        }

        /// <summary>
        /// Запускает новое восстановление заданной длительности.
        /// </summary>
        public static PlayerWeaponRecoveryState Start(float duration)
        {
            // Negative, NaN or infinite durations throw ArgumentOutOfRangeException before any
            // state is built.
            EnsureNonNegativeFinite(duration, nameof(duration));

            // For example, Start(0.00005f) returns Ready instead of an active state too short to
            // count.
            if (duration <= ComparisonEpsilon)
            {
                return Ready;
            }

            // Remaining begins equal to Duration, so Remaining01 starts at 1 and falls toward 0 as
            // Advance is called.
            return new PlayerWeaponRecoveryState(duration, duration, true);
        }

        /// <summary>
        /// Возвращает состояние после фиксированного интервала.
        /// </summary>
        public PlayerWeaponRecoveryState Advance(float fixedDeltaTime)
        {
            // Checks the current state first, then the step, so a default value throws
            // InvalidOperationException even when the step is also invalid.
            EnsureInitialized();
            EnsureNonNegativeFinite(fixedDeltaTime, nameof(fixedDeltaTime));

            // An idle weapon or a zero step returns this value unchanged.
            if (IsActive == false || fixedDeltaTime <= 0f)
            {
                return this;
            }

            // Remaining 0.3 with a step of 0.02 gives 0.28 and keeps Duration. Remaining 0.01 with
            // the same step gives -0.01, which returns Ready and resets Duration to 0.
            float nextRemaining = Remaining - fixedDeltaTime;
            if (nextRemaining <= ComparisonEpsilon)
            {
                return Ready;
            }

            return new PlayerWeaponRecoveryState(Duration, nextRemaining, true);
        }

        /// <summary>
        /// Exact float comparison with no tolerance: Remaining values of 0.28 and 0.2800001 make
        /// two states unequal even though IsActive agrees.
        /// </summary>
        public bool Equals(PlayerWeaponRecoveryState other)
        {
            return Duration.Equals(other.Duration)
                && Remaining.Equals(other.Remaining)
                && _isInitialized == other._isInitialized;
        }

        public override bool Equals(object obj)
        {
            return obj is PlayerWeaponRecoveryState other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = Duration.GetHashCode();
                hash = hash * 397 ^ Remaining.GetHashCode();
                return hash * 397 ^ _isInitialized.GetHashCode();
            }
        }

        public static bool operator ==(
            PlayerWeaponRecoveryState left,
            PlayerWeaponRecoveryState right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            PlayerWeaponRecoveryState left,
            PlayerWeaponRecoveryState right)
        {
            return !left.Equals(right);
        }

        private void EnsureInitialized()
        {
            if (IsInitialized == false)
            {
                throw new InvalidOperationException(
                    "Player weapon recovery state не инициализирован.");
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (IsNonNegativeFinite(value) == false)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Время должно быть конечным и неотрицательным.");
            }
        }

        /// <summary>
        /// The NaN and infinity checks are needed because positive infinity passes value &gt;= 0f.
        /// </summary>
        private static bool IsNonNegativeFinite(float value)
        {
            return float.IsNaN(value) == false
                   && float.IsInfinity(value) == false
                   && value >= 0f;
        }
    }
}
