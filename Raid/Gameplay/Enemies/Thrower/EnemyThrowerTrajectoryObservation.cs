using System;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Projectiles;

namespace Raid.Gameplay.Enemies.Thrower
{
    /// <summary>
    /// Агрегированный факт баллистики для траекторных решений метателя.
    /// Содержит проверенную рассинхронизацию до цели и баллистическое решение.
    /// </summary>
    public readonly struct EnemyThrowerTrajectoryObservation : IEquatable<EnemyThrowerTrajectoryObservation>
    {
        /// <summary>
        /// The default value is None. This flag is false and the arc height is zero, so it reports
        /// IsInitialized false.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Несуществующий факт траектории.
        /// </summary>
        public static EnemyThrowerTrajectoryObservation None => default;

        /// <summary>
        /// Инициализирует факт траектории из проверенного наблюдения цели и существующего баллистического решения.
        /// </summary>
        /// <param name="targetingObservation">Проверенный факт рассинхронизации цели.</param>
        /// <param name="ballisticSolution">Инициализированное баллистическое решение.</param>
        /// <param name="arcHeight">Конечная положительная высота дуги.</param>
        public EnemyThrowerTrajectoryObservation(
            EnemyTargetingObservation targetingObservation,
            ProjectileBallisticSolution2D ballisticSolution,
            float arcHeight)
        {
            // Accepts only an initialized, point-based targeting fact. None and delta-only facts
            // both throw.
            if (!targetingObservation.IsInitialized || !targetingObservation.HasAbsolutePoints)
            {
                throw new ArgumentException(
                    "Targeting observation должно содержать абсолютные точки.",
                    nameof(targetingObservation));
            }

            // Checks run in the order targeting, solution, arc height, and the first failure is
            // the one reported.
            if (!ballisticSolution.IsInitialized)
            {
                throw new ArgumentException(
                    "Баллистическое решение должно быть инициализировано.",
                    nameof(ballisticSolution));
            }

            // Zero, negative, NaN and infinite heights are all rejected.
            if (!IsPositiveFinite(arcHeight))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(arcHeight),
                    arcHeight,
                    "Высота дуги должна быть конечной и положительной.");
            }

            TargetingObservation = targetingObservation;
            BallisticSolution = ballisticSolution;
            ArcHeight = arcHeight;
            // Set last. IsInitialized repeats all three checks on top of this flag.
            _isInitialized = true;
        }

        /// <summary>
        /// Проверенное наблюдение до цели, включающее обе дельты, точки и дистанцию.
        /// </summary>
        public EnemyTargetingObservation TargetingObservation { get; }

        /// <summary>
        /// Фактическое баллистическое решение, используемое для дуги.
        /// </summary>
        public ProjectileBallisticSolution2D BallisticSolution { get; }

        /// <summary>
        /// Фактическое направление пуска из решения.
        /// </summary>
        public AimDirection2D LaunchDirection => BallisticSolution.LaunchDirection;

        /// <summary>
        /// Фактическая гравитация из решения.
        /// </summary>
        public float Gravity => BallisticSolution.Gravity;

        /// <summary>
        /// Фактическое время полёта из решения.
        /// </summary>
        public float FlightTime => BallisticSolution.FlightTime;

        /// <summary>
        /// Конечная положительная высота дуги по параметрам.
        /// </summary>
        public float ArcHeight { get; }

        /// <summary>
        /// Набор инициализирован, все компоненты согласованы и конечны.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized &&
            TargetingObservation.IsInitialized &&
            TargetingObservation.HasAbsolutePoints &&
            BallisticSolution.IsInitialized &&
            IsPositiveFinite(ArcHeight);

        /// <inheritdoc />
        public bool Equals(EnemyThrowerTrajectoryObservation other)
        {
            // LaunchDirection, Gravity and FlightTime are read from BallisticSolution, so
            // comparing the solution covers them.
            return TargetingObservation.Equals(other.TargetingObservation) &&
                   BallisticSolution.Equals(other.BallisticSolution) &&
                   ArcHeight.Equals(other.ArcHeight) &&
                   _isInitialized == other._isInitialized;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return obj is EnemyThrowerTrajectoryObservation other && Equals(other);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            unchecked
            {
                // Wraps on overflow inside unchecked and mixes in the same fields Equals compares,
                // so equal values hash alike.
                var hashCode = TargetingObservation.GetHashCode();
                hashCode = (hashCode * 397) ^ BallisticSolution.GetHashCode();
                hashCode = (hashCode * 397) ^ ArcHeight.GetHashCode();
                return (hashCode * 397) ^ _isInitialized.GetHashCode();
            }
        }

        /// <summary>
        /// Сравнивает факты траектории через их значения.
        /// </summary>
        public static bool operator ==(EnemyThrowerTrajectoryObservation left, EnemyThrowerTrajectoryObservation right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Сравнивает факты траектории через их значения.
        /// </summary>
        public static bool operator !=(EnemyThrowerTrajectoryObservation left, EnemyThrowerTrajectoryObservation right)
        {
            return !left.Equals(right);
        }

        private static bool IsPositiveFinite(float value)
        {
            // Infinity is positive, so value > 0f alone would let it through. The IsInfinity check
            // is what excludes it.
            return !float.IsNaN(value) &&
                   !float.IsInfinity(value) &&
                   value > 0f;
        }
    }
}
