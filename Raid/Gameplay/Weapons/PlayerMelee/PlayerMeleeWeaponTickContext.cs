/*
 * Holds the validated inputs the melee weapon reads on one fixed tick: timing, owner, weapon
 * origin, facing, grounded and attack-permission flags, input state and effective stats. The
 * constructor throws on invalid values, so a constructed instance reports IsInitialized as true. A
 * default instance reports false because its flag stays unset.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Weapons.PlayerMelee
{
    /// <summary>
    /// Неизменяемый входной контекст melee-оружия на одном фиксированном такте.
    /// </summary>
    public readonly struct PlayerMeleeWeaponTickContext
    {
        /// <summary>
        /// This flag is false in default(PlayerMeleeWeaponTickContext) and is set only by the
        /// constructor.
        /// </summary>
        private readonly bool _isInitialized;

        public PlayerMeleeWeaponTickContext(
            float fixedDeltaTime,
            EntityId ownerEntityId,
            WorldPosition2D weaponOrigin,
            HorizontalFacing horizontalFacing,
            bool isGrounded,
            bool canStartAttack,
            WeaponInputState input,
            PlayerMeleeWeaponEffectiveStats effectiveStats)
        {
            // A delta time of zero is accepted. Negative, NaN and infinite values throw.
            if (float.IsNaN(fixedDeltaTime)
                || float.IsInfinity(fixedDeltaTime)
                || fixedDeltaTime < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(fixedDeltaTime));
            }

            if (!ownerEntityId.IsInitialized)
                throw new ArgumentException("Owner EntityId не инициализирован.", nameof(ownerEntityId));

            // Only Left and Right are accepted. Any other HorizontalFacing value, including an
            // integer cast to the enum, throws.
            if (horizontalFacing != HorizontalFacing.Left
                && horizontalFacing != HorizontalFacing.Right)
            {
                throw new ArgumentOutOfRangeException(nameof(horizontalFacing));
            }

            if (!effectiveStats.IsInitialized)
                throw new ArgumentException("Melee effective stats не инициализированы.", nameof(effectiveStats));

            FixedDeltaTime = fixedDeltaTime;
            OwnerEntityId = ownerEntityId;
            WeaponOrigin = weaponOrigin;
            HorizontalFacing = horizontalFacing;
            IsGrounded = isGrounded;
            CanStartAttack = canStartAttack;
            Input = input;
            EffectiveStats = effectiveStats;
            // The flag is set last, so it is only reached after every check above has passed.
            _isInitialized = true;
        }

        public float FixedDeltaTime { get; }
        public EntityId OwnerEntityId { get; }
        public WorldPosition2D WeaponOrigin { get; }
        public HorizontalFacing HorizontalFacing { get; }
        public bool IsGrounded { get; }
        public bool CanStartAttack { get; }
        public WeaponInputState Input { get; }
        public PlayerMeleeWeaponEffectiveStats EffectiveStats { get; }

        /// <summary>
        /// The flag alone is not enough here. The owner id and the stats must also report
        /// themselves as initialized.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized && OwnerEntityId.IsInitialized && EffectiveStats.IsInitialized;
    }
}
