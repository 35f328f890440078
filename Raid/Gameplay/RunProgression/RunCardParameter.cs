/*
 * Pairs an initialized parameter id with a finite float, rejecting default ids, NaN and infinities
 * at construction, and compares pairs by id and exact value. Id equality follows
 * RunCardParameterId, so ids that differ only by surrounding whitespace count as the same.
 */
using System;

namespace Raid.Gameplay.RunProgression
{
    /// <summary>
    /// Пользовательский параметр прогрессии, исходящей от карточки.
    /// </summary>
    public readonly struct RunCardParameter : IEquatable<RunCardParameter>
    {
        /// <summary>
        /// Создаёт пользовательский параметр карточки.
        /// </summary>
        /// <param name="id">Идентификатор параметра.</param>
        /// <param name="value">Конечное значение параметра.</param>
        public RunCardParameter(RunCardParameterId id, float value)
        {
            // A default RunCardParameterId carries no text, so it is refused here; only a default
            // RunCardParameter can hold one.
            if (!id.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор параметра должен быть инициализирован.",
                    nameof(id));
            }
            // Only finite values pass, so 1.5f is accepted while float.PositiveInfinity or 0f/0f
            // throws.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    value,
                    "Значение параметра должно быть конечным.");
            }
            Id = id;
            Value = value;
        }

        /// <summary>
        /// Идентификатор параметра.
        /// </summary>
        public RunCardParameterId Id { get; }

        /// <summary>
        /// Значение параметра.
        /// </summary>
        public float Value { get; }

        /// <inheritdoc />
        public bool Equals(RunCardParameter other)
        {
            // Values compare exactly with no tolerance, so two parameters with the same id but
            // values 1.0f and 1.0001f are unequal.
            return Id == other.Id
                && Value.Equals(other.Value);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return obj is RunCardParameter other && Equals(other);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the product wrap on overflow rather than throw in a checked
                // build; a default id contributes 0, leaving only the value's hash.
                return (Id.GetHashCode() * 397)
                    ^ Value.GetHashCode();
            }
        }

        /// <summary>
        /// Сравнивает параметры карточек.
        /// </summary>
        public static bool operator ==(
            RunCardParameter left,
            RunCardParameter right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Сравнивает параметры карточек.
        /// </summary>
        public static bool operator !=(
            RunCardParameter left,
            RunCardParameter right)
        {
            return !left.Equals(right);
        }
    }
}
