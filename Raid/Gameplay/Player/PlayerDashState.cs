using System;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Player
{
    /// <summary>
    /// Состояние dash внутри тактного слоя игрока. Храните отдельный экземпляр на игрока;
    /// структура иммутабельна, все изменения создают новый снимок состояния.
    /// </summary>
    public readonly struct PlayerDashState : IEquatable<PlayerDashState>
    {
        public PlayerDashState(bool isDashing, float timeRemaining,
            float cooldownRemaining, int remainingAirDashes, HorizontalFacing direction,
            bool exitSpeedClampPending = false)
        {
            EnsureNonNegativeFinite(timeRemaining, nameof(timeRemaining));
            EnsureNonNegativeFinite(cooldownRemaining, nameof(cooldownRemaining));
            if (remainingAirDashes < 0) throw new ArgumentOutOfRangeException(nameof(remainingAirDashes));
            EnsureFacing(direction);
            // Active and inactive states are tied to the timer: a running dash needs time above
            // zero, and a finished one must hold exactly zero.
            if (isDashing && timeRemaining <= 0f)
                throw new ArgumentException("Активный dash должен иметь положительное оставшееся время.", nameof(timeRemaining));
            if (!isDashing && timeRemaining != 0f)
                throw new ArgumentException("Неактивный dash не должен содержать оставшееся время.", nameof(timeRemaining));
            // The exit clamp belongs to the tick after the dash ends, so it can only be pending on
            // an inactive state.
            if (isDashing && exitSpeedClampPending)
                throw new ArgumentException("Активный dash не может ожидать ограничение скорости выхода.", nameof(exitSpeedClampPending));

            IsDashing = isDashing;
            TimeRemaining = timeRemaining;
            CooldownRemaining = cooldownRemaining;
            RemainingAirDashes = remainingAirDashes;
            Direction = direction;
            ExitSpeedClampPending = exitSpeedClampPending;
        }

        /// <summary>True, пока dash применяет свою фиксированную скорость.</summary>
        public bool IsDashing { get; }

        /// <summary>Оставшееся время полета; ноль у неактивного dash.</summary>
        public float TimeRemaining { get; }

        /// <summary>Оставшаяся задержка цепочки; может быть положительной и после завершения полета.</summary>
        public float CooldownRemaining { get; }

        /// <summary>Количество доступных воздушных повторов до ближайшего приземления.</summary>
        public int RemainingAirDashes { get; }

        /// <summary>Сторона dash или сторона, оставшаяся запомненной после конца активного окна.</summary>
        public HorizontalFacing Direction { get; }

        /// <summary>
        /// True до одного tick, выполняющего выходное ограничение компонентной скорости.
        /// Поле на игрока предотвращает перезапись первого выхода, если интеграция пропустит tick.
        /// </summary>
        public bool ExitSpeedClampPending { get; }

        /// <summary>Неактивное состояние готово к активации без задержки цепочки.</summary>
        public static PlayerDashState CreateInitial(int airDashCount, HorizontalFacing direction)
            => new PlayerDashState(false, 0f, 0f, airDashCount, direction);

        /// <summary>
        /// Compares all six fields, so two snapshots are equal only when every timer, counter and
        /// flag matches.
        /// </summary>
        public bool Equals(PlayerDashState other)
            => IsDashing == other.IsDashing &&
               TimeRemaining.Equals(other.TimeRemaining) &&
               CooldownRemaining.Equals(other.CooldownRemaining) &&
               RemainingAirDashes == other.RemainingAirDashes &&
               Direction == other.Direction &&
               ExitSpeedClampPending == other.ExitSpeedClampPending;

        public override bool Equals(object obj) => obj is PlayerDashState other && Equals(other);

        /// <summary>
        /// Hashes the same six fields as Equals, so equal snapshots give equal hashes. Unchecked
        /// lets the multiply by 397 wrap on overflow instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int h = IsDashing.GetHashCode();
                h = h * 397 ^ TimeRemaining.GetHashCode();
                h = h * 397 ^ CooldownRemaining.GetHashCode();
                h = h * 397 ^ RemainingAirDashes;
                h = h * 397 ^ Direction.GetHashCode();
                return h * 397 ^ ExitSpeedClampPending.GetHashCode();
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            // NaN fails every comparison, so a plain `value < 0f` test would let it through; it is
            // checked separately. Infinity is rejected so timers can always count down to zero.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
                throw new ArgumentOutOfRangeException(parameterName,
                    "Параметр dash должен быть конечным и неотрицательным.");
        }

        private static void EnsureFacing(HorizontalFacing direction)
        {
            // An enum variable can hold any integer cast to it, so only the two named sides are
            // accepted.
            if (direction != HorizontalFacing.Left && direction != HorizontalFacing.Right)
                throw new ArgumentOutOfRangeException(nameof(direction));
        }
    }
}
