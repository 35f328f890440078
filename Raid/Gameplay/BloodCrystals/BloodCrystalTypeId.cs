/*
 * Wraps the text identifier of a crystal type. The text is stored trimmed, and null, empty or
 * whitespace-only input is rejected. A default instance holds null: it reports not initialized,
 * its Value getter throws, and ToString returns an empty string. Equality and hashing use ordinal,
 * case-sensitive comparison of the trimmed text.
 */
using System;

namespace Raid.Gameplay.BloodCrystals
{
    public readonly struct BloodCrystalTypeId : IEquatable<BloodCrystalTypeId>
    {
        private readonly string _value;

        public BloodCrystalTypeId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException(
                    "Идентификатор типа кристалла не должен быть пустым.",
                    nameof(value));
            }

            // Trimming makes " fire " and "fire" equal identifiers.
            _value = value.Trim();
        }

        /// <summary>
        /// The constructor rejects whitespace-only text, so a constructed id never trims down to
        /// empty. Only default instances fail this check.
        /// </summary>
        public bool IsInitialized => !string.IsNullOrEmpty(_value);

        public string Value
        {
            get
            {
                EnsureInitialized();
                return _value;
            }
        }

        public bool Equals(BloodCrystalTypeId other)
        {
            // Two default ids both hold null and compare equal.
            return string.Equals(_value, other._value, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is BloodCrystalTypeId other && Equals(other);
        }

        public override int GetHashCode()
        {
            // A null value hashes to 0, which matches the equality between default instances.
            return _value == null
                ? 0
                : StringComparer.Ordinal.GetHashCode(_value);
        }

        public override string ToString()
        {
            return IsInitialized ? _value : string.Empty;
        }

        public static bool operator ==(
            BloodCrystalTypeId left,
            BloodCrystalTypeId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            BloodCrystalTypeId left,
            BloodCrystalTypeId right)
        {
            return !left.Equals(right);
        }

        private void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException(
                    "Идентификатор типа кристалла не был инициализирован.");
            }
        }
    }
}
