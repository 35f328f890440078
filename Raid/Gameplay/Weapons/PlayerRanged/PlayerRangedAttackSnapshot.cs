/*
 * Validates and bundles everything one player ranged shot needs: an attack payload from a
 * Player-faction source with no intended target, an initialized aim direction, and the
 * projectile's range, spawn offset, size, speed and lifetime. The constructor throws on any
 * invalid input. IsInitialized re-runs the same rules, so a default instance reports false.
 * Equality and hashing compare a fixed set of the attack payload's members plus every snapshot
 * field. WithAimDirection builds a re-aimed copy through the same constructor, so the copy is
 * validated too.
 */
using System;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Combat;

namespace Raid.Gameplay.Weapons.PlayerRanged
{
    /// <summary>
    /// Immutable payload for the player's ranged attack.
    /// </summary>
    public readonly struct PlayerRangedAttackSnapshot : IEquatable<PlayerRangedAttackSnapshot>
    {
        /// <summary>
        /// Only the constructor sets this to true, and it does so after every check passes; in
        /// default(PlayerRangedAttackSnapshot) it stays false, which lets IsInitialized reject a
        /// default struct before testing anything else.
        /// </summary>
        private readonly bool _isInitialized;

        public PlayerRangedAttackSnapshot(
            CreatureAttackPayload attack,
            AimDirection2D aimDirection,
            float maxDistance,
            float projectileSpawnOffset,
            float projectileRadius,
            float projectileLength,
            float projectileSpeed,
            float projectileLifetime)
        {
            // Throws ArgumentException naming attack in four cases: the payload is uninitialized,
            // it has no source entity, its source is not the Player faction, or it already names
            // an intended target.
            if (!attack.IsInitialized
                || !attack.HasSourceEntity
                || attack.SourceFaction != CreatureFaction.Player
                || attack.HasIntendedTarget)
            {
                throw new ArgumentException(
                    "Ranged attack должен содержать player source без intended target.",
                    nameof(attack));
            }

            if (!aimDirection.IsInitialized)
            {
                throw new ArgumentException(
                    "Направление выстрела должно быть инициализировано.",
                    nameof(aimDirection));
            }

            // MaxDistance, radius, speed and lifetime must be finite and strictly positive. The
            // spawn offset may be zero but may not be negative, NaN or infinite.
            EnsurePositiveFinite(maxDistance, nameof(maxDistance));
            EnsureNonNegativeFinite(projectileSpawnOffset, nameof(projectileSpawnOffset));
            EnsurePositiveFinite(projectileRadius, nameof(projectileRadius));
            // The length must be at least the diameter. For example, radius 0.25 gives a diameter
            // of 0.5, so a length of 0.4 throws and a length of 0.5 passes.
            EnsureProjectileLength(projectileLength, projectileRadius);
            EnsurePositiveFinite(projectileSpeed, nameof(projectileSpeed));
            EnsurePositiveFinite(projectileLifetime, nameof(projectileLifetime));

            Attack = attack;
            AimDirection = aimDirection;
            MaxDistance = maxDistance;
            ProjectileSpawnOffset = projectileSpawnOffset;
            ProjectileRadius = projectileRadius;
            ProjectileLength = projectileLength;
            ProjectileSpeed = projectileSpeed;
            ProjectileLifetime = projectileLifetime;
            // This is reached only if no check above threw, so a built instance always has this
            // flag set.
            _isInitialized = true;
        }

        public CreatureAttackPayload Attack { get; }
        public AimDirection2D AimDirection { get; }
        public float MaxDistance { get; }
        public float ProjectileSpawnOffset { get; }
        public float ProjectileRadius { get; }
        public float ProjectileLength { get; }
        public float ProjectileSpeed { get; }
        public float ProjectileLifetime { get; }

        /// <summary>
        /// The aim components are copied unchanged into the combat hit-direction type; no
        /// normalization happens here.
        /// </summary>
        public CreatureHitDirection2D HitDirection =>
            new CreatureHitDirection2D(AimDirection.X, AimDirection.Y);

        /// <summary>
        /// Applies every constructor rule again, with _isInitialized first, so a default instance
        /// short-circuits to false.
        /// </summary>
        public bool IsInitialized => _isInitialized
                                     && Attack.IsInitialized
                                     && Attack.HasSourceEntity
                                     && Attack.SourceFaction == CreatureFaction.Player
                                     && !Attack.HasIntendedTarget
                                     && AimDirection.IsInitialized
                                     && IsPositiveFinite(MaxDistance)
                                     && IsNonNegativeFinite(ProjectileSpawnOffset)
                                     && IsPositiveFinite(ProjectileRadius)
                                     && IsValidProjectileLength(ProjectileLength, ProjectileRadius)
                                     && IsPositiveFinite(ProjectileSpeed)
                                     && IsPositiveFinite(ProjectileLifetime);

        public bool Equals(PlayerRangedAttackSnapshot other)
        {
            // The attack is compared member by member through this list rather than through the
            // payload's own Equals, so any payload member not listed has no effect on equality.
            // GetHashCode must list the same members so that equal values hash alike.
            return Attack.AttackId == other.Attack.AttackId
                   && Attack.SourceEntityId == other.Attack.SourceEntityId
                   && Attack.SourceFaction == other.Attack.SourceFaction
                   && Attack.IntendedTargetId == other.Attack.IntendedTargetId
                   && Attack.OutgoingDamage.Equals(other.Attack.OutgoingDamage)
                   && Attack.BaseKnockbackVelocity.Equals(other.Attack.BaseKnockbackVelocity)
                   && Attack.IsCritical == other.Attack.IsCritical
                   && Attack.HitStunDuration.Equals(other.Attack.HitStunDuration)
                   && AimDirection.Equals(other.AimDirection)
                   && MaxDistance.Equals(other.MaxDistance)
                   && ProjectileSpawnOffset.Equals(other.ProjectileSpawnOffset)
                   && ProjectileRadius.Equals(other.ProjectileRadius)
                   && ProjectileLength.Equals(other.ProjectileLength)
                   && ProjectileSpeed.Equals(other.ProjectileSpeed)
                   && ProjectileLifetime.Equals(other.ProjectileLifetime)
                   && _isInitialized == other._isInitialized;
        }

        public override bool Equals(object obj)
        {
            return obj is PlayerRangedAttackSnapshot other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Combines the same members in the same order as Equals, using multiply-by-397 then
            // XOR. unchecked lets the multiplication wrap instead of throwing in a checked build.
            unchecked
            {
                int hashCode = Attack.AttackId.GetHashCode();
                hashCode = (hashCode * 397) ^ Attack.SourceEntityId.GetHashCode();
                hashCode = (hashCode * 397) ^ Attack.SourceFaction.GetHashCode();
                hashCode = (hashCode * 397) ^ Attack.IntendedTargetId.GetHashCode();
                hashCode = (hashCode * 397) ^ Attack.OutgoingDamage.GetHashCode();
                hashCode = (hashCode * 397) ^ Attack.BaseKnockbackVelocity.GetHashCode();
                hashCode = (hashCode * 397) ^ Attack.IsCritical.GetHashCode();
                hashCode = (hashCode * 397) ^ Attack.HitStunDuration.GetHashCode();
                hashCode = (hashCode * 397) ^ AimDirection.GetHashCode();
                hashCode = (hashCode * 397) ^ MaxDistance.GetHashCode();
                hashCode = (hashCode * 397) ^ ProjectileSpawnOffset.GetHashCode();
                hashCode = (hashCode * 397) ^ ProjectileRadius.GetHashCode();
                hashCode = (hashCode * 397) ^ ProjectileLength.GetHashCode();
                hashCode = (hashCode * 397) ^ ProjectileSpeed.GetHashCode();
                hashCode = (hashCode * 397) ^ ProjectileLifetime.GetHashCode();
                hashCode = (hashCode * 397) ^ _isInitialized.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(PlayerRangedAttackSnapshot left, PlayerRangedAttackSnapshot right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(PlayerRangedAttackSnapshot left, PlayerRangedAttackSnapshot right)
        {
            return !left.Equals(right);
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsNonNegativeFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, value,
                    "Значение должно быть конечным и неотрицательным.");
            }
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsPositiveFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, value,
                    "Значение должно быть конечным и положительным.");
            }
        }

