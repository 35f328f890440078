/*
 * Captures one enemy melee attack as an immutable value: an enemy-owned attack payload with a
 * locked target, the horizontal facing, the sweep shape and a knockback angle, all checked in the
 * constructor. The constructor also derives a hit direction from the facing and knockback angle
 * once, so readers later get a fixed vector. During the attack's active window a caller asks the
 * snapshot for damage geometry at a given progress, and it forwards its facing and sweep to
 * EnemyMeleeSweepCalculator. Equality and hashing compare the payload's individual fields plus the
 * derived values, so two snapshots built from the same inputs match.
 */
using System;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Weapons.EnemyMelee
{
    public readonly struct EnemyMeleeAttackSnapshot : IEquatable<EnemyMeleeAttackSnapshot>
    {
        /// <summary>
        /// Bounds for the knockback angle, both inclusive: 0 gives a purely horizontal push in the
        /// facing direction and 90 a purely vertical one along +Y.
        /// </summary>
        private const float MinimumKnockbackAngleDegrees = 0f;
        private const float MaximumKnockbackAngleDegrees = 90f;

        /// <summary>
        /// Set only by the constructor, so default(EnemyMeleeAttackSnapshot) keeps it false and
        /// reports itself as not initialized.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Checks run in a fixed order: payload initialized, enemy source present, intended target
        /// present, facing Left or Right, sweep initialized, angle finite and within 0 to 90. The
        /// first failure throws and nothing is stored.
        /// </summary>
        public EnemyMeleeAttackSnapshot(
            CreatureAttackPayload attack,
            HorizontalFacing facing,
            EnemyMeleeSweepDefinition sweep,
            float knockbackAngleDegrees)
        {
            if (!attack.IsInitialized)
            {
                throw new ArgumentException(
                    "Параметры атаки должны быть инициализированы.",
                    nameof(attack));
            }

            if (!attack.HasSourceEntity ||
                attack.SourceFaction != CreatureFaction.Enemy)
            {
                throw new ArgumentException(
                    "Ближняя атака врага должна принадлежать врагу.",
                    nameof(attack));
            }

            if (!attack.HasIntendedTarget)
            {
                throw new ArgumentException(
                    "Ближняя атака врага должна иметь зафиксированную цель.",
                    nameof(attack));
            }

            EnsureFacing(facing);

            if (!sweep.IsInitialized)
            {
                throw new ArgumentException(
                    "Melee sweep должен быть инициализирован.",
                    nameof(sweep));
            }

            EnsureAngle(knockbackAngleDegrees, nameof(knockbackAngleDegrees));

            Attack = attack;
            Facing = facing;
            Sweep = sweep;
            KnockbackAngleDegrees = knockbackAngleDegrees;
            // Derived here rather than on each read, so HitDirection always agrees with Facing and
            // KnockbackAngleDegrees, which cannot change afterwards.
            HitDirection = CreateHitDirection(
                facing,
                knockbackAngleDegrees);
            _isInitialized = true;
        }

        public CreatureAttackPayload Attack { get; }
        public CreatureHitDirection2D HitDirection { get; }
        public HorizontalFacing Facing { get; }
        public EnemyMeleeSweepDefinition Sweep { get; }
        /// <summary>
        /// These accessors read straight through to Sweep, so they report whatever the stored sweep
        /// definition holds.
        /// </summary>
        public float AttackRadius => Sweep.AttackRadius;
        public float CapsuleThickness => Sweep.CapsuleThickness;
        public float SweepStartAngleDegrees => Sweep.SweepStartAngleDegrees;
        public float SweepEndAngleDegrees => Sweep.SweepEndAngleDegrees;
        public float KnockbackAngleDegrees { get; }
        /// <summary>
        /// Repeats each constructor rule on the stored values besides checking the flag, so a
        /// default snapshot reports false here.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized &&
            Attack.IsInitialized &&
            Attack.HasSourceEntity &&
            Attack.HasIntendedTarget &&
            Attack.SourceFaction == CreatureFaction.Enemy &&
            IsDefinedFacing(Facing) &&
            Sweep.IsInitialized &&
            IsAngleValid(KnockbackAngleDegrees) &&
            HitDirection.IsInitialized;

        /// <summary>
        /// Throws InvalidOperationException on an uninitialized snapshot. Only Facing and Sweep
        /// shape the result; the knockback angle plays no part, the origin comes from the caller on
        /// each call, and the calculator rejects progress outside 0 to 1.
        /// </summary>
        public EnemyMeleeDamageGeometry CreateDamageGeometry(
            Core.Space.WorldPosition2D attackOrigin,
            float activeProgress01)
        {
            EnsureInitialized();

            return EnemyMeleeSweepCalculator.CreateDamageGeometry(
                attackOrigin,
                Facing,
                Sweep,
                activeProgress01);
        }

        /// <summary>
        /// Compares the payload field by field rather than through the payload's own equality, and
        /// includes the initialized flag, so two default snapshots equal each other but never equal
        /// a constructed one.
        /// </summary>
        public bool Equals(EnemyMeleeAttackSnapshot other)
        {
            return
                Attack.AttackId == other.Attack.AttackId &&
                Attack.SourceEntityId == other.Attack.SourceEntityId &&
                Attack.SourceFaction == other.Attack.SourceFaction &&
                Attack.IntendedTargetId == other.Attack.IntendedTargetId &&
                Attack.OutgoingDamage.Equals(other.Attack.OutgoingDamage) &&
                Attack.BaseKnockbackVelocity.Equals(
                    other.Attack.BaseKnockbackVelocity) &&
                Attack.IsCritical == other.Attack.IsCritical &&
                Attack.HitStunDuration.Equals(other.Attack.HitStunDuration) &&
                HitDirection.Equals(other.HitDirection) &&
                Facing == other.Facing &&
                Sweep.Equals(other.Sweep) &&
                KnockbackAngleDegrees.Equals(
                    other.KnockbackAngleDegrees) &&
                _isInitialized == other._isInitialized;
        }

        public override bool Equals(object obj)
        {
            return obj is EnemyMeleeAttackSnapshot other && Equals(other);
        }

        /// <summary>
        /// Folds in the same fields Equals compares, multiplying by 397 and XOR-ing each one in;
        /// unchecked lets the multiplication wrap on overflow instead of throwing in a checked
        /// build.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hash = Attack.AttackId.GetHashCode();

                hash = (hash * 397) ^ Attack.SourceEntityId.GetHashCode();
                hash = (hash * 397) ^ Attack.SourceFaction.GetHashCode();
                hash = (hash * 397) ^ Attack.IntendedTargetId.GetHashCode();
                hash = (hash * 397) ^ Attack.OutgoingDamage.GetHashCode();
                hash = (hash * 397) ^
                       Attack.BaseKnockbackVelocity.GetHashCode();
                hash = (hash * 397) ^ Attack.IsCritical.GetHashCode();
                hash = (hash * 397) ^ Attack.HitStunDuration.GetHashCode();
                hash = (hash * 397) ^ HitDirection.GetHashCode();
                hash = (hash * 397) ^ (int)Facing;
                hash = (hash * 397) ^ Sweep.GetHashCode();
                hash = (hash * 397) ^
                       KnockbackAngleDegrees.GetHashCode();
                hash = (hash * 397) ^ _isInitialized.GetHashCode();

                return hash;
            }
        }

        public static bool operator ==(
            EnemyMeleeAttackSnapshot left,
            EnemyMeleeAttackSnapshot right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            EnemyMeleeAttackSnapshot left,
            EnemyMeleeAttackSnapshot right)
        {
            return !left.Equals(right);
        }

        private void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException(
                    "Snapshot ближней атаки врага не был инициализирован.");
            }
        }

        private static CreatureHitDirection2D CreateHitDirection(
            HorizontalFacing facing,
            float angleDegrees)
        {
            // Left mirrors only the horizontal component. At 30 degrees, Left gives (-cos 30, sin
            // 30) ≈ (-0.866, 0.5) and Right gives (0.866, 0.5).
            var horizontalSign = facing == HorizontalFacing.Left
                ? -1f
                : 1f;
            var radians = angleDegrees * Math.PI / 180.0;

            return new CreatureHitDirection2D(
                horizontalSign * (float)Math.Cos(radians),
                (float)Math.Sin(radians));
        }

        private static void EnsureFacing(HorizontalFacing facing)
        {
            if (!IsDefinedFacing(facing))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(facing),
                    facing,
                    "Направление атаки должно быть Left или Right.");
            }
        }

        private static void EnsureAngle(float value, string parameterName)
        {
            if (!IsAngleValid(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Угол отбрасывания должен быть в диапазоне от 0 до 90 градусов.");
            }
        }

        /// <summary>
        /// Accepts only the two named members, so any other numeric value of the enum, such as one
        /// cast from an integer, fails.
        /// </summary>
        private static bool IsDefinedFacing(HorizontalFacing facing)
        {
            return facing == HorizontalFacing.Left ||
                   facing == HorizontalFacing.Right;
        }

        private static bool IsAngleValid(float value)
        {
            return IsFinite(value) &&
                   value >= MinimumKnockbackAngleDegrees &&
                   value <= MaximumKnockbackAngleDegrees;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
