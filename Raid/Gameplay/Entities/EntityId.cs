/*
 * Wraps a positive unsigned entity identifier, with zero marking a default, never-assigned value.
 * The constructor refuses zero, IsInitialized reports whether a real value is held, and Value
 * throws on a default instance.
 */
using System;

namespace Raid.Gameplay.Entities
{
    public readonly struct EntityId : IEquatable<EntityId>
    {
        private readonly uint _value;

        public EntityId(uint value)
        {
            if (value == 0u)
                throw new ArgumentOutOfRangeException(nameof(value), "Идентификатор сущности должен быть положительным.");

            _value = value;
        }

        public bool IsInitialized => _value != 0u;

        public uint Value
        {
            get
            {
                EnsureInitialized();
                return _value;
            }
        }

        /// <summary>
        /// Compares the raw field, so two default instances are equal and comparing never throws,
        /// unlike reading Value.
        /// </summary>
        public bool Equals(EntityId other) => _value == other._value;

        public override bool Equals(object obj) => obj is EntityId other && Equals(other);

        public override int GetHashCode() => _value.GetHashCode();

        /// <summary>
        /// A default instance prints as an empty string instead of throwing.
        /// </summary>
        public override string ToString() => IsInitialized ? _value.ToString() : string.Empty;

        public static bool operator ==(EntityId left, EntityId right) => left.Equals(right);

        public static bool operator !=(EntityId left, EntityId right) => !left.Equals(right);

        private void EnsureInitialized()
        {
            if (!IsInitialized)
                throw new InvalidOperationException("Идентификатор сущности не был инициализирован.");
        }
    }
}
