/*
 * Holds a narrative interaction id as trimmed text with ordinal, case-sensitive equality and
 * hashing. Blank text throws in the constructor. default(NarrativeInteractionId) is the only
 * uninitialized state: its ToString gives an empty string and reading Value throws.
 */
using System;

namespace Raid.Core.Narrative
{
    /// <summary>
    /// String id of a recorded narrative interaction. default(NarrativeInteractionId) is uninitialized.
    /// </summary>
    public readonly struct NarrativeInteractionId : IEquatable<NarrativeInteractionId>
    {
        readonly string _value;

        public NarrativeInteractionId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Идентификатор не должен быть пустым.", nameof(value));

            // Trimming makes ids that differ only in outer whitespace equal, e.g. " met_guard" and
            // "met_guard".
            _value = value.Trim();
        }

        public bool IsInitialized => !string.IsNullOrEmpty(_value);

        public string Value
        {
            get
            {
                if (!IsInitialized)
                    throw new InvalidOperationException("Идентификатор не был инициализирован.");

                return _value;
            }
        }

        public bool Equals(NarrativeInteractionId other) => StringComparer.Ordinal.Equals(_value, other._value);

        public override bool Equals(object obj) => obj is NarrativeInteractionId other && Equals(other);

        /// <summary>
        /// The null check keeps GetHashCode from throwing on a default id; every default id hashes
        /// to 0.
        /// </summary>
        public override int GetHashCode() => _value is null ? 0 : StringComparer.Ordinal.GetHashCode(_value);

        public override string ToString() => IsInitialized ? _value : string.Empty;

        public static bool operator ==(NarrativeInteractionId left, NarrativeInteractionId right) => left.Equals(right);

        public static bool operator !=(NarrativeInteractionId left, NarrativeInteractionId right) => !left.Equals(right);
    }
}
