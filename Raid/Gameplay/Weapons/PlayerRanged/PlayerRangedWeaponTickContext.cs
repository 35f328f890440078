/*
 * Bundles everything the ranged weapon needs for one fixed step into one immutable value: elapsed
 * time, owner, origin, aim, start permission, input and resolved stats.
 */
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Entities;

namespace Raid.Gameplay.Weapons.PlayerRanged
{
    /// <summary>
    /// Неизменяемый входной контекст дальнего оружия игрока на одном фиксированном такте.
    /// </summary>
    public readonly struct PlayerRangedWeaponTickContext
    {
        public PlayerRangedWeaponTickContext(
            float fixedDeltaTime,
            EntityId ownerEntityId,
            WorldPosition2D weaponOrigin,
            AimDirection2D aimDirection,
            bool canStartAttack,
            WeaponInputState input,
            PlayerRangedWeaponEffectiveStats effectiveStats)
        {
            // No value is checked here. A zero or negative delta time, or an uninitialized aim,
            // reaches the consumer exactly as given.
            FixedDeltaTime = fixedDeltaTime;
            OwnerEntityId = ownerEntityId;
            WeaponOrigin = weaponOrigin;
            AimDirection = aimDirection;
            CanStartAttack = canStartAttack;
            Input = input;
            EffectiveStats = effectiveStats;
        }

        public float FixedDeltaTime { get; }
        public EntityId OwnerEntityId { get; }
        public WorldPosition2D WeaponOrigin { get; }
        public AimDirection2D AimDirection { get; }
        public bool CanStartAttack { get; }
        public WeaponInputState Input { get; }
        public PlayerRangedWeaponEffectiveStats EffectiveStats { get; }
    }
}
