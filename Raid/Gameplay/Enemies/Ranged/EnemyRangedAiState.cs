using System;
using Raid.Core.Space;

namespace Raid.Gameplay.Enemies.Ranged
{
    /// <summary>Описывает чистое состояние одного ranged AI 2D-противника.</summary>
    public readonly struct EnemyRangedAiState : IEquatable<EnemyRangedAiState>
    {
        // default(EnemyRangedAiState) всегда будет недопустимым; аутор должен использовать проверенный конструктор.
        private readonly bool _isInitialized;

        /// <summary>Создаёт проверенное состояние ranged AI.</summary>
        public EnemyRangedAiState(
            WorldPosition2D homePosition,
            EnemyRangedAiMode mode,
            float patrolTargetX,
            float stateTimerRemaining,
            float lostSightRemaining,
            uint randomState)
        {
            if (!IsDefinedMode(mode))
            {
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Режим ranged AI должен быть определён.");
            }

            // Only finiteness is required, because the target is a world X coordinate and may be
            // negative or zero.
            EnsureFinite(patrolTargetX, nameof(patrolTargetX));
            // Both timers may be zero but never negative.
            EnsureNonNegativeFinite(stateTimerRemaining, nameof(stateTimerRemaining));
            EnsureNonNegativeFinite(lostSightRemaining, nameof(lostSightRemaining));
            // default(EnemyRangedAiState) holds 0 here, so a zero RandomState marks an unusable
            // state both in this check and in IsInitialized. Callers must seed with a nonzero
            // value.
            if (randomState == 0U)
            {
                throw new ArgumentOutOfRangeException(nameof(randomState), randomState, "Состояние генератора случайных чисел не может быть нулевым.");
            }

            // HomePosition is stored without a check of its own.
            HomePosition = homePosition;
            Mode = mode;
            PatrolTargetX = patrolTargetX;
            StateTimerRemaining = stateTimerRemaining;
            LostSightRemaining = lostSightRemaining;
            RandomState = randomState;
            // As in the definition, only this constructor sets the flag.
            _isInitialized = true;
        }

        /// <summary>Дом 2D-сущности и точка возврата.</summary>
        public WorldPosition2D HomePosition { get; }

        /// <summary>Текущий режим района действия ranged AI.</summary>
        public EnemyRangedAiMode Mode { get; }

        /// <summary>Целевая мировая координата X для патруля или возврата домой.</summary>
        public float PatrolTargetX { get; }

        /// <summary>Оставшееся время паузы или таймаута движения в секундах.</summary>
        public float StateTimerRemaining { get; }

        /// <summary>Оставшееся время удержания агр a после потери линии огня в секундах.</summary>
        public float LostSightRemaining { get; }

        /// <summary>Явное состояние генератора без внешних ресурсов случайных чисел.</summary>
        public uint RandomState { get; }

        /// <summary>Находится ли ranged AI в агр e.</summary>
        public bool IsEngaged => Mode == EnemyRangedAiMode.Engaged;

        /// <summary>Пригодно ли это состояние ranged AI.</summary>
        public bool IsInitialized => _isInitialized
            && IsDefinedMode(Mode)
            && IsFinite(PatrolTargetX)
            && IsNonNegativeFinite(StateTimerRemaining)
            && IsNonNegativeFinite(LostSightRemaining)
            && RandomState != 0U;

        /// <summary>Сравнивает состояния ranged AI по значениям.</summary>
        public bool Equals(EnemyRangedAiState other) =>
            HomePosition.Equals(other.HomePosition)
                && Mode == other.Mode
                && PatrolTargetX.Equals(other.PatrolTargetX)
                && StateTimerRemaining.Equals(other.StateTimerRemaining)
                && LostSightRemaining.Equals(other.LostSightRemaining)
                && RandomState == other.RandomState
                && _isInitialized == other._isInitialized;

        /// <summary>Сравнивает состояние ranged AI с произвольным объектом.</summary>
        public override bool Equals(object obj) => obj is EnemyRangedAiState state && Equals(state);

        /// <summary>Возвращает хешкод состояния ranged AI.</summary>
        public override int GetHashCode()
        {
            // Uses the same 397 mixing as the definition, and unchecked lets the multiplications
            // wrap.
            unchecked
            {
                var hash = HomePosition.GetHashCode();
                hash = (hash * 397) ^ (int)Mode;
                hash = (hash * 397) ^ PatrolTargetX.GetHashCode();
                hash = (hash * 397) ^ StateTimerRemaining.GetHashCode();
                hash = (hash * 397) ^ LostSightRemaining.GetHashCode();
                // Inside unchecked, the cast keeps the bits, so seeds above int.MaxValue hash as
                // negative numbers instead of throwing.
                hash = (hash * 397) ^ (int)RandomState;
                return (hash * 397) ^ _isInitialized.GetHashCode();
            }
        }

        /// <summary>Сравнивает два состояния ranged AI на равенство.</summary>
        public static bool operator ==(EnemyRangedAiState left, EnemyRangedAiState right) => left.Equals(right);

        /// <summary>Сравнивает два состояния ranged AI на неравенство.</summary>
        public static bool operator !=(EnemyRangedAiState left, EnemyRangedAiState right) => !left.Equals(right);

        /// <summary>
        /// The five named modes are listed explicitly, so an integer cast to EnemyRangedAiMode
        /// outside them fails both the constructor and IsInitialized.
        /// </summary>
        private static bool IsDefinedMode(EnemyRangedAiMode mode) => mode == EnemyRangedAiMode.HomeIdle
            || mode == EnemyRangedAiMode.Patrolling
            || mode == EnemyRangedAiMode.PatrolIdle
            || mode == EnemyRangedAiMode.ReturningHome
            || mode == EnemyRangedAiMode.Engaged;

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

        private static bool IsNonNegativeFinite(float value) => IsFinite(value) && value >= 0F;

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
