using System;

namespace Raid.Gameplay.Simulation
{
    /// <summary>
    /// Номер фиксированного шага симуляции сцены. Zero is reserved as the uninitialized value, so
    /// default(SimulationStepId) is never valid; Initial is the first valid step.
    /// </summary>
    public readonly struct SimulationStepId : IEquatable<SimulationStepId>, IComparable<SimulationStepId>
    {
        private readonly ulong _value;

        private SimulationStepId(ulong value)
        {
            _value = value;
        }

        /// <summary>
        /// Шаг до первого FixedTick сцены.
        /// </summary>
        public static SimulationStepId Initial => new SimulationStepId(1UL);

        public bool IsInitialized => _value != 0UL;

        /// <summary>
        /// Returns the following step; a default instance and an exhausted counter throw instead of
        /// wrapping, so step order never goes back.
        /// </summary>
        public SimulationStepId Next()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("Идентификатор шага симуляции не был инициализирован.");
            }

            if (_value == ulong.MaxValue)
            {
                throw new InvalidOperationException("Счётчик шагов симуляции исчерпан.");
            }

            return new SimulationStepId(_value + 1UL);
        }

        /// <summary>
        /// Compares raw values, so an uninitialized id sorts before every valid one.
        /// </summary>
        public int CompareTo(SimulationStepId other) => _value.CompareTo(other._value);

        public bool Equals(SimulationStepId other) => _value == other._value;

        public override bool Equals(object obj) => obj is SimulationStepId other && Equals(other);

        public override int GetHashCode() => _value.GetHashCode();

        public override string ToString() => IsInitialized ? _value.ToString() : string.Empty;

        public static bool operator ==(SimulationStepId left, SimulationStepId right) => left.Equals(right);

        public static bool operator !=(SimulationStepId left, SimulationStepId right) => !left.Equals(right);
    }
}
