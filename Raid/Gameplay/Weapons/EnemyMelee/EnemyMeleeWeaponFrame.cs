/*
 * Captures one moment of an enemy melee weapon's cycle: which of four phases it is in, that
 * phase's total and remaining time, the committed attack snapshot and the damage geometry. The
 * constructor requires these parts to agree. Ready carries no timer, snapshot or geometry;
 * Preparing, Active and Recovering need a positive duration and a snapshot; and only Active
 * carries geometry, whose length and thickness must match the snapshot's sweep within 0.0001.
 * IsInitialized re-checks these rules on the stored values, and PhaseProgress01 relies on it,
 * throwing for a default frame such as None.
 */
namespace Raid.Gameplay.Weapons.EnemyMelee
{
    using System;

    /// <summary>
    /// Immutable-снимок стабильной фазы базового ближнего оружия врага.
    /// </summary>
    public readonly struct EnemyMeleeWeaponFrame : IEquatable<EnemyMeleeWeaponFrame>
    {
        /// <summary>
        /// Tolerance for float comparisons: the remaining time may exceed the duration by up to
        /// this amount, a Ready timer counts as zero up to it, and geometry sizes may differ from
        /// the sweep by it.
        /// </summary>
        private const float ComparisonEpsilon = 0.0001f;

        private readonly bool _isInitialized;

        public EnemyMeleeWeaponFrame(
            WeaponActionPhase phase,
            float phaseDuration,
            float phaseRemaining,
            EnemyMeleeAttackSnapshot attackSnapshot,
            EnemyMeleeDamageGeometry damageGeometry)
        {
            EnsurePhase(phase);
            EnsureNonNegativeFinite(phaseDuration, nameof(phaseDuration));
            EnsureNonNegativeFinite(phaseRemaining, nameof(phaseRemaining));

            // With a duration of 0.5, a remaining time of 0.50005 passes, while 0.5002 throws.
            if (phaseRemaining > phaseDuration + ComparisonEpsilon)
                throw new ArgumentOutOfRangeException(nameof(phaseRemaining), phaseRemaining,
                    "Оставшееся время не может превышать длительность фазы.");

            // These three flags encode which parts each phase needs; hasAttack is true for every
            // phase except Ready.
            bool isReady = phase == WeaponActionPhase.Ready;
            bool hasAttack = phase == WeaponActionPhase.Preparing ||
                             phase == WeaponActionPhase.Active ||
                             phase == WeaponActionPhase.Recovering;
            bool isActive = phase == WeaponActionPhase.Active;

            if (isReady)
            {
                // Ready accepts only near-zero timers, so a duration of 0.00005 still counts as no
                // timer.
                if (phaseDuration > ComparisonEpsilon || phaseRemaining > ComparisonEpsilon)
                    throw new ArgumentException("Фаза Ready не должна содержать активный таймер.", nameof(phaseDuration));
            }
            else if (phaseDuration <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(phaseDuration), phaseDuration,
                    "Временная фаза должна иметь положительную длительность.");
            }

            // The rule is enforced both ways: a Ready frame with a snapshot throws, and so does a
            // Preparing frame without one.
            if (hasAttack != attackSnapshot.IsInitialized)
                throw new ArgumentException("Snapshot атаки не соответствует текущей фазе оружия.", nameof(attackSnapshot));
            // Geometry is required in Active and forbidden in the other three phases.
            if (isActive != damageGeometry.IsInitialized)
                throw new ArgumentException("Геометрия урона не соответствует текущей фазе оружия.", nameof(damageGeometry));
            // At this point geometry can exist only in Active, which also has a snapshot, so the
            // match check always receives both parts.
            if (damageGeometry.IsInitialized)
                EnsureDamageGeometryMatchesSnapshot(attackSnapshot, damageGeometry);

            Phase = phase;
            PhaseDuration = phaseDuration;
            PhaseRemaining = phaseRemaining;
            AttackSnapshot = attackSnapshot;
            DamageGeometry = damageGeometry;
            _isInitialized = true;
        }

        /// <summary>
        /// A zeroed frame whose flag is false, so its IsInitialized is false and reading
        /// PhaseProgress01 throws.
        /// </summary>
        public static EnemyMeleeWeaponFrame None => default;

        public WeaponActionPhase Phase { get; }
        public float PhaseDuration { get; }
        public float PhaseRemaining { get; }
        public EnemyMeleeAttackSnapshot AttackSnapshot { get; }
        public EnemyMeleeDamageGeometry DamageGeometry { get; }

        /// <summary>Есть ли snapshot текущей или дожимающейся атаки.</summary>
        public bool HasAttackSnapshot => AttackSnapshot.IsInitialized;

        /// <summary>Есть ли обязательство атаковать у текущего runtime-кадра.</summary>
        public bool HasCommittedAttack => HasAttackSnapshot;

        /// <summary>Есть ли геометрия только в фазе Active.</summary>
        public bool HasDamageGeometry => DamageGeometry.IsInitialized;

        /// <summary>Временная фаза, во время которой оружие может создавать урон.</summary>
        public bool IsDamageActive => Phase == WeaponActionPhase.Active && HasCommittedAttack && HasDamageGeometry;

        public bool IsReady => Phase == WeaponActionPhase.Ready;
        public bool IsPreparing => Phase == WeaponActionPhase.Preparing;
        public bool IsActive => Phase == WeaponActionPhase.Active;
        public bool IsRecovering => Phase == WeaponActionPhase.Recovering;

