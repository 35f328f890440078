// Stand-in for UnityEngine.EntityId: the engine's identity of a live object, as Object.GetEntityId() returns it.
using System;

namespace UnityEngine
{
    public readonly struct EntityId : IEquatable<EntityId>
    {
        private readonly int _value;

        internal EntityId(int value)
        {
            _value = value;
        }

        public bool Equals(EntityId other) => _value == other._value;

        public override bool Equals(object other) => other is EntityId id && Equals(id);

        public override int GetHashCode() => _value;
    }
}