        private static bool IsNonNegativeFinite(float value)
        {
            return IsFinite(value) && value >= 0f;
        }

        private static bool IsPositiveFinite(float value)
        {
            return IsFinite(value) && value > 0f;
        }

        /// <summary>
        /// Rejects NaN and both infinities; every range helper above depends on this check.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static void EnsureProjectileLength(float projectileLength, float projectileRadius)
        {
            if (!IsValidProjectileLength(projectileLength, projectileRadius))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(projectileLength),
                    projectileLength,
                    "Длина projectile должна быть конечной и не меньше его диаметра.");
            }
        }

        private static bool IsValidProjectileLength(float projectileLength, float projectileRadius)
        {
            // Fails when either value is not a positive finite number, so the diameter test below
            // never runs against a zero, negative or non-finite radius.
            if (!IsPositiveFinite(projectileLength) || !IsPositiveFinite(projectileRadius))
            {
                return false;
            }

            // The diameter is computed in double, so doubling a radius near float.MaxValue stays
            // finite; the comparison then promotes the length to double.
            double projectileDiameter = (double)projectileRadius * 2.0;
            return projectileLength >= projectileDiameter;
        }

        public PlayerRangedAttackSnapshot WithAimDirection(AimDirection2D aimDirection)
        {
            // A default instance is refused with InvalidOperationException instead of being
            // rebuilt from zeroed fields, which would fail with a less direct ArgumentException.
            if (!IsInitialized)
            {
                throw new InvalidOperationException("Изменение aim требует инициализированный attack snapshot.");
            }

            // Every value except the aim is carried over; the constructor throws ArgumentException
            // if the new aim is not initialized.
            return new PlayerRangedAttackSnapshot(Attack, aimDirection, MaxDistance,
                ProjectileSpawnOffset, ProjectileRadius, ProjectileLength, ProjectileSpeed,
                ProjectileLifetime);
        }
    }
}
