/*
 * Bundles the settings for an enemy bomb weapon: a thrower definition used for delivery, the
 * primary explosion's damage and area-hit definition, and a shard burst definition. The
 * constructor checks its arguments in parameter order and throws on the first one that fails.
 * Shard damage and fuse time are not stored but read from the delivery definition. Equality,
 * hashing and both operators use the four stored values.
 */
using System;
using Raid.Gameplay.Explosions;
using Raid.Gameplay.Weapons.EnemyThrower;

namespace Raid.Gameplay.Weapons.EnemyBomber
{
    public readonly struct EnemyBomberWeaponDefinition : IEquatable<EnemyBomberWeaponDefinition>
    {
        public EnemyBomberWeaponDefinition(
            EnemyThrowerWeaponDefinition deliveryDefinition,
            float primaryExplosionDamage,
            ExplosiveAreaHitDefinition primaryExplosionDefinition,
            ExplosiveBurstDefinition shardBurstDefinition)
        {
            // A default-constructed struct skips these checks, which is why IsInitialized repeats
            // them.
            if (!deliveryDefinition.IsInitialized)
            {
                throw new ArgumentException(
                    "Delivery definition должна быть инициализирована.",
                    nameof(deliveryDefinition));
            }

            // Damage of 0 is accepted; NaN, either infinity or any negative value throws
            // ArgumentOutOfRangeException.
            EnsureNonNegativeFinite(primaryExplosionDamage, nameof(primaryExplosionDamage));

            if (!primaryExplosionDefinition.IsInitialized)
            {
                throw new ArgumentException(
                    "Primary explosion definition должна быть инициализирована.",
                    nameof(primaryExplosionDefinition));
            }

            if (!shardBurstDefinition.IsInitialized)
            {
                throw new ArgumentException(
                    "Shard burst definition должна быть инициализирована.",
                    nameof(shardBurstDefinition));
            }

            DeliveryDefinition = deliveryDefinition;
            PrimaryExplosionDamage = primaryExplosionDamage;
            PrimaryExplosionDefinition = primaryExplosionDefinition;
            ShardBurstDefinition = shardBurstDefinition;
        }

        public EnemyThrowerWeaponDefinition DeliveryDefinition { get; }

        /// <summary>
        /// Shard damage is the delivery definition's base damage, so changing BaseDamage also
        /// changes shard damage.
        /// </summary>
        public float ShardDamage => DeliveryDefinition.BaseDamage;

        public float PrimaryExplosionDamage { get; }

        public ExplosiveAreaHitDefinition PrimaryExplosionDefinition { get; }

        public ExplosiveBurstDefinition ShardBurstDefinition { get; }

        /// <summary>
        /// The fuse lasts as long as the thrown projectile lives, so changing ProjectileLifetime
        /// also changes the fuse time.
        /// </summary>
        public float FuseDuration => DeliveryDefinition.ProjectileLifetime;

        /// <summary>
        /// Repeats the constructor's checks, so any value the constructor built returns true.
        /// </summary>
        public bool IsInitialized =>
            DeliveryDefinition.IsInitialized &&
            IsNonNegativeFinite(PrimaryExplosionDamage) &&
            PrimaryExplosionDefinition.IsInitialized &&
            ShardBurstDefinition.IsInitialized;

        /// <summary>
        /// Compares all four stored values; the derived ShardDamage and FuseDuration follow from
        /// DeliveryDefinition, so they need no separate check.
        /// </summary>
        public bool Equals(EnemyBomberWeaponDefinition other)
        {
            return DeliveryDefinition.Equals(other.DeliveryDefinition) &&
                   PrimaryExplosionDamage.Equals(other.PrimaryExplosionDamage) &&
                   PrimaryExplosionDefinition.Equals(other.PrimaryExplosionDefinition) &&
                   ShardBurstDefinition.Equals(other.ShardBurstDefinition);
        }

        public override bool Equals(object obj)
        {
            return obj is EnemyBomberWeaponDefinition definition && Equals(definition);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = DeliveryDefinition.GetHashCode();
                // Multiplying by 397 before each XOR makes field order matter, so swapped values
                // usually hash differently; unchecked lets the product wrap instead of throwing.
                hash = (hash * 397) ^ PrimaryExplosionDamage.GetHashCode();
                hash = (hash * 397) ^ PrimaryExplosionDefinition.GetHashCode();
                hash = (hash * 397) ^ ShardBurstDefinition.GetHashCode();
                return hash;
            }
        }

        public static bool operator ==(
            EnemyBomberWeaponDefinition left,
            EnemyBomberWeaponDefinition right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            EnemyBomberWeaponDefinition left,
            EnemyBomberWeaponDefinition right)
        {
            return !left.Equals(right);
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsNonNegativeFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Урон должен быть конечным и неотрицательным.");
            }
        }

        private static bool IsNonNegativeFinite(float value)
        {
            // Negative zero passes because -0f >= 0f is true; for example, -1f fails only the last
            // test, and PositiveInfinity fails the middle one.
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f;
        }
    }
}
