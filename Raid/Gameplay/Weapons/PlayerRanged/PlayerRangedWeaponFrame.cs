using System;

namespace Raid.Gameplay.Weapons.PlayerRanged
{
    /// <summary>
    /// Неизменяемый срез дальнего оружия игрока: фаза подготовки, зафиксированная атака и выстрел
    /// этого шага. None is the default and reports IsInitialized false.
    /// </summary>
    public readonly struct PlayerRangedWeaponFrame
    {
        private readonly bool _isInitialized;

        /// <summary>
        /// Only Preparing carries the committed attack; a shot is present only on the step that
        /// fired, together with the recovery it starts.
        /// </summary>
        public PlayerRangedWeaponFrame(
            WeaponActionPhase phase,
            float phaseDuration,
            float phaseRemaining,
            PlayerRangedAttackSnapshot attackSnapshot,
            PlayerRangedShotSnapshot shotSnapshot,
            float recoveryDuration)
        {
            if (phase != WeaponActionPhase.Ready && phase != WeaponActionPhase.Preparing)
                throw new ArgumentOutOfRangeException(nameof(phase), phase, "Фаза дальнего оружия игрока не поддерживается.");
            if ((phase == WeaponActionPhase.Preparing) != attackSnapshot.IsInitialized)
                throw new ArgumentException("Snapshot атаки не соответствует текущей фазе оружия.", nameof(attackSnapshot));
            if (float.IsNaN(recoveryDuration) || float.IsInfinity(recoveryDuration) || recoveryDuration < 0f)
                throw new ArgumentOutOfRangeException(nameof(recoveryDuration), recoveryDuration, "Длительность восстановления должна быть конечной и неотрицательной.");

            Phase = phase;
            PhaseDuration = phaseDuration;
            PhaseRemaining = phaseRemaining;
            AttackSnapshot = attackSnapshot;
            ShotSnapshot = shotSnapshot;
            RecoveryDuration = recoveryDuration;
            _isInitialized = true;
        }

        public static PlayerRangedWeaponFrame None => default;

        public WeaponActionPhase Phase { get; }
        public float PhaseDuration { get; }
        public float PhaseRemaining { get; }
        public PlayerRangedAttackSnapshot AttackSnapshot { get; }
        public PlayerRangedShotSnapshot ShotSnapshot { get; }

        /// <summary>
        /// Восстановление оружия, которое начинает выстрел этого шага.
        /// </summary>
        public float RecoveryDuration { get; }

        /// <summary>Есть ли зафиксированная и оплаченная атака в подготовке.</summary>
        public bool HasCommittedAttack => AttackSnapshot.IsInitialized;

        /// <summary>Выстрел произошёл на этом шаге.</summary>
        public bool HasShot => ShotSnapshot.IsInitialized;

        public bool IsReady => Phase == WeaponActionPhase.Ready;
        public bool IsPreparing => Phase == WeaponActionPhase.Preparing;
        public bool IsInitialized => _isInitialized;
    }
}
