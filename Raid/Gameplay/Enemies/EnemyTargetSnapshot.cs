using System;
using Raid.Core.Space;
using Raid.Gameplay.Entities;

namespace Raid.Gameplay.Enemies
{
    /// <summary>
    /// Срез выбранной цели в том же плоском кадре, в котором
    /// она была выбрана.
    /// </summary>
    public readonly struct EnemyTargetSnapshot : IEquatable<EnemyTargetSnapshot>
    {
        /// <summary>
        /// The default value is None. This flag stays false there, so None reports IsInitialized
        /// false and never equals a constructed snapshot.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Инициализирует срез выбранной цели.
        /// </summary>
        /// <param name="entityId">Идентификатор выбранной цели.</param>
        /// <param name="targetPoint">Позиция цели в том же выборе и кадре.</param>
        public EnemyTargetSnapshot(EntityId entityId, WorldPosition2D targetPoint)
        {
            // Only the identifier is validated. The target point is stored as given, with no
            // finiteness check.
            if (!entityId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор цели должен быть инициализирован.",
                    nameof(entityId));
            }

            EntityId = entityId;
            TargetPoint = targetPoint;
            _isInitialized = true;
        }

        /// <summary>
        /// Срез без доступной цели.
        /// </summary>
        public static EnemyTargetSnapshot None => default;

        /// <summary>
        /// Идентификатор выбранной цели.
        /// </summary>
        public EntityId EntityId { get; }

        /// <summary>
        /// Позиция выбранной цели.
        /// </summary>
        public WorldPosition2D TargetPoint { get; }

        /// <summary>
        /// Позиция выбранной цели.
        /// </summary>
        public WorldPosition2D Position => TargetPoint;

        /// <summary>
        /// Есть ли в срезе целостные данные выбранной цели.
        /// </summary>
        public bool IsInitialized => _isInitialized && EntityId.IsInitialized;

        /// <inheritdoc />
        public bool Equals(EnemyTargetSnapshot other)
        {
            // The point is part of equality, so the same target seen at two positions gives
            // unequal snapshots.
            return EntityId.Equals(other.EntityId) &&
                   TargetPoint.Equals(other.TargetPoint) &&
                   _isInitialized == other._isInitialized;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return obj is EnemyTargetSnapshot other && Equals(other);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            unchecked
            {
                // Wraps on overflow inside unchecked and mixes in the same three fields Equals
                // compares.
                var hashCode = EntityId.GetHashCode();
                hashCode = (hashCode * 397) ^ TargetPoint.GetHashCode();
                return (hashCode * 397) ^ _isInitialized.GetHashCode();
            }
        }

        /// <summary>
        /// Сравнивает кадровые срезы через их значения.
        /// </summary>
        public static bool operator ==(EnemyTargetSnapshot left, EnemyTargetSnapshot right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Сравнивает кадровые срезы через их значения.
        /// </summary>
        public static bool operator !=(EnemyTargetSnapshot left, EnemyTargetSnapshot right)
        {
            return !left.Equals(right);
        }
    }
}
