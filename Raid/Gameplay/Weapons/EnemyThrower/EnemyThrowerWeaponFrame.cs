using System;
using Raid.Gameplay.Enemies.Thrower;
using Raid.Gameplay.Weapons.EnemyRanged;

namespace Raid.Gameplay.Weapons.EnemyThrower
{
    /// <summary>
    /// Неизменяемый срез состояния thrower weapon: базовый ranged frame и наблюдение траектории committed throw.
    /// </summary>
    public readonly struct EnemyThrowerWeaponFrame : IEquatable<EnemyThrowerWeaponFrame>
    {
        /// <summary>
        /// Every forwarding property reads this field, so the default frame (None) reports the base
        /// frame's default values and IsInitialized false.
        /// </summary>
        private readonly EnemyRangedWeaponFrame _rangedFrame;
        /// <summary>
        /// None unless it was attached through WithTrajectoryObservation, which accepts only
        /// initialized observations.
        /// </summary>
        private readonly EnemyThrowerTrajectoryObservation _trajectoryObservation;

        /// <summary>
        /// Формирует thrower weapon frame без trajectory observation.
        /// </summary>
        /// <param name="rangedFrame">Действительный базовый weapon frame.</param>
        public EnemyThrowerWeaponFrame(EnemyRangedWeaponFrame rangedFrame)
            : this(rangedFrame, EnemyThrowerTrajectoryObservation.None)
        {
        }

        /// <summary>
        /// Private, so callers attach an observation only through WithTrajectoryObservation; the
        /// public constructor always passes None.
        /// </summary>
        private EnemyThrowerWeaponFrame(
            EnemyRangedWeaponFrame rangedFrame,
            EnemyThrowerTrajectoryObservation trajectoryObservation)
        {
            // A constructed frame always wraps an initialized base frame; only default (None)
            // holds one that is not.
            if (!rangedFrame.IsInitialized)
            {
                // This also fires when WithTrajectoryObservation is called on None, because that
                // call reuses the empty base frame.
                throw new ArgumentException("Базовый weapon frame должен быть инициализирован.", nameof(rangedFrame));
            }

            _rangedFrame = rangedFrame;
            // May be None when called from the public constructor; HasTrajectoryObservation then
            // reports false.
            _trajectoryObservation = trajectoryObservation;
        }

        /// <summary>
        /// Пустой frame по умолчанию.
        /// </summary>
        public static EnemyThrowerWeaponFrame None => default;

        /// <summary>
        /// Текущая фаза базового weapon lifecycle.
        /// </summary>
        public WeaponActionPhase Phase => _rangedFrame.Phase;

        /// <summary>
        /// Максимальная длительность текущей фазы в секундах.
        /// </summary>
        public float PhaseDuration => _rangedFrame.PhaseDuration;

        /// <summary>
        /// Оставшаяся длительность текущей фазы в секундах.
        /// </summary>
        public float PhaseRemaining => _rangedFrame.PhaseRemaining;

        /// <summary>
        /// Ёмкость магазина.
        /// </summary>
        public int MagazineSize => _rangedFrame.MagazineSize;

        /// <summary>
        /// Количество патронов в магазине.
        /// </summary>
        public int AmmoInMagazine => _rangedFrame.AmmoInMagazine;

        /// <summary>
        /// Ranged attack snapshot базового frame.
        /// </summary>
        public EnemyRangedAttackSnapshot AttackSnapshot => _rangedFrame.AttackSnapshot;

        /// <summary>
        /// Ranged shot snapshot базового frame.
        /// </summary>
        public EnemyRangedShotSnapshot ShotSnapshot => _rangedFrame.ShotSnapshot;

        /// <summary>
        /// Наблюдение траектории текущего committed throw.
        /// </summary>
        public EnemyThrowerTrajectoryObservation TrajectoryObservation => _trajectoryObservation;

        /// <summary>
        /// Базовый frame содержит attack snapshot.
        /// </summary>
        public bool HasAttackSnapshot => _rangedFrame.HasAttackSnapshot;

        /// <summary>
        /// Базовый frame содержит committed attack.
        /// </summary>
        public bool HasCommittedAttack => _rangedFrame.HasCommittedAttack;

        /// <summary>
        /// Базовый frame уже выполнил выстрел.
        /// </summary>
        public bool HasShot => _rangedFrame.HasShot;

        /// <summary>
        /// Явно присутствует trajectory observation текущего committed throw.
        /// </summary>
        public bool HasTrajectoryObservation => _trajectoryObservation.IsInitialized;

        /// <summary>
        /// Текущее состояние указывает на готовность.
        /// </summary>
        public bool IsReady => _rangedFrame.IsReady;

        /// <summary>
        /// Текущее состояние указывает на wind-up.
        /// </summary>
        public bool IsPreparing => _rangedFrame.IsPreparing;

        /// <summary>
        /// Текущее состояние указывает на паузу между выстрелами.
        /// </summary>
        public bool IsBetweenAttacks => _rangedFrame.IsBetweenAttacks;

        /// <summary>
        /// Текущее состояние указывает на перезарядку.
        /// </summary>
        public bool IsReloading => _rangedFrame.IsReloading;

        /// <summary>
        /// Frame содержит инициализированный базовый ranged frame.
        /// </summary>
        public bool IsInitialized => _rangedFrame.IsInitialized;

        /// <summary>
        /// Доля завершённой текущей фазы в диапазоне от 0 до 1.
        /// </summary>
        public float PhaseProgress01 => _rangedFrame.PhaseProgress01;

        /// <summary>
        /// Gives the whole base frame to code in the same assembly; the public surface forwards
        /// only individual members.
        /// </summary>
        internal EnemyRangedWeaponFrame RangedFrame => _rangedFrame;

        /// <summary>
        /// Создаёт копию frame с заданным наблюдением траектории.
        /// </summary>
        /// <param name="trajectoryObservation">Инициализированное наблюдение траектории.</param>
        public EnemyThrowerWeaponFrame WithTrajectoryObservation(
            EnemyThrowerTrajectoryObservation trajectoryObservation)
        {
            // An uninitialized observation is rejected instead of clearing the current one. To
            // drop an observation, build a new frame from RangedFrame with the public constructor.
            if (!trajectoryObservation.IsInitialized)
            {
                throw new ArgumentException(
                    "Trajectory observation должна быть инициализирована.",
                    nameof(trajectoryObservation));
            }

            // The base frame is reused unchanged and any earlier observation is replaced. The base
            // frame is checked again in the constructor, so calling this on None throws for
            // rangedFrame.
            return new EnemyThrowerWeaponFrame(_rangedFrame, trajectoryObservation);
        }

        /// <summary>
        /// Сравнивает базовый frame и наблюдение траектории.
        /// </summary>
        /// <param name="other">Сравниваемый thrower weapon frame.</param>
        public bool Equals(EnemyThrowerWeaponFrame other)
            => _rangedFrame.Equals(other._rangedFrame)
               && _trajectoryObservation.Equals(other._trajectoryObservation);

        /// <summary>
        /// Сравнивает объект, если это EnemyThrowerWeaponFrame; иначе возвращает false.
        /// </summary>
        /// <param name="obj">Сравниваемый объект.</param>
        public override bool Equals(object obj) => obj is EnemyThrowerWeaponFrame other && Equals(other);

        /// <summary>
        /// Возвращает хеш-код, составленный из полей frame.
        /// </summary>
        public override int GetHashCode() => unchecked((_rangedFrame.GetHashCode() * 397) ^ _trajectoryObservation.GetHashCode());

        /// <summary>
        /// Сравнивает значение weapon frame.
        /// </summary>
        /// <param name="left">Левый thrower weapon frame.</param>
        /// <param name="right">Правый thrower weapon frame.</param>
        public static bool operator ==(EnemyThrowerWeaponFrame left, EnemyThrowerWeaponFrame right) => left.Equals(right);

        /// <summary>
        /// Сравнивает значение weapon frame.
        /// </summary>
        /// <param name="left">Левый thrower weapon frame.</param>
        /// <param name="right">Правый thrower weapon frame.</param>
        public static bool operator !=(EnemyThrowerWeaponFrame left, EnemyThrowerWeaponFrame right) => !left.Equals(right);
    }
}
