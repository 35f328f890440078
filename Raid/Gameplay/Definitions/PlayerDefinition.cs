/*
 * Groups a player's movement, stats, ranged and laser weapon definitions and air jump count. The
 * main constructor rejects uninitialized movement, stats or ranged weapon and a negative air jump
 * count. A laser weapon that is not initialized is replaced with
 * PlayerLaserWeaponDefinition.Default, so leaving the optional laser argument at default is
 * allowed. The shorter constructors chain down to it and fill in
 * PlayerRangedWeaponDefinition.Default, CreatureStatsDefinition.PlayerDefault, one air jump, or a
 * movement definition built from three numbers.
 */
using System;
using Raid.Gameplay.Stats;
using Raid.Gameplay.Weapons.PlayerLaser;
using Raid.Gameplay.Weapons.PlayerRanged;

namespace Raid.Gameplay.Definitions
{
    public readonly struct PlayerDefinition : IEquatable<PlayerDefinition>
    {
        public PlayerDefinition(
            CreatureMovementDefinition movement,
            CreatureStatsDefinition stats,
            PlayerRangedWeaponDefinition rangedWeapon,
            int airJumpCount = 1,
            PlayerLaserWeaponDefinition laserWeapon = default)
        {
            if (!movement.IsInitialized)
            {
                throw new ArgumentException(
                    "Movement definition должен быть инициализирован.",
                    nameof(movement));
            }

            if (!stats.IsInitialized)
            {
                throw new ArgumentException(
                    "Stats definition должен быть инициализирован.",
                    nameof(stats));
            }

            if (!rangedWeapon.IsInitialized)
            {
                throw new ArgumentException(
                    "Ranged weapon definition должен быть инициализирован.",
                    nameof(rangedWeapon));
            }

            // Zero is accepted; callers that omit the argument get 1.
            if (airJumpCount < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(airJumpCount),
                    "Количество воздушных прыжков не может быть отрицательным.");
            }

            Movement = movement;
            Stats = stats;
            RangedWeapon = rangedWeapon;
            AirJumpCount = airJumpCount;
            // Because of this substitution, passing default and passing
            // PlayerLaserWeaponDefinition.Default produce equal player definitions.
            LaserWeapon = laserWeapon.IsInitialized
                ? laserWeapon
                : PlayerLaserWeaponDefinition.Default;
        }

        public PlayerDefinition(
            CreatureMovementDefinition movement,
            CreatureStatsDefinition stats)
            : this(
                movement,
                stats,
                PlayerRangedWeaponDefinition.Default)
        {
        }

        /// <summary>
        /// Uses CreatureStatsDefinition.PlayerDefault for the stats, while the two-argument
        /// overload above requires the caller to supply them.
        /// </summary>
        public PlayerDefinition(
            CreatureMovementDefinition movement)
            : this(
                movement,
                CreatureStatsDefinition.PlayerDefault,
                PlayerRangedWeaponDefinition.Default)
        {
        }

        /// <summary>
        /// Uses one acceleration value for ground and air acceleration and deceleration alike, with
        /// the same jump and fall numbers as the six-argument movement constructor. Example:
        /// acceleration 50 sets all four to 50.
        /// </summary>
        public PlayerDefinition(
            float maximumHorizontalSpeed,
            float horizontalAcceleration,
            float jumpSpeed)
            : this(
                new CreatureMovementDefinition(
                    maximumHorizontalSpeed,
                    horizontalAcceleration,
                    horizontalAcceleration,
                    horizontalAcceleration,
                    horizontalAcceleration,
                    jumpSpeed,
                    coyoteTime: 0.12f,
                    jumpBufferTime: 0.12f,
                    jumpCutMultiplier: 0.5f,
                    maximumFallSpeed: 20f,
                    fastFallAcceleration: 30f,
                    maximumFastFallSpeed: 28f))
        {
        }

        public CreatureMovementDefinition Movement { get; }

        public CreatureStatsDefinition Stats { get; }

        public PlayerRangedWeaponDefinition RangedWeapon { get; }

        public PlayerLaserWeaponDefinition LaserWeapon { get; }

        public int AirJumpCount { get; }

        /// <summary>
        /// Shortcuts into Movement. HorizontalAcceleration reports only the ground acceleration,
        /// which can differ from the air values when a full movement definition was supplied.
        /// </summary>
        public float MaximumHorizontalSpeed => Movement.MaximumHorizontalSpeed;

        public float HorizontalAcceleration => Movement.GroundAcceleration;

        public float JumpSpeed => Movement.JumpSpeed;

        /// <summary>
        /// Compares the laser weapon as stored after the default substitution, not as originally
        /// passed.
        /// </summary>
        public bool Equals(PlayerDefinition other)
        {
            return Movement.Equals(other.Movement)
                && Stats.Equals(other.Stats)
                && RangedWeapon.Equals(other.RangedWeapon)
                && LaserWeapon.Equals(other.LaserWeapon)
                && AirJumpCount == other.AirJumpCount;
        }

        public override bool Equals(object obj)
        {
            return obj is PlayerDefinition definition && Equals(definition);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Movement.GetHashCode();
                hashCode = (hashCode * 397) ^ Stats.GetHashCode();
                hashCode = (hashCode * 397) ^ RangedWeapon.GetHashCode();
                hashCode = (hashCode * 397) ^ LaserWeapon.GetHashCode();
                // AirJumpCount is XORed in directly as its own hash.
                return (hashCode * 397) ^ AirJumpCount;
            }
        }

        public static bool operator ==(
            PlayerDefinition left,
            PlayerDefinition right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            PlayerDefinition left,
            PlayerDefinition right)
        {
            return !left.Equals(right);
        }
    }
}
