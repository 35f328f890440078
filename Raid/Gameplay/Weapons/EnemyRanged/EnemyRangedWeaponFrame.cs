/*
 * Immutable snapshot of an enemy ranged weapon at one fixed step, built by the sim's CurrentFrame
 * after each FixedTick. The constructor rejects unknown phases, out-of-range timers and ammo, and
 * an attack snapshot that does not match the Preparing phase, so every constructed frame keeps
 * those rules. Equality covers every field including the initialized flag, so None never equals a
 * constructed frame.
 */
using System;

namespace Raid.Gameplay.Weapons.EnemyRanged
{
    /// <summary>
    /// Неизменяемый срез дальнего оружия врага: фаза, магазин, подготавливаемая атака и выстрел
    /// этого шага. None is the default and reports IsInitialized false.
    /// </summary>
    public readonly struct EnemyRangedWeaponFrame : IEquatable<EnemyRangedWeaponFrame>
    {
        /// <summary>
        /// Only the constructor sets this, so a default frame stays false.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Only Preparing carries the committed attack snapshot; a shot snapshot is present only on
        /// the step that fired, whatever phase the weapon moved on to.
        /// </summary>
        public EnemyRangedWeaponFrame(
            WeaponActionPhase phase,
            float phaseDuration,
            float phaseRemaining,
            int magazineSize,
            int ammoInMagazine,
            EnemyRangedAttackSnapshot attackSnapshot,
            EnemyRangedShotSnapshot shotSnapshot)
        {
            if (phase != WeaponActionPhase.Ready && phase != WeaponActionPhase.Preparing &&
                phase != WeaponActionPhase.BetweenAttacks && phase != WeaponActionPhase.Reloading)
                throw new ArgumentOutOfRangeException(nameof(phase), phase, "Фаза дальнего оружия врага не поддерживается.");
            // Zero is allowed; the sim enters Ready with a duration of 0.
            if (float.IsNaN(phaseDuration) || float.IsInfinity(phaseDuration) || phaseDuration < 0f)
                throw new ArgumentOutOfRangeException(nameof(phaseDuration), phaseDuration, "Таймер фазы должен быть конечным и неотрицательным.");
            // No separate infinity check is needed here: remaining may not exceed a finite
            // duration, so a duration of 0 forces 0 remaining.
            if (float.IsNaN(phaseRemaining) || phaseRemaining < 0f || phaseRemaining > phaseDuration)
                throw new ArgumentOutOfRangeException(nameof(phaseRemaining), phaseRemaining, "Оставшееся время не может превышать длительность фазы.");
            // Ammo may be 0, which the sim reaches after the last shot while Reloading;
            // magazineSize must be at least 1, matching the sim's own constructor rule.
            if (magazineSize < 1 || ammoInMagazine < 0 || ammoInMagazine > magazineSize)
                throw new ArgumentOutOfRangeException(nameof(ammoInMagazine), ammoInMagazine, "Число патронов должно лежать в пределах магазина.");
            // Checks both ways: Preparing without an initialized attack snapshot throws, and so
            // does any other phase carrying one. The sim clears the snapshot before it leaves
            // Preparing.
            if ((phase == WeaponActionPhase.Preparing) != attackSnapshot.IsInitialized)
                throw new ArgumentException("Snapshot атаки не соответствует текущей фазе оружия.", nameof(attackSnapshot));

            Phase = phase;
            PhaseDuration = phaseDuration;
            PhaseRemaining = phaseRemaining;
            MagazineSize = magazineSize;
            AmmoInMagazine = ammoInMagazine;
            AttackSnapshot = attackSnapshot;
            // The shot snapshot is not tied to a phase; the sim sets it on the release step, after
            // the phase has already moved to BetweenAttacks or Reloading.
            ShotSnapshot = shotSnapshot;
            _isInitialized = true;
        }

        public static EnemyRangedWeaponFrame None => default;

        public WeaponActionPhase Phase { get; }
        public float PhaseDuration { get; }
        public float PhaseRemaining { get; }
        public int MagazineSize { get; }
        public int AmmoInMagazine { get; }
        public EnemyRangedAttackSnapshot AttackSnapshot { get; }
        public EnemyRangedShotSnapshot ShotSnapshot { get; }

        public bool HasAttackSnapshot => AttackSnapshot.IsInitialized;

        /// <summary>Есть ли обязательство атаковать у текущего кадра.</summary>
        public bool HasCommittedAttack => HasAttackSnapshot;

        /// <summary>Выстрел произошёл на этом шаге.</summary>
        public bool HasShot => ShotSnapshot.IsInitialized;

        public bool IsReady => Phase == WeaponActionPhase.Ready;
        public bool IsPreparing => Phase == WeaponActionPhase.Preparing;
        public bool IsBetweenAttacks => Phase == WeaponActionPhase.BetweenAttacks;
        public bool IsReloading => Phase == WeaponActionPhase.Reloading;

        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// With a duration of 2 and 0.5 remaining, progress is 0.75; a phase without duration
        /// reports 0.
        /// </summary>
        public float PhaseProgress01 => PhaseDuration > 0f ? 1f - PhaseRemaining / PhaseDuration : 0f;

        /// <summary>
        /// Snapshot fields are compared with their own Equals; the floats use float.Equals.
        /// </summary>
        public bool Equals(EnemyRangedWeaponFrame other) =>
            Phase == other.Phase &&
            PhaseDuration.Equals(other.PhaseDuration) &&
            PhaseRemaining.Equals(other.PhaseRemaining) &&
            MagazineSize == other.MagazineSize &&
            AmmoInMagazine == other.AmmoInMagazine &&
            AttackSnapshot.Equals(other.AttackSnapshot) &&
            ShotSnapshot.Equals(other.ShotSnapshot) &&
            _isInitialized == other._isInitialized;

        public override bool Equals(object obj) => obj is EnemyRangedWeaponFrame other && Equals(other);

        /// <summary>
        /// Hashes the same fields that Equals compares, so equal frames hash equally.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(
            Phase, PhaseDuration, PhaseRemaining, MagazineSize, AmmoInMagazine, AttackSnapshot, ShotSnapshot, _isInitialized);

        /// <summary>
        /// Both operators delegate to Equals, giving the frame value semantics.
        /// </summary>
        public static bool operator ==(EnemyRangedWeaponFrame left, EnemyRangedWeaponFrame right) => left.Equals(right);

        public static bool operator !=(EnemyRangedWeaponFrame left, EnemyRangedWeaponFrame right) => !left.Equals(right);
    }
}
