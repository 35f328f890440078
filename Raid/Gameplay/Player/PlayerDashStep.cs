using System;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Player
{
    /// <summary>
    /// Итог начала или продолжения dash в одном тике.
    /// </summary>
    /// <param name="state">
    /// Состояние симуляции dash после обработки тика.
    /// </param>
    /// <param name="isActive">
    /// Указывает, остается ли состояние dash активным после обработки тика.
    /// </param>
    /// <param name="startedThisTick">
    /// Указывает, был ли dash начат в текущем тике.
    /// </param>
    /// <param name="horizontalSpeed">
    /// Текущая направленная силой горизонтальная скорость dash; положительные
    /// значения направлены вправо. Значение не может быть NaN или Infinity.
    /// </param>
    /// <param name="direction">
    /// Текущее горизонтальное направление dash.
    /// </param>
    /// <param name="exitSpeedClampRequested">
    /// Указывает, требуется ли первым шагом после завершения dash ограничить
    /// накопленную отдельным полингом скорость текущего направления.
    /// </param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Скорость dash имеет значение NaN или Infinity.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// Активный dash запрашивает ограничение скорости выхода.
    /// </exception>
    public readonly struct PlayerDashStep
    {
        /// <summary>
        /// Инициализирует результат начала или продолжения dash в одном тике.
        /// </summary>
        /// <param name="state">
        /// Состояние симуляции dash после обработки тика.
        /// </param>
        /// <param name="isActive">
        /// Указывает, остается ли состояние dash активным после обработки тика.
        /// </param>
        /// <param name="startedThisTick">
        /// Указывает, был ли dash начат в текущем тике.
        /// </param>
        /// <param name="horizontalSpeed">
        /// Текущая направленная силой горизонтальная скорость dash; положительные
        /// значения направлены вправо. Значение не может быть NaN или Infinity.
        /// </param>
        /// <param name="direction">
        /// Текущее горизонтальное направление dash.
        /// </param>
        /// <param name="exitSpeedClampRequested">
        /// Указывает, требуется ли первым шагом после завершения dash ограничить
        /// накопленную отдельным полингом скорость текущего направления.
        /// </param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Скорость dash имеет значение NaN или Infinity.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Активный dash запрашивает ограничение скорости выхода.
        /// </exception>
        public PlayerDashStep(
            PlayerDashState state,
            bool isActive,
            bool startedThisTick,
            float horizontalSpeed,
            HorizontalFacing direction,
            bool exitSpeedClampRequested = false)
        {
            // Only NaN and infinities are rejected here. Any finite value passes, including zero
            // and negative speeds, where the sign gives left or right.
            if (float.IsNaN(horizontalSpeed) || float.IsInfinity(horizontalSpeed))
            {
                // Only the parameter name is passed, so the exception carries the default range
                // message.
                throw new ArgumentOutOfRangeException(nameof(horizontalSpeed));
            }

            // A step may ask for the exit speed clamp only once the dash is no longer active,
            // because the clamp is meant for the first step after the dash ends. An inactive step
            // may leave the flag false; an active step that sets it throws.
            if (isActive && exitSpeedClampRequested)
            {
                throw new ArgumentException(
                    "Активный dash не может одновременно запрашивать ограничение скорости выхода.",
                    nameof(exitSpeedClampRequested));
            }

            // Both checks run before any property is set, so a constructor that throws never
            // leaves a partly filled step behind. A default(PlayerDashStep) skips this
            // constructor, but its zero speed and false flags still meet both rules.
            State = state;
            IsActive = isActive;
            // StartedThisTick is stored as given and is not checked against IsActive, so any
            // combination of the two is accepted.
            StartedThisTick = startedThisTick;
            HorizontalSpeed = horizontalSpeed;
            Direction = direction;
            // The parameter defaults to false, so callers that omit it can never trip the
            // active-dash check above.
            ExitSpeedClampRequested = exitSpeedClampRequested;
        }

        /// <summary>
        /// Состояние симуляции dash после обработки тика.
        /// </summary>
        public PlayerDashState State { get; }

        /// <summary>
        /// Указывает, остается ли состояние dash активным после обработки тика.
        /// </summary>
        public bool IsActive { get; }

        /// <summary>
        /// Указывает, был ли dash начат в текущем тике.
        /// </summary>
        public bool StartedThisTick { get; }

        /// <summary>
        /// Текущая направленная силой горизонтальная скорость dash.
        /// Положительное значение направлено вправо игрока.
        /// </summary>
        public float HorizontalSpeed { get; }

        /// <summary>
        /// Текущее горизонтальное направление dash.
        /// </summary>
        public HorizontalFacing Direction { get; }

        /// <summary>
        /// Указывает, требуется ли первым шагом после завершения dash
        /// ограничить накопленную отдельным полингом скорость текущего
        /// направления.
        /// </summary>
        public bool ExitSpeedClampRequested { get; }
    }
}
