/*
 * Builds and compares attack identifiers stored as a Guid, usually produced by FromSourceSequence,
 * which packs a source entity value and a per-source attack sequence into bytes 0 to 11 and fixed
 * marker bytes into 12 to 15. WithChannel then folds a channel into byte 15, and TryGetChannel
 * reads it back by checking the first three markers. A default struct holds Guid.Empty, counts as
 * uninitialized, and throws from Value, WithChannel and the factory paths, while equality, hashing
 * and ToString use the raw Guid.
 */
using System;
using Raid.Gameplay.Entities;

namespace Raid.Gameplay.Combat
{
    /// <summary>
    /// Стабильный идентификатор одной атаки существа.
    /// </summary>
    public readonly struct CreatureAttackId : IEquatable<CreatureAttackId>
    {
        /// <summary>
        /// Byte 15 is later XORed with a channel, so only Marker0 to Marker2 are checked to
        /// recognise a source-sequence encoding.
        /// </summary>
        private const byte Marker0 = 82;
        private const byte Marker1 = 65;
        private const byte Marker2 = 73;
        private const byte Marker3 = 68;

        /// <summary>
        /// Guid.Empty means uninitialized, which is the state of default(CreatureAttackId), since
        /// the constructor rejects it.
        /// </summary>
        private readonly Guid _value;

        public CreatureAttackId(Guid value)
        {
            if (value == Guid.Empty)
            {
                throw new ArgumentException("Идентификатор атаки не может быть пустым.", "value");
            }

            _value = value;
        }

        /// <summary>
        /// Lets callers test the state without triggering the exception from Value.
        /// </summary>
        public bool IsInitialized { get { return _value != Guid.Empty; } }

        public Guid Value
        {
            get
            {
                EnsureInitialized();
                return _value;
            }
        }

        /// <summary>
        /// The same entity and sequence always produce the same Guid, so both sides can derive an
        /// equal identifier without exchanging it.
        /// </summary>
        public static CreatureAttackId FromSourceSequence(
            EntityId sourceEntityId,
            ulong sourceAttackSequence)
        {
            if (!sourceEntityId.IsInitialized)
            {
                throw new ArgumentException("Идентификатор источника должен быть инициализирован.", "sourceEntityId");
            }

            // The sequence must be positive and is stored whole across eight bytes.
            if (sourceAttackSequence == 0u)
            {
                throw new ArgumentOutOfRangeException(
                    "sourceAttackSequence",
                    sourceAttackSequence,
                    "Номер атаки должен быть положительным.");
            }

            var bytes = new byte[16];
            // The entity value fills bytes 0 to 3 little-endian, for example 1 gives 01 00 00 00,
            // and the sequence fills bytes 4 to 11.
            WriteUInt32(bytes, 0, sourceEntityId.Value);
            WriteUInt64(bytes, 4, sourceAttackSequence);
            bytes[12] = Marker0;
            bytes[13] = Marker1;
            bytes[14] = Marker2;
            bytes[15] = Marker3;
            return new CreatureAttackId(new Guid(bytes));
        }

        /// <summary>
        /// Checks the channel before building the identifier, then tags it through WithChannel.
        /// </summary>
        public static CreatureAttackId FromSourceChannelSequence(
            EntityId sourceEntityId,
            CreatureAttackChannel channel,
            ulong sourceAttackSequence)
        {
            EnsureDefinedChannel(channel, "channel");
            return FromSourceSequence(sourceEntityId, sourceAttackSequence)
                .WithChannel(channel);
        }

        /// <summary>
        /// Returns a new identifier, leaving this one unchanged, and it works on plain or already
        /// tagged source-sequence ids because only byte 15 is rewritten.
        /// </summary>
        public CreatureAttackId WithChannel(CreatureAttackChannel channel)
        {
            EnsureInitialized();
            EnsureDefinedChannel(channel, "channel");
            var bytes = _value.ToByteArray();
            // Rejects Guids that did not come from FromSourceSequence, since XORing byte 15 of an
            // arbitrary Guid would make it look like a tagged id.
            EnsureSourceSequenceEncoding(bytes);
            // For a channel value c the byte becomes 68 XOR c, so TryGetChannel recovers c by
            // XORing with the same marker again.
            bytes[15] = (byte)(Marker3 ^ (byte)channel);
            return new CreatureAttackId(new Guid(bytes));
        }

        /// <summary>
        /// Reports false instead of throwing for uninitialized, foreign or unknown-channel
        /// identifiers, leaving channel at its default.
        /// </summary>
        public bool TryGetChannel(out CreatureAttackChannel channel)
        {
            channel = default(CreatureAttackChannel);
            if (!IsInitialized)
            {
                return false;
            }

            var bytes = _value.ToByteArray();
            if (bytes.Length != 16 ||
                bytes[12] != Marker0 ||
                bytes[13] != Marker1 ||
                bytes[14] != Marker2)
            {
                return false;
            }

            // An undefined result means byte 15 was not written by WithChannel.
            var decoded = (CreatureAttackChannel)(byte)(bytes[15] ^ Marker3);
            if (!IsDefinedChannel(decoded))
            {
                return false;
            }

            channel = decoded;
            return true;
        }

        public bool Equals(CreatureAttackId other)
        {
            return _value == other._value;
        }

        public override bool Equals(object obj)
        {
            return obj is CreatureAttackId && Equals((CreatureAttackId)obj);
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }

        public override string ToString()
        {
            // Prints an empty string instead of the all-zero Guid for uninitialized values.
            return IsInitialized ? _value.ToString() : string.Empty;
        }

        public static bool operator ==(CreatureAttackId left, CreatureAttackId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(CreatureAttackId left, CreatureAttackId right)
        {
            return !left.Equals(right);
        }

        private static void EnsureDefinedChannel(
            CreatureAttackChannel channel,
            string parameterName)
        {
            if (!IsDefinedChannel(channel))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    channel,
                    "Канал атаки не поддерживается.");
            }
        }

