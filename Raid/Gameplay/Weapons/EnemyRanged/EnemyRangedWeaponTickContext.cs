/*
 * Carries one fixed step's input to the sim, stored without any validation. The sim reads the
 * start conditions only in Ready, the aim and release permission only while Preparing, and
 * AttackOrigin only when a shot is released.
 */
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Entities;

namespace Raid.Gameplay.Weapons.EnemyRanged
{
    /// <summary>
    /// Неизменяемый вход дальнего оружия врага на одном фиксированном такте. The target id and aim
    /// are default when the controller has no aim this step.
    /// </summary>
    public readonly struct EnemyRangedWeaponTickContext
    {
        public EnemyRangedWeaponTickContext(
            float fixedDeltaTime,
            EntityId ownerEntityId,
            WorldPosition2D attackOrigin,
            EntityId targetEntityId,
            AimDirection2D aimDirection,
            bool canStartAttack,
            bool attackRequested,
            bool canReleaseAttack,
            EnemyRangedWeaponEffectiveStats effectiveStats)
        {
            FixedDeltaTime = fixedDeltaTime;
            OwnerEntityId = ownerEntityId;
            // Used only when the shot leaves, so the origin is taken at release, not when the
            // wind-up began.
            AttackOrigin = attackOrigin;
            TargetEntityId = targetEntityId;
            AimDirection = aimDirection;
            CanStartAttack = canStartAttack;
            AttackRequested = attackRequested;
            CanReleaseAttack = canReleaseAttack;
            EffectiveStats = effectiveStats;
        }

        /// <summary>
        /// The sim subtracts this from its phase timers and clamps the result at zero with
        /// Math.Max.
        /// </summary>
        public float FixedDeltaTime { get; }
        public EntityId OwnerEntityId { get; }
        public WorldPosition2D AttackOrigin { get; }
        public EntityId TargetEntityId { get; }
        public AimDirection2D AimDirection { get; }
        public bool CanStartAttack { get; }
        public bool AttackRequested { get; }
        public bool CanReleaseAttack { get; }
        /// <summary>
        /// Read at attack start for damage and projectile values, and again at release for the
        /// length of the following cooldown or reload.
        /// </summary>
        public EnemyRangedWeaponEffectiveStats EffectiveStats { get; }
    }
}
