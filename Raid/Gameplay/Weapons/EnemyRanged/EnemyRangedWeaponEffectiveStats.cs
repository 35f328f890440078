/*
 * Pairs an initialized ranged weapon definition with a damage value already resolved for its
 * owner, and checks both once at construction. Every timing, range, projectile and movement
 * property reads straight through to the definition, so Damage is the only value that can differ
 * from it. EnemyRangedWeaponStatsResolver builds it, and the sim reads it from the tick context
 * when an attack starts and again when the shot is released.
 */
using System;

namespace Raid.Gameplay.Weapons.EnemyRanged
{
    /// <summary>
    /// Wraps a weapon definition with the owner-resolved damage; every other value is the
    /// definition's own.
    /// </summary>
    public readonly struct EnemyRangedWeaponEffectiveStats
    {
        private readonly EnemyRangedWeaponDefinition _definition;

        public EnemyRangedWeaponEffectiveStats(EnemyRangedWeaponDefinition definition, float damage)
        {
            if (!definition.IsInitialized)
                throw new ArgumentException("Ranged definition должен быть инициализирован.", nameof(definition));

            // Zero is accepted and yields a shot without damage.
            if (float.IsNaN(damage) || float.IsInfinity(damage) || damage < 0f)
                throw new ArgumentOutOfRangeException(nameof(damage), damage, "Урон должен быть конечным и неотрицательным.");

            _definition = definition;
            Damage = damage;
        }

        /// <summary>
        /// The resolver computes this as BaseDamage times the general and ranged multipliers: 10 ×
        /// 1.5 × 2 gives 30.
        /// </summary>
        public float Damage { get; }
        public float PreparationDuration => _definition.PreparationDuration;
        public float BetweenShotsDuration => _definition.BetweenShotsDuration;
        public float ReloadDuration => _definition.ReloadDuration;
        public float MaxDistance => _definition.MaxDistance;
        public float ProjectileSpawnOffset => _definition.ProjectileSpawnOffset;
        public float ProjectileRadius => _definition.ProjectileRadius;
        public float ProjectileLength => _definition.ProjectileLength;
        public float ProjectileSpeed => _definition.ProjectileSpeed;
        public float ProjectileLifetime => _definition.ProjectileLifetime;
        public float BaseKnockbackVelocity => _definition.BaseKnockbackVelocity;
        public float HitReactionDuration => _definition.HitReactionDuration;
        /// <summary>
        /// The sim applies this to its owner's movement only while Preparing and reports 1 in every
        /// other phase.
        /// </summary>
        public float ActiveMovementMultiplier => _definition.ActiveMovementMultiplier;

        /// <summary>
        /// Repeats the constructor's checks, because a default instance never ran them.
        /// </summary>
        public bool IsInitialized =>
            _definition.IsInitialized && !float.IsNaN(Damage) && !float.IsInfinity(Damage) && Damage >= 0f;
    }
}
