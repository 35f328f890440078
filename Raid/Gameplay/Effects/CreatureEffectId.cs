/*
 * Wraps a Guid that identifies an effect and refuses Guid.Empty at construction, so only
 * default(CreatureEffectId) can hold an empty value. Value throws for such an instance. ToString
 * returns an empty string for it instead, and equality and hashing work on the raw Guid without
 * checking.
 */
using System;

namespace Raid.Gameplay.Effects
{
    /// <summary>
    /// Identifier of a creature effect.
    /// </summary>
    public readonly struct CreatureEffectId : IEquatable<CreatureEffectId>
    {
        private readonly Guid _value;

        public CreatureEffectId(Guid value)
        {
            // Keeps Guid.Empty reserved as the uninitialized marker that IsInitialized tests.
            if (value == Guid.Empty)
            {
                throw new ArgumentException(
                    "Идентификатор эффекта не должен быть пустым.",
                    nameof(value));
            }

            _value = value;
        }

        public bool IsInitialized => _value != Guid.Empty;

        public Guid Value
        {
            get
            {
                EnsureInitialized();
                return _value;
            }
        }

        public bool Equals(CreatureEffectId other)
        {
            // Compares the raw fields, so two default instances are equal and comparing them never
            // throws.
            return _value.Equals(other._value);
        }

        public override bool Equals(object obj)
        {
            return obj is CreatureEffectId other && Equals(other);
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }

        public override string ToString()
        {
            // Format D gives 32 hex digits split by hyphens.
            return IsInitialized ? _value.ToString("D") : string.Empty;
        }

        public static bool operator ==(CreatureEffectId left, CreatureEffectId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(CreatureEffectId left, CreatureEffectId right)
        {
            return !left.Equals(right);
        }

        private void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException(
                    "Идентификатор эффекта не был инициализирован.");
            }
        }
    }
}
