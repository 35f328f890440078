/*
 * Wraps a parameter's string key so that parameter ids compare and hash by exact ordinal text
 * after surrounding whitespace is trimmed. RunCardParameter relies on IsInitialized to refuse ids
 * that were never constructed. A default instance holds null: it is not initialized, prints as an
 * empty string, hashes to 0 and equals other default instances, and reading Value throws
 * InvalidOperationException.
 */
using System;

namespace Raid.Gameplay.RunProgression
{
    /// <summary>
    /// Строковый идентификатор параметра прогрессии карточки.
    /// </summary>
    public readonly struct RunCardParameterId : IEquatable<RunCardParameterId>
    {
        /// <summary>
        /// Set only by the constructor; null in a default instance, otherwise non-empty and
        /// trimmed.
        /// </summary>
        readonly string _value;

        /// <summary>
        /// Создаёт идентификатор параметра карточки.
        /// </summary>
        /// <param name="value">Строковое значение идентификатора.</param>
        public RunCardParameterId(string value)
        {
            // Whitespace-only input is rejected before trimming, so the stored text can never
            // become empty.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException(
                    "Идентификатор параметра не должен быть пустым.",
                    nameof(value));
            }
            // For example "damage " is stored as "damage" and equals an id built from "damage".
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
        public bool Equals(RunCardParameterId other)
        {
            // Case matters under ordinal comparison, so "Damage" and "damage" are different
            // parameters.
            return StringComparer.Ordinal.Equals(_value, other._value);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return obj is RunCardParameterId other && Equals(other);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Returning 0 for null keeps hashing consistent with Equals for default instances.
            return _value is null
                ? 0
                : StringComparer.Ordinal.GetHashCode(_value);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Unlike Value, this never throws, so default ids can still be printed or logged.
            return IsInitialized
                ? _value
                : string.Empty;
        }

        /// <summary>
        /// Сравнивает идентификаторы параметров.
        /// </summary>
        public static bool operator ==(
            RunCardParameterId left,
            RunCardParameterId right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Сравнивает идентификаторы параметров.
        /// </summary>
        public static bool operator !=(
            RunCardParameterId left,
            RunCardParameterId right)
        {
            return !left.Equals(right);
        }

        void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException(
                    "Идентификатор параметра не был инициализирован.");
            }
        }
    }
}
