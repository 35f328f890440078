using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Entities;

namespace Raid.Gameplay.Weapons.PlayerLaser
{
    /// <summary>
    /// Неизменяемый входной контекст лазера игрока на одном фиксированном такте.
    /// </summary>
    public readonly struct PlayerLaserWeaponTickContext
    {
        public PlayerLaserWeaponTickContext(
            float fixedDeltaTime,
            EntityId ownerEntityId,
            WorldPosition2D attackOrigin,
            AimDirection2D targetAimDirection,
            bool canStartAttack,
            WeaponInputState input,
            float damagePerTick)
        {
            FixedDeltaTime = fixedDeltaTime;
            OwnerEntityId = ownerEntityId;
            AttackOrigin = attackOrigin;
            TargetAimDirection = targetAimDirection;
            CanStartAttack = canStartAttack;
            Input = input;
            DamagePerTick = damagePerTick;
        }

        public float FixedDeltaTime { get; }
        public EntityId OwnerEntityId { get; }
        public WorldPosition2D AttackOrigin { get; }

        /// <summary>
        /// Направление, к которому поворачивается луч; активный луч догоняет его с ограничением.
        /// </summary>
        public AimDirection2D TargetAimDirection { get; }
        public bool CanStartAttack { get; }
        public WeaponInputState Input { get; }

        /// <summary>
        /// Урон тика после статов владельца и до run-карточек.
        /// </summary>
        public float DamagePerTick { get; }
    }
}
