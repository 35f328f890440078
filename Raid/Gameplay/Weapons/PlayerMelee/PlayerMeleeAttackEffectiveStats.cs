/*
 * Joins one attack definition with its final damage figure and copies every other setting of the
 * definition unchanged, so consumers read a single flat value and do not need the definition. The
 * constructor is internal; in the shown code, PlayerMeleeWeaponEffectiveStats.GetAttackAt builds
 * it after scaling BaseDamage by the weapon's damage multiplier. A default instance reports
 * IsInitialized false.
 */
using System;

namespace Raid.Gameplay.Weapons.PlayerMelee
{
    public readonly struct PlayerMeleeAttackEffectiveStats
    {
        internal PlayerMeleeAttackEffectiveStats(
            PlayerMeleeAttackDefinition definition,
            float damage)
        {
            // A default definition is refused, because its zeros would otherwise be copied in as
            // real attack settings.
            if (!definition.IsInitialized)
            {
                throw new ArgumentException("Attack definition должен быть инициализирован.", "definition");
            }

            // Damage must be finite and not negative; zero is accepted, for example when the
            // weapon's multiplier is 0.
            if (float.IsNaN(damage) || float.IsInfinity(damage) || damage < 0f)
            {
                throw new ArgumentOutOfRangeException("damage");
            }

            // Damage takes the place of the definition's BaseDamage, which is not copied, so code
            // reading these stats sees only the scaled value.
            Damage = damage;
            HealthCost = definition.HealthCost;
            MaximumHealthDamageMultiplier = definition.MaximumHealthDamageMultiplier;
            PreparationDuration = definition.PreparationDuration;
            ActiveDuration = definition.ActiveDuration;
            RecoveryDuration = definition.RecoveryDuration;
            FollowUpWindowDuration = definition.FollowUpWindowDuration;
            GeometryMode = definition.GeometryMode;
            ForwardOffset = definition.ForwardOffset;
            VerticalOffset = definition.VerticalOffset;
            Width = definition.Width;
            Height = definition.Height;
            BaseKnockbackVelocity = definition.BaseKnockbackVelocity;
            KnockbackAngleDegrees = definition.KnockbackAngleDegrees;
            HitReactionDuration = definition.HitReactionDuration;
            ActiveMovementMultiplier = definition.ActiveMovementMultiplier;
            FollowWeaponMount = definition.FollowWeaponMount;
            CanAttackInAir = definition.CanAttackInAir;
            // Set last, so that only a fully filled instance reports IsInitialized.
            _isInitialized = true;
        }

        public float Damage { get; }

        public float HealthCost { get; }

        public float MaximumHealthDamageMultiplier { get; }

        public float ActiveMovementMultiplier { get; }

        public float PreparationDuration { get; }

        public float ActiveDuration { get; }

        public float RecoveryDuration { get; }

        public float FollowUpWindowDuration { get; }

        public PlayerMeleeAttackGeometryMode GeometryMode { get; }

        public float ForwardOffset { get; }

        public float VerticalOffset { get; }

        public float Width { get; }

        public float Height { get; }

        public float BaseKnockbackVelocity { get; }

        public float KnockbackAngleDegrees { get; }

        public float HitReactionDuration { get; }

        public bool FollowWeaponMount { get; }

        public bool CanAttackInAir { get; }

        public bool IsInitialized => _isInitialized;

        private readonly bool _isInitialized;
    }
}
