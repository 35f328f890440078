/*
 * Wraps a card's string key so that card ids compare and hash by exact ordinal text after
 * surrounding whitespace is trimmed. Only the constructor sets the field, so a default instance
 * holds null. Such an instance reports IsInitialized as false, prints as an empty string, hashes
 * to 0 and equals any other default instance, while reading Value throws.
 */
using System;

namespace Raid.Gameplay.RunProgression
{
    /// <summary>
    /// Строковый идентификатор карточки времени прогона.
    /// </summary>
    public readonly struct RunCardId : IEquatable<RunCardId>
    {
        /// <summary>
        /// Null only in a default instance; otherwise it is non-empty and has no leading or
        /// trailing whitespace.
        /// </summary>
        readonly string _value;

        /// <summary>
        /// Создаёт идентификатор карточки.
        /// </summary>
        /// <param name="value">Строковое значение идентификатора.</param>
        public RunCardId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException(
                    "Идентификатор карточки не должен быть пустым.",
                    nameof(value));
            }
            // Trimming makes " relic " and "relic" the same id, since equality is ordinal on the
            // stored text.
            _value = value.Trim();
        }

        /// <summary>
        /// Значение является инициализированным.
        /// </summary>
        public bool IsInitialized => !string.IsNullOrEmpty(_value);

        /// <summary>
        /// Значение идентификатора.
        /// </summary>
        /// <exception cref="InvalidOperationException" >Выбрасывается, когда идентификатор не был инициализирован.</exception>
        public string Value
        {
            get
            {
                EnsureInitialized();
                return _value;
            }
        }

        /// <inheritdoc />
        public bool Equals(RunCardId other)
        {
            // Ordinal comparison is case-sensitive, so "Relic" and "relic" differ, and two default
            // instances compare equal because both fields are null.
            return StringComparer.Ordinal.Equals(_value, other._value);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return obj is RunCardId other && Equals(other);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The null branch keeps default instances hashable and consistent with Equals, which
            // treats them as equal.
            return _value is null
                ? 0
                : StringComparer.Ordinal.GetHashCode(_value);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return IsInitialized
                ? _value
                : string.Empty;
        }

        /// <summary>
        /// Сравнивает идентификаторы карточек.
        /// </summary>
        public static bool operator ==(RunCardId left, RunCardId right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Сравнивает идентификаторы карточек.
        /// </summary>
        public static bool operator !=(RunCardId left, RunCardId right)
        {
            return !left.Equals(right);
        }

        void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException(
                    "Идентификатор карточки не был инициализирован.");
            }
        }
    }
}
