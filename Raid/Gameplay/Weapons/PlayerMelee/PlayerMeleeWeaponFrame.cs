/*
 * Holds an immutable, validated state of a player melee weapon: its phase (Ready, Preparing or
 * Active), the phase timer, the committed attack snapshot, the damage geometry and a recovery
 * duration. The constructor throws on any combination that breaks the phase rules. IsInitialized
 * re-checks the same rules without throwing, so the default instance None reports false.
 * PhaseProgress01 calls EnsureInitialized first, so reading it on None throws.
 */
using System;

namespace Raid.Gameplay.Weapons.PlayerMelee
{
    public readonly struct PlayerMeleeWeaponFrame
    {
        /// <summary>
        /// Tolerance for float comparisons, e.g. a remaining 1.00005 against a duration 1.0 is
        /// accepted because it exceeds it by less than 0.0001.
        /// </summary>
        private const float ComparisonEpsilon = 0.0001f;
        /// <summary>
        /// Set only as the constructor's last step, so it is false exactly for default instances,
        /// which separates None from a valid Ready frame whose other fields are also zero.
        /// </summary>
        private readonly bool _isInitialized;

        public PlayerMeleeWeaponFrame(
            WeaponActionPhase phase,
            float phaseDuration,
            float phaseRemaining,
            PlayerMeleeAttackSnapshot attackSnapshot,
            PlayerMeleeDamageGeometry damageGeometry,
            float recoveryDuration)
        {
            EnsurePhase(phase);
            EnsureNonNegativeFinite(phaseDuration, nameof(phaseDuration));
            EnsureNonNegativeFinite(phaseRemaining, nameof(phaseRemaining));
            EnsureNonNegativeFinite(recoveryDuration, nameof(recoveryDuration));

            // The epsilon lets a timer that was clamped or rounded slightly above its duration
            // still pass.
            if (phaseRemaining > phaseDuration + ComparisonEpsilon)
            {
                throw new ArgumentOutOfRangeException(nameof(phaseRemaining));
            }

            // The inequality rejects both cases: a Preparing or Active frame without a snapshot,
            // and a Ready frame that still carries one.
            var phaseRequiresAttackSnapshot = phase == WeaponActionPhase.Preparing
                                              || phase == WeaponActionPhase.Active;
            if (phaseRequiresAttackSnapshot != attackSnapshot.IsInitialized)
            {
                throw new ArgumentException(
                    "Committed snapshot не соответствует текущей фазе.",
                    nameof(attackSnapshot));
            }

            // Damage geometry must exist in Active and must be absent in Ready and Preparing.
            if ((phase == WeaponActionPhase.Active) != damageGeometry.IsInitialized)
            {
                throw new ArgumentException(
                    "Damage geometry не соответствует текущей фазе.",
                    nameof(damageGeometry));
            }

            if (phase == WeaponActionPhase.Ready)
            {
                if (phaseDuration > ComparisonEpsilon || phaseRemaining > ComparisonEpsilon)
                {
                    throw new ArgumentException(
                        "Ready не должен содержать активный таймер.");
                }
            }
            else
            {
                // A positive duration is required here because PhaseProgress01 divides by it.
                if (phaseDuration <= ComparisonEpsilon)
                {
                    throw new ArgumentOutOfRangeException(nameof(phaseDuration));
                }

                // A positive recovery is therefore only accepted on a Ready frame.
                if (recoveryDuration > ComparisonEpsilon)
                {
                    throw new ArgumentException(
                        "Recovery публикуется только после завершения атаки.",
                        nameof(recoveryDuration));
                }
            }

            Phase = phase;
            PhaseDuration = phaseDuration;
            PhaseRemaining = phaseRemaining;
            AttackSnapshot = attackSnapshot;
            DamageGeometry = damageGeometry;
            RecoveryDuration = recoveryDuration;
            _isInitialized = true;
        }

        /// <summary>
        /// Has no phase data and fails IsInitialized, so PhaseProgress01 throws on it.
        /// </summary>
        public static PlayerMeleeWeaponFrame None => default;

        public WeaponActionPhase Phase { get; }
        public float PhaseDuration { get; }
        public float PhaseRemaining { get; }
        public PlayerMeleeAttackSnapshot AttackSnapshot { get; }
        public PlayerMeleeDamageGeometry DamageGeometry { get; }
        public float RecoveryDuration { get; }

        public bool HasAttackSnapshot => AttackSnapshot.IsInitialized;

        public bool HasCommittedAttack => HasAttackSnapshot;

        public bool HasDamageGeometry => DamageGeometry.IsInitialized;

        /// <summary>
        /// In any frame that passes IsInitialized, Active already implies a snapshot and geometry,
        /// so this equals IsActive there, while it still reads false on an invalid frame.
        /// </summary>
        public bool IsDamageActive => IsActive && HasAttackSnapshot && HasDamageGeometry;

        public bool IsReady => Phase == WeaponActionPhase.Ready;

        public bool IsPreparing => Phase == WeaponActionPhase.Preparing;

        public bool IsActive => Phase == WeaponActionPhase.Active;

        public bool IsInitialized
        {
            get
            {
                // Repeats the constructor checks because a default struct skips the constructor
                // and could otherwise look like a Ready frame.
                if (!_isInitialized
                    || !IsDefinedPhase(Phase)
                    || !IsNonNegativeFinite(PhaseDuration)
                    || !IsNonNegativeFinite(PhaseRemaining)
                    || !IsNonNegativeFinite(RecoveryDuration)
                    || PhaseRemaining > PhaseDuration + ComparisonEpsilon)
                {
                    return false;
                }

                if (IsReady)
                {
                    return PhaseDuration <= ComparisonEpsilon
                           && PhaseRemaining <= ComparisonEpsilon
                           && !HasAttackSnapshot
                           && !HasDamageGeometry;
                }

                if (PhaseDuration <= ComparisonEpsilon
                    || RecoveryDuration > ComparisonEpsilon
                    || !HasAttackSnapshot)
                {
                    return false;
                }

                // Past the checks above the phase is Preparing or Active with a snapshot, so
                // geometry must be present exactly when Active.
                return IsActive == HasDamageGeometry;
            }
        }

        public float PhaseProgress01
        {
            get
            {
                EnsureInitialized();

                if (IsReady)
                {
                    return 1f;
                }

                // Duration 0.5 and remaining 0.2 give 1 - 0.4 = 0.6. The clamp handles a remaining
                // value that exceeds the duration by up to the epsilon, which would otherwise
                // yield a slightly negative result.
                var elapsed = 1f - (PhaseRemaining / PhaseDuration);
                return elapsed <= 0f
                    ? 0f
                    : elapsed >= 1f ? 1f : elapsed;
            }
        }

        private void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException(
                    "Player melee weapon frame не инициализирован.");
            }
        }

        private static void EnsurePhase(WeaponActionPhase phase)
        {
            if (!IsDefinedPhase(phase))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(phase),
                    phase,
                    "Фаза player melee weapon не поддерживается.");
            }
        }

        /// <summary>
        /// Only these three values count, so any other value of the enum, including an integer cast
        /// to it, is rejected.
        /// </summary>
        private static bool IsDefinedPhase(WeaponActionPhase phase)
        {
            return phase == WeaponActionPhase.Ready
                   || phase == WeaponActionPhase.Preparing
                   || phase == WeaponActionPhase.Active;
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsNonNegativeFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
            }
        }

        private static bool IsNonNegativeFinite(float value)
        {
            // NaN and infinities are excluded explicitly because positive infinity would pass the
            // comparison with zero.
            return !float.IsNaN(value)
                   && !float.IsInfinity(value)
                   && value >= 0f;
        }
    }
}
