using System;
using Raid.Core.Space;

namespace Raid.Gameplay.Enemies
{
    /// <summary>
    /// Факт рассинхронизации врага относительно проверяемой цели или линии огня.
    /// Содержит горизонтальную и вертикальную дельты, расстояние и, при наличии, абсолютные точки.
    /// </summary>
    public readonly struct EnemyTargetingObservation : IEquatable<EnemyTargetingObservation>
    {
        /// <summary>
        /// In the default value, which is None, this flag is false and the deltas and distance are
        /// zero.
        /// </summary>
        private readonly bool _isInitialized;
        private readonly bool _hasAbsolutePoints;
        private readonly float _horizontalDelta;
        private readonly float _verticalDelta;
        private readonly float _distance;
        private readonly WorldPosition2D _originPoint;
        private readonly WorldPosition2D _targetPoint;

        /// <summary>
        /// Инициализирует факт относительной рассинхронизации без абсолютных точек.
        /// </summary>
        /// <param name="horizontalDelta">Горизонтальная дельта по мировой оси X.</param>
        /// <param name="verticalDelta">Вертикальная дельта по мировой оси Y.</param>
        public EnemyTargetingObservation(
            float horizontalDelta,
            float verticalDelta)
        {
            // Checking before the distance is computed lets the exception name the faulty delta.
            EnsureFinite(horizontalDelta, nameof(horizontalDelta));
            EnsureFinite(verticalDelta, nameof(verticalDelta));

            _horizontalDelta = horizontalDelta;
            _verticalDelta = verticalDelta;
            _distance = CalculateDistance(horizontalDelta, verticalDelta);
            // The points stay default here. HasAbsolutePoints, not the point values, tells whether
            // points exist, since a real point can equal the default one.
            _originPoint = default;
            _targetPoint = default;
            _hasAbsolutePoints = false;
            _isInitialized = true;
        }

        /// <summary>
        /// Инициализирует факт рассинхронизации с точками для лучей и траекторий.
        /// </summary>
        /// <param name="originPoint">Фактическая исходная точка.</param>
        /// <param name="targetPoint">Проверяемая точка.</param>
        public EnemyTargetingObservation(
            WorldPosition2D originPoint,
            WorldPosition2D targetPoint)
        {
            // The points are not checked directly. A NaN coordinate, or a float overflow in the
            // subtraction, gives a non-finite delta that CalculateDistance then rejects. Origin
            // (1, 2) and target (4, 6) give deltas 3 and 4 and distance 5.
            var horizontalDelta = targetPoint.X - originPoint.X;
            var verticalDelta = targetPoint.Y - originPoint.Y;

            _horizontalDelta = horizontalDelta;
            _verticalDelta = verticalDelta;
            _distance = CalculateDistance(horizontalDelta, verticalDelta);
            _originPoint = originPoint;
            _targetPoint = targetPoint;
            _hasAbsolutePoints = true;
            _isInitialized = true;
        }

        /// <summary>
        /// Несуществующий факт рассинхронизации.
        /// </summary>
        public static EnemyTargetingObservation None => default;

        /// <summary>
        /// Горизонтальная дельта по мировой оси X.
        /// </summary>
        public float HorizontalDelta => _horizontalDelta;

        /// <summary>
        /// Вертикальная дельта по мировой оси Y.
        /// </summary>
        public float VerticalDelta => _verticalDelta;

        /// <summary>
        /// Евклидово расстояние между исходной точкой и проверяемой. Значение конечное и неотрицательное.
        /// </summary>
        public float Distance => _distance;

        /// <summary>
        /// Исходная точка принятого абсолютного факта. Для снимка только с дельтами содержит пустую точку.
        /// </summary>
        public WorldPosition2D OriginPoint => _originPoint;

        /// <summary>
        /// Проверяемая точка принятого абсолютного факта. Для снимка только с дельтами содержит пустую точку.
        /// </summary>
        public WorldPosition2D TargetPoint => _targetPoint;

        /// <summary>
        /// Содержит ли факт абсолютные исходную и проверяемую точки.
        /// </summary>
        public bool HasAbsolutePoints => _hasAbsolutePoints;

        /// <summary>
        /// Есть ли инициализированный факт с конечными дельтами и неотрицательной дистанцией.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized &&
            IsFinite(HorizontalDelta) &&
            IsFinite(VerticalDelta) &&
            IsNonNegativeFinite(Distance);

        /// <inheritdoc />
        public bool Equals(EnemyTargetingObservation other)
        {
            // Points and both flags are compared, so a delta-only fact never equals a point-based
            // one with the same deltas. Two point-based facts with equal deltas but different
            // origins also differ.
            return HorizontalDelta.Equals(other.HorizontalDelta) &&
                   VerticalDelta.Equals(other.VerticalDelta) &&
                   Distance.Equals(other.Distance) &&
                   OriginPoint.Equals(other.OriginPoint) &&
                   TargetPoint.Equals(other.TargetPoint) &&
                   _hasAbsolutePoints == other._hasAbsolutePoints &&
                   _isInitialized == other._isInitialized;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return obj is EnemyTargetingObservation other && Equals(other);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = HorizontalDelta.GetHashCode();
                hashCode = (hashCode * 397) ^ VerticalDelta.GetHashCode();
                hashCode = (hashCode * 397) ^ Distance.GetHashCode();
                hashCode = (hashCode * 397) ^ OriginPoint.GetHashCode();
                hashCode = (hashCode * 397) ^ TargetPoint.GetHashCode();
                hashCode = (hashCode * 397) ^ _hasAbsolutePoints.GetHashCode();
                return (hashCode * 397) ^ _isInitialized.GetHashCode();
            }
        }

        /// <summary>
        /// Сравнивает факты рассинхронизации через их значения.
        /// </summary>
        public static bool operator ==(EnemyTargetingObservation left, EnemyTargetingObservation right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Сравнивает факты рассинхронизации через их значения.
        /// </summary>
        public static bool operator !=(EnemyTargetingObservation left, EnemyTargetingObservation right)
        {
            return !left.Equals(right);
        }

        private static float CalculateDistance(float horizontalDelta, float verticalDelta)
        {
            // Squares are summed in double so large deltas cannot overflow before the root. Deltas
            // 3e20 and 4e20 give squares near 1e41, beyond float range, yet the distance 5e20
            // still fits a float.
            var horizontal = (double)horizontalDelta;
            var vertical = (double)verticalDelta;
            var distanceSquared = horizontal * horizontal + vertical * vertical;
            var distance = Math.Sqrt(distanceSquared);

            // Rejects a distance that cannot fit a float and a NaN distance coming from a NaN
            // delta. horizontalDelta is named even when the vertical delta caused it.
            if (double.IsNaN(distance) || double.IsInfinity(distance) || distance > float.MaxValue)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(horizontalDelta),
                    "Расстояние до цели должно быть конечным.");
            }

            return (float)distance;
        }

        private static void EnsureFinite(float value, string parameterName)
        {
            if (!IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Координатная дельта должна быть конечной.");
            }
        }

        private static bool IsNonNegativeFinite(float value)
        {
            return IsFinite(value) && value >= 0f;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