        private static bool IsDefinedChannel(CreatureAttackChannel channel)
        {
            return channel == CreatureAttackChannel.Melee ||
                channel == CreatureAttackChannel.Ranged ||
                channel == CreatureAttackChannel.ExplosionArea ||
                channel == CreatureAttackChannel.ExplosionShard ||
                channel == CreatureAttackChannel.Dash ||
                channel == CreatureAttackChannel.Laser;
        }

        /// <summary>
        /// Guards against a null or short array, though ToByteArray always yields 16 bytes.
        /// </summary>
        private static void EnsureSourceSequenceEncoding(byte[] bytes)
        {
            if (bytes == null ||
                bytes.Length != 16 ||
                bytes[12] != Marker0 ||
                bytes[13] != Marker1 ||
                bytes[14] != Marker2)
            {
                throw new InvalidOperationException(
                    "Attack channel можно изменить только у source-sequence идентификатора.");
            }
        }

        private void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("Идентификатор атаки не был инициализирован.");
            }
        }

        /// <summary>
        /// Writes least significant byte first, so the layout does not depend on the platform's
        /// endianness.
        /// </summary>
        private static void WriteUInt32(byte[] target, int offset, uint value)
        {
            target[offset] = (byte)value;
            target[offset + 1] = (byte)(value >> 8);
            target[offset + 2] = (byte)(value >> 16);
            target[offset + 3] = (byte)(value >> 24);
        }

        /// <summary>
        /// With value 258 this writes 02 01 followed by six zero bytes.
        /// </summary>
        private static void WriteUInt64(byte[] target, int offset, ulong value)
        {
            for (var index = 0; index < 8; index++)
            {
                target[offset + index] = (byte)(value >> (index * 8));
            }
        }
    }
}