        /// <summary>
        /// True только для runtime-кадра, созданного конструктором с полным snapshot и согласованной геометрией.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                // Rejects any frame not built by the constructor, or one holding an undefined
                // phase, bad timers, or a remaining time above the duration plus the tolerance.
                if (!_isInitialized || !IsDefinedPhase(Phase) ||
                    !IsNonNegativeFinite(PhaseDuration) ||
                    !IsNonNegativeFinite(PhaseRemaining) ||
                    PhaseRemaining > PhaseDuration + ComparisonEpsilon)
                {
                    return false;
                }

                // A Ready frame is valid only with near-zero timers and with neither a snapshot
                // nor geometry.
                if (IsReady)
                    return PhaseDuration <= ComparisonEpsilon &&
                           PhaseRemaining <= ComparisonEpsilon &&
                           !HasAttackSnapshot &&
                           !HasDamageGeometry;

                // The other phases get the same duration, snapshot and geometry pairing rules as
                // the constructor.
                if (PhaseDuration <= 0f || !HasAttackSnapshot)
                    return false;
                if (IsActive != HasDamageGeometry)
                    return false;

                // Geometry, when present, must still match the snapshot's sweep.
                return !HasDamageGeometry || IsDamageGeometryValid(AttackSnapshot, DamageGeometry);
            }
        }

        public float PhaseProgress01
        {
            get
            {
                EnsureInitialized();
                // Ready returns 0 without dividing by its zero duration. Otherwise, a duration of
                // 0.5 with 0.2 remaining gives 1 - 0.4 = 0.6, and a remaining time just above the
                // duration, which the tolerance allows, gives a small negative that Clamp01 raises
                // to 0.
                return IsReady ? 0f : Clamp01(1f - PhaseRemaining / PhaseDuration);
            }
        }

        /// <summary>
        /// Compares the raw floats exactly, unlike the tolerance used in validation, and includes
        /// the flag, so None never equals a constructed frame.
        /// </summary>
        public bool Equals(EnemyMeleeWeaponFrame other) =>
            Phase == other.Phase &&
            PhaseDuration.Equals(other.PhaseDuration) &&
            PhaseRemaining.Equals(other.PhaseRemaining) &&
            AttackSnapshot.Equals(other.AttackSnapshot) &&
            DamageGeometry.Equals(other.DamageGeometry) &&
            _isInitialized == other._isInitialized;

        public override bool Equals(object obj) => obj is EnemyMeleeWeaponFrame frame && Equals(frame);

        public override int GetHashCode() =>
            ((((((int)Phase * 397 ^ PhaseDuration.GetHashCode()) * 397 ^ PhaseRemaining.GetHashCode()) * 397 ^
                AttackSnapshot.GetHashCode()) * 397 ^ DamageGeometry.GetHashCode()) * 397) ^
                _isInitialized.GetHashCode();

        public static bool operator ==(EnemyMeleeWeaponFrame left, EnemyMeleeWeaponFrame right) =>
            left.Equals(right);

        public static bool operator !=(EnemyMeleeWeaponFrame left, EnemyMeleeWeaponFrame right) =>
            !left.Equals(right);

        private static void EnsureDamageGeometryMatchesSnapshot(
            EnemyMeleeAttackSnapshot attackSnapshot,
            EnemyMeleeDamageGeometry damageGeometry)
        {
            if (!IsDamageGeometryValid(attackSnapshot, damageGeometry))
                throw new ArgumentException("Геометрия урона должна соответствовать committed melee sweep.",
                    nameof(damageGeometry));
        }

        private static bool IsDamageGeometryValid(
            EnemyMeleeAttackSnapshot attackSnapshot,
            EnemyMeleeDamageGeometry damageGeometry)
        {
            if (!attackSnapshot.IsInitialized || !damageGeometry.IsInitialized)
                return false;
            // Geometry Length is matched to the sweep's AttackRadius and Thickness to its
            // CapsuleThickness, each within ComparisonEpsilon.
            return Approximately(attackSnapshot.Sweep.AttackRadius, damageGeometry.Length) &&
                   Approximately(attackSnapshot.Sweep.CapsuleThickness, damageGeometry.Thickness);
        }

        private void EnsureInitialized()
        {
            if (!IsInitialized)
                throw new InvalidOperationException("Frame ближнего оружия врага не был инициализирован.");
        }

        private static void EnsurePhase(WeaponActionPhase phase)
        {
            if (!IsDefinedPhase(phase))
                throw new ArgumentOutOfRangeException(nameof(phase), phase,
                    "Фаза ближнего оружия врага не поддерживается.");
        }

        /// <summary>
        /// Accepts only the four named phases, so any other WeaponActionPhase value, including one
        /// cast from an integer, is rejected.
        /// </summary>
        private static bool IsDefinedPhase(WeaponActionPhase phase) =>
            phase == WeaponActionPhase.Ready ||
            phase == WeaponActionPhase.Preparing ||
            phase == WeaponActionPhase.Active ||
            phase == WeaponActionPhase.Recovering;

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsNonNegativeFinite(value))
                throw new ArgumentOutOfRangeException(parameterName, value, "Таймер фазы должен быть конечным и неотрицательным.");
        }

        private static bool IsNonNegativeFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f;

        private static bool Approximately(float left, float right) => Math.Abs(left - right) <= ComparisonEpsilon;

        private static float Clamp01(float value)
        {
            // Values at or below 0 become 0, values at or above 1 become 1, and anything in
            // between is returned unchanged.
            if (value <= 0f) return 0f;
            return value >= 1f ? 1f : value;
        }
    }
}
