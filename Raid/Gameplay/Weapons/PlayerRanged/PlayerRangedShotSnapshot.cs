using System;
using Raid.Core.Space;
using Raid.Gameplay.Projectiles;

namespace Raid.Gameplay.Weapons.PlayerRanged
{
    /// <summary>
    /// Фиксирует результат одного выстрела до возможного запуска projectile.
    /// </summary>
    public readonly struct PlayerRangedShotSnapshot : IEquatable<PlayerRangedShotSnapshot>
    {
        /// <summary>
        /// default(PlayerRangedShotSnapshot) leaves this false. A zero-filled snapshot therefore
        /// reports IsInitialized as false, even though its other fields hold valid-looking
        /// defaults.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Создает снимок выстрела.
        /// </summary>
        /// <param name="attackSnapshot">Зафиксированная гибридная атака.</param>
        /// <param name="attackOrigin">Точка оружия, из которой выполнен выстрел.</param>
        /// <param name="impactFollowUp">Последствия выбранного outcome для projectile.</param>
        public PlayerRangedShotSnapshot(
            PlayerRangedAttackSnapshot attackSnapshot,
            WorldPosition2D attackOrigin,
            ProjectileImpactFollowUp impactFollowUp = default)
        {
            // Only an initialized attack snapshot is accepted. A constructed shot always has a
            // usable attack, and only a default-constructed struct skips this check.
            if (!attackSnapshot.IsInitialized)
            {
                throw new ArgumentException(
                    "Attack snapshot должен быть инициализирован.",
                    nameof(attackSnapshot));
            }

            // ProjectileSpawnPoint is derived from these values. It is AttackOrigin plus
            // AimDirection times ProjectileSpawnOffset. For example, origin (2, 1), aim (1, 0) and
            // offset 0.35 give (2.35, 1).
            AttackSnapshot = attackSnapshot;
            AttackOrigin = attackOrigin;
            // When omitted, impactFollowUp is default(ProjectileImpactFollowUp) and is stored as
            // is.
            ImpactFollowUp = impactFollowUp;
            _isInitialized = true;
        }

        /// <summary>Зафиксированный ranged-аспект атаки.</summary>
        public PlayerRangedAttackSnapshot AttackSnapshot { get; }

        /// <summary>Разрешенный ranged-passport атаки.</summary>
        public Combat.CreatureAttackPayload Attack => AttackSnapshot.Attack;

        /// <summary>Точка оружия, из которой выполнен выстрел.</summary>
        public WorldPosition2D AttackOrigin { get; }

        /// <summary>Последствия выбранного outcome для projectile.</summary>
        public ProjectileImpactFollowUp ImpactFollowUp { get; }

        /// <summary>Направление, зафиксированное в момент выстрела.</summary>
        public Aiming.AimDirection2D AimDirection => AttackSnapshot.AimDirection;

        /// <summary>Направление удара от стрелка в момент выстрела.</summary>
        public Combat.CreatureHitDirection2D HitDirection => AttackSnapshot.HitDirection;

        /// <summary>Зафиксированная максимальная дистанция выстрела.</summary>
        public float MaxDistance => AttackSnapshot.MaxDistance;

        /// <summary>Зафиксированное расстояние рождения projectile от точки оружия.</summary>
        public float ProjectileSpawnOffset => AttackSnapshot.ProjectileSpawnOffset;

        /// <summary>Зафиксированный радиус projectile.</summary>
        public float ProjectileRadius => AttackSnapshot.ProjectileRadius;

        /// <summary>Зафиксированная длина projectile.</summary>
        public float ProjectileLength => AttackSnapshot.ProjectileLength;

        /// <summary>Зафиксированная скорость projectile.</summary>
        public float ProjectileSpeed => AttackSnapshot.ProjectileSpeed;

        /// <summary>Зафиксированное время жизни projectile.</summary>
        public float ProjectileLifetime => AttackSnapshot.ProjectileLifetime;

        /// <summary>Мировая точка рождения projectile.</summary>
        public WorldPosition2D ProjectileSpawnPoint => new WorldPosition2D(
            AttackOrigin.X + AimDirection.X * ProjectileSpawnOffset,
            AttackOrigin.Y + AimDirection.Y * ProjectileSpawnOffset);

        /// <summary>Признак инициализированного снимка.</summary>
        public bool IsInitialized => _isInitialized && AttackSnapshot.IsInitialized;

        /// <summary>
        /// Сравнивает два снимка выстрела по всем значениям.
        /// </summary>
        /// <param name="other">Снимок для сравнения.</param>
        /// <returns>Результат равенства.</returns>
        public bool Equals(PlayerRangedShotSnapshot other)
        {
            // Only the stored fields are compared. Every other property is read from
            // AttackSnapshot or computed from these fields, so equal snapshots also agree on the
            // derived values.
            return AttackSnapshot.Equals(other.AttackSnapshot)
                && AttackOrigin.Equals(other.AttackOrigin)
                && ImpactFollowUp.Equals(other.ImpactFollowUp)
                && _isInitialized == other._isInitialized;
        }

        /// <summary>См. <see cref="object.Equals(object)"/>.</summary>
        public override bool Equals(object obj)
        {
            return obj is PlayerRangedShotSnapshot other && Equals(other);
        }

        /// <summary>См. <see cref="object.GetHashCode"/>.</summary>
        public override int GetHashCode()
        {
            // Combines exactly the fields that Equals compares, so equal snapshots hash equally.
            // Keep the two in step when adding a field.
            return (((((AttackSnapshot.GetHashCode() * 397)
                ^ AttackOrigin.GetHashCode()) * 397)
                ^ ImpactFollowUp.GetHashCode()) * 397)
                ^ _isInitialized.GetHashCode();
        }

        /// <summary>Сравнивает два снимка выстрела.</summary>
        public static bool operator ==(PlayerRangedShotSnapshot left, PlayerRangedShotSnapshot right)
        {
            return left.Equals(right);
        }

        /// <summary>Сравнивает два снимка выстрела.</summary>
        public static bool operator !=(PlayerRangedShotSnapshot left, PlayerRangedShotSnapshot right)
        {
            return !left.Equals(right);
        }
    }
}
