/*
 * Holds and validates the shape of an enemy melee swing: a reach radius, a capsule thickness no
 * larger than that reach, and a start and end angle in local degrees. Each angle must lie within
 * -90 to 90, and the start must be strictly above the end. The constructor rejects bad input with
 * exceptions, and IsInitialized re-checks the same rules so that a default value, with a false
 * flag and zeroed fields, reads as unset. Equality and hashing cover all four numbers plus the
 * flag.
 */
namespace Raid.Gameplay.Weapons.EnemyMelee
{
    using System;

    /// <summary>
    /// Геометрия дуги атаки ближнего оружия врага.
    /// </summary>
    public readonly struct EnemyMeleeSweepDefinition : IEquatable<EnemyMeleeSweepDefinition>
    {
        /// <summary>
        /// These are the values used by Default: a reach of 1.25 with a thickness of 0.45 passes
        /// the thickness-not-above-radius rule, and 70 down to -35 gives a 105-degree swing.
        /// </summary>
        private const float DefaultAttackRadius = 1.25f;
        private const float DefaultCapsuleThickness = 0.45f;
        private const float DefaultSweepStartAngleDegrees = 70f;
        private const float DefaultSweepEndAngleDegrees = -35f;
        /// <summary>
        /// Inclusive bounds shared by both sweep angles, so exactly -90 and 90 are accepted.
        /// </summary>
        private const float MinimumLocalAngleDegrees = -90f;
        private const float MaximumLocalAngleDegrees = 90f;

        /// <summary>
        /// Set only by the constructor, so default(EnemyMeleeSweepDefinition) has it false; both
        /// IsInitialized and Equals depend on it.
        /// </summary>
        private readonly bool _isInitialized;

        public EnemyMeleeSweepDefinition(
            float attackRadius,
            float capsuleThickness,
            float sweepStartAngleDegrees,
            float sweepEndAngleDegrees)
        {
            EnsurePositiveFinite(attackRadius, nameof(attackRadius));
            EnsurePositiveFinite(capsuleThickness, nameof(capsuleThickness));
            // Equal values pass, so a thickness of 1.25 with a radius of 1.25 is accepted, while a
            // thickness of 1.3 is rejected.
            if (capsuleThickness > attackRadius)
                throw new ArgumentOutOfRangeException(nameof(capsuleThickness), capsuleThickness,
                    "Толщина capsule не может превышать радиус атаки.");

            EnsureLocalAngle(sweepStartAngleDegrees, nameof(sweepStartAngleDegrees));
            EnsureLocalAngle(sweepEndAngleDegrees, nameof(sweepEndAngleDegrees));
            // Equal angles are rejected too: a start of 20 with an end of 20 throws, because the
            // sweep must run from a higher angle down to a lower one.
            if (sweepStartAngleDegrees <= sweepEndAngleDegrees)
                throw new ArgumentException("Начальный угол melee sweep должен быть выше конечного угла.");

            AttackRadius = attackRadius;
            CapsuleThickness = capsuleThickness;
            SweepStartAngleDegrees = sweepStartAngleDegrees;
            SweepEndAngleDegrees = sweepEndAngleDegrees;
            _isInitialized = true;
        }

        public static EnemyMeleeSweepDefinition Default => new EnemyMeleeSweepDefinition(
            DefaultAttackRadius,
            DefaultCapsuleThickness,
            DefaultSweepStartAngleDegrees,
            DefaultSweepEndAngleDegrees);

        public float AttackRadius { get; }
        public float CapsuleThickness { get; }
        public float SweepStartAngleDegrees { get; }
        public float SweepEndAngleDegrees { get; }

        /// <summary>
        /// Short-circuits on the flag first, so a zeroed default is false at once; the remaining
        /// terms mirror the constructor's checks on the stored values.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized &&
            IsPositiveFinite(AttackRadius) &&
            IsPositiveFinite(CapsuleThickness) &&
            CapsuleThickness <= AttackRadius &&
            IsLocalAngleValid(SweepStartAngleDegrees) &&
            IsLocalAngleValid(SweepEndAngleDegrees) &&
            SweepStartAngleDegrees > SweepEndAngleDegrees;

        public bool Equals(EnemyMeleeSweepDefinition other) =>
            AttackRadius.Equals(other.AttackRadius) &&
            CapsuleThickness.Equals(other.CapsuleThickness) &&
            SweepStartAngleDegrees.Equals(other.SweepStartAngleDegrees) &&
            SweepEndAngleDegrees.Equals(other.SweepEndAngleDegrees) &&
            _isInitialized == other._isInitialized;

        public override bool Equals(object obj) =>
            obj is EnemyMeleeSweepDefinition definition && Equals(definition);

        /// <summary>
        /// Folds the four floats and the flag together by repeatedly multiplying by 397 and
        /// XOR-ing, using the same members as Equals so that equal values give equal hashes.
        /// </summary>
        public override int GetHashCode() =>
            ((((((AttackRadius.GetHashCode() * 397) ^ CapsuleThickness.GetHashCode()) * 397) ^
                SweepStartAngleDegrees.GetHashCode()) * 397) ^
                SweepEndAngleDegrees.GetHashCode()) * 397 ^ _isInitialized.GetHashCode();

        public static bool operator ==(EnemyMeleeSweepDefinition left, EnemyMeleeSweepDefinition right) => left.Equals(right);
        public static bool operator !=(EnemyMeleeSweepDefinition left, EnemyMeleeSweepDefinition right) => !left.Equals(right);

        private static void EnsureLocalAngle(float value, string parameterName)
        {
            if (!IsLocalAngleValid(value))
                throw new ArgumentOutOfRangeException(parameterName, value,
                    "Локальный угол melee sweep должен быть конечным и находиться в диапазоне от -90 до 90 градусов.");
        }

        private static bool IsLocalAngleValid(float value) =>
            IsFinite(value) && value >= MinimumLocalAngleDegrees && value <= MaximumLocalAngleDegrees;

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsPositiveFinite(value))
                throw new ArgumentOutOfRangeException(parameterName, value,
                    "Значение должно быть конечным и положительным.");
        }

        private static bool IsPositiveFinite(float value) => IsFinite(value) && value > 0f;

        /// <summary>
        /// Rejects NaN and both infinities before IsPositiveFinite and IsLocalAngleValid apply
        /// their range comparisons.
        /// </summary>
        private static bool IsFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
