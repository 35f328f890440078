/*
 * Records which player entity was respawned and at which checkpoint position, as an immutable
 * value. The constructor throws ArgumentException for an uninitialized EntityId, while the
 * position is stored as given. IsInitialized requires both this struct's flag and the stored id's
 * own IsInitialized, so a default value reports false. Equality and hashing use that computed
 * IsInitialized together with the id and position.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Entities;

namespace Raid.Gameplay.Observations
{
    /// <summary>
    /// Read-only наблюдение результата возраждения игрока.
    /// </summary>
    public readonly struct PlayerCheckpointRespawnObservation :
        IEquatable<PlayerCheckpointRespawnObservation>
    {
        /// <summary>
        /// False in default(PlayerCheckpointRespawnObservation), and set to true only after the id
        /// check passes.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Создаёт наблюдение результата возраждения игрока.
        /// </summary>
        public PlayerCheckpointRespawnObservation(
            EntityId playerEntityId,
            WorldPosition2D checkpointPosition)
        {
            // Runs before any assignment, so a failed check leaves no partially built value
            // behind.
            if (playerEntityId.IsInitialized == false)
            {
                throw new ArgumentException(
                    "Идентификатор игрока должен быть инициализирован.",
                    nameof(playerEntityId));
            }

            PlayerEntityId = playerEntityId;
            CheckpointPosition = checkpointPosition;
            _isInitialized = true;
        }

        /// <summary>
        /// Идентификатор игровой entity игрока.
        /// </summary>
        public EntityId PlayerEntityId { get; }

        /// <summary>
        /// Позиция активного чекпоинта.
        /// </summary>
        public WorldPosition2D CheckpointPosition { get; }

        /// <summary>
        /// Инициализировано ли значение.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized && PlayerEntityId.IsInitialized;

        /// <summary>
        /// Compares the computed IsInitialized rather than the raw flag, and uses the == operators
        /// of EntityId and WorldPosition2D for the other two fields.
        /// </summary>
        public bool Equals(PlayerCheckpointRespawnObservation other)
        {
            return IsInitialized == other.IsInitialized &&
                   PlayerEntityId == other.PlayerEntityId &&
                   CheckpointPosition == other.CheckpointPosition;
        }

        public override bool Equals(object obj)
        {
            return obj is PlayerCheckpointRespawnObservation other &&
                   Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the same computed IsInitialized that Equals compares, so values that
                // compare equal also produce equal hashes.
                int hash = PlayerEntityId.GetHashCode();
                hash = hash * 397 ^ CheckpointPosition.GetHashCode();
                return hash * 397 ^ IsInitialized.GetHashCode();
            }
        }

        public static bool operator ==(
            PlayerCheckpointRespawnObservation left,
            PlayerCheckpointRespawnObservation right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            PlayerCheckpointRespawnObservation left,
            PlayerCheckpointRespawnObservation right)
        {
            return !left.Equals(right);
        }
    }
}
