using System;
using Raid.Gameplay.Enemies.Thrower;
using Raid.Gameplay.Observations;

namespace Raid.Gameplay.Enemies
{
    /// <summary>
    /// Набор принятых фактов о враге для одного плоского кадра без значений вывода.
    /// </summary>
    public readonly struct EnemyRuntimeObservation : IEquatable<EnemyRuntimeObservation>
    {
        /// <summary>
        /// Only the constructor sets this flag, so a default value reads as not initialized even
        /// before any part is checked.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Инициализирует фактическое наблюдение для runtime-вывода.
        /// Обязательные части проверяются на инициализацию; опциональные наблюдения
        /// могут быть заданы как <c>None</c>.
        /// </summary>
        /// <param name="body">Наблюдение кинематики врага.</param>
        /// <param name="ownerBounds">Границы врага в мировой плоскости.</param>
        /// <param name="targetBounds">Границы цели в мировой плоскости.</param>
        /// <param name="groundSupport">Наблюдение опоры.</param>
        /// <param name="hasLineOfSight">Что линия зрения свободна в момент наблюдения.</param>
        /// <param name="targetingObservation">Фактическая рассинхронизация до выбранной цели.</param>
        /// <param name="lineOfFireObservation">Фактическая рассинхронизация линии огня или её отсутствие.</param>
        /// <param name="throwerTrajectoryObservation">Фактическое баллистическое наблюдение траектории.</param>
        public EnemyRuntimeObservation(
            BodyObservation body,
            BodyBounds2D ownerBounds,
            BodyBounds2D targetBounds,
            GroundSupportObservation groundSupport,
            bool hasLineOfSight,
            EnemyTargetingObservation targetingObservation,
            EnemyTargetingObservation lineOfFireObservation,
            EnemyThrowerTrajectoryObservation throwerTrajectoryObservation)
        {
            // Ground support, owner bounds and target bounds are required, checked in that order,
            // so with several missing the exception names the first. Body, line of sight,
            // targeting and thrower trajectory are stored as given, including their None values.
            if (!groundSupport.IsInitialized)
            {
                throw new ArgumentException(
                    "Наблюдение опоры должно быть инициализировано.",
                    nameof(groundSupport));
            }

            if (!ownerBounds.IsInitialized)
            {
                throw new ArgumentException(
                    "Границы врага должны быть инициализированы.",
                    nameof(ownerBounds));
            }

            if (!targetBounds.IsInitialized)
            {
                throw new ArgumentException(
                    "Границы цели должны быть инициализированы.",
                    nameof(targetBounds));
            }

            // Line of fire is optional, so None passes untouched. A present one must come from the
            // point-based constructor; a delta-only fact has no absolute points and is rejected
            // here.
            if (lineOfFireObservation.IsInitialized && !lineOfFireObservation.HasAbsolutePoints)
            {
                throw new ArgumentException(
                    "LineOfFire observation должен содержать абсолютные точки.",
                    nameof(lineOfFireObservation));
            }

            Body = body;
            OwnerBounds = ownerBounds;
            TargetBounds = targetBounds;
            GroundSupport = groundSupport;
            HasLineOfSight = hasLineOfSight;
            // Targeting and line of fire share one type, but only line of fire is held to the
            // absolute-points rule.
            TargetingObservation = targetingObservation;
            LineOfFireObservation = lineOfFireObservation;
            ThrowerTrajectoryObservation = throwerTrajectoryObservation;
            // Set after every check passes. IsInitialized repeats the same checks on top of this
            // flag.
            _isInitialized = true;
        }

        /// <summary>
        /// Наблюдение кинематики врага.
        /// </summary>
        public BodyObservation Body { get; }

        /// <summary>
        /// Границы враг-владельца в мировой плоскости.
        /// </summary>
        public BodyBounds2D OwnerBounds { get; }

        /// <summary>
        /// Границы цели в мировой плоскости.
        /// </summary>
        public BodyBounds2D TargetBounds { get; }

        /// <summary>
        /// Наблюдение опоры для решений перемещения.
        /// </summary>
        public GroundSupportObservation GroundSupport { get; }

        /// <summary>
        /// Свободна ли линия зрения до выбранной цели в момент наблюдения.
        /// </summary>
        public bool HasLineOfSight { get; }

        /// <summary>
        /// Факт направления и высоты цели относительно границ врага.
        /// </summary>
        public EnemyTargetingObservation TargetingObservation { get; }

        /// <summary>
        /// Факт линии огня относительно границ врага.
        /// </summary>
        public EnemyTargetingObservation LineOfFireObservation { get; }

        /// <summary>
        /// Факт баллистического решения для бросков метателя.
        /// </summary>
        public EnemyThrowerTrajectoryObservation ThrowerTrajectoryObservation { get; }

        /// <summary>
        /// Наблюдается ли фактическая линия огня.
        /// </summary>
        public bool HasLineOfFire => LineOfFireObservation.IsInitialized;

        /// <summary>
        /// Наблюдается ли агрегированное баллистическое наблюдение.
        /// </summary>
        public bool HasThrowerTrajectory => ThrowerTrajectoryObservation.IsInitialized;

        /// <summary>
        /// Обе границы, врага и цели, инициализированы.
        /// </summary>
        public bool HasBodyBoundsObservation => OwnerBounds.IsInitialized && TargetBounds.IsInitialized;

        /// <summary>
        /// Наблюдается ли фактическая рассинхронизация цели.
        /// </summary>
        public bool HasTargetingObservation => TargetingObservation.IsInitialized;

        /// <summary>
        /// Набор инициализирован и содержит согласованные boundary-aware факты.
        /// </summary>
        public bool IsInitialized => _isInitialized && GroundSupport.IsInitialized &&
            HasBodyBoundsObservation && (!HasLineOfFire || LineOfFireObservation.HasAbsolutePoints);

        /// <inheritdoc />
        public bool Equals(EnemyRuntimeObservation other)
        {
            // The flag takes part in equality, so a default value never equals any constructed
            // one.
            return Body.Equals(other.Body) &&
                   OwnerBounds.Equals(other.OwnerBounds) &&
                   TargetBounds.Equals(other.TargetBounds) &&
                   GroundSupport.Equals(other.GroundSupport) &&
                   HasLineOfSight == other.HasLineOfSight &&
                   TargetingObservation.Equals(other.TargetingObservation) &&
                   LineOfFireObservation.Equals(other.LineOfFireObservation) &&
                   ThrowerTrajectoryObservation.Equals(other.ThrowerTrajectoryObservation) &&
                   _isInitialized == other._isInitialized;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            // Null or a boxed value of another type gives false instead of throwing.
            return obj is EnemyRuntimeObservation other && Equals(other);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Multiplying by 397 overflows int for most inputs. Unchecked lets it wrap instead of
            // throwing in a checked build. Every field compared in Equals is mixed in, so equal
            // values hash alike.
            unchecked
            {
                var hashCode = Body.GetHashCode();
                hashCode = (hashCode * 397) ^ OwnerBounds.GetHashCode();
                hashCode = (hashCode * 397) ^ TargetBounds.GetHashCode();
                hashCode = (hashCode * 397) ^ GroundSupport.GetHashCode();
                hashCode = (hashCode * 397) ^ HasLineOfSight.GetHashCode();
                hashCode = (hashCode * 397) ^ TargetingObservation.GetHashCode();
                hashCode = (hashCode * 397) ^ LineOfFireObservation.GetHashCode();
                hashCode = (hashCode * 397) ^ ThrowerTrajectoryObservation.GetHashCode();
                return (hashCode * 397) ^ _isInitialized.GetHashCode();
            }
        }

        /// <summary>
        /// Сравнивает наборы наблюдений через их значения.
        /// </summary>
        public static bool operator ==(EnemyRuntimeObservation left, EnemyRuntimeObservation right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Сравнивает наборы наблюдений через их значения.
        /// </summary>
        public static bool operator !=(EnemyRuntimeObservation left, EnemyRuntimeObservation right)
        {
            return !left.Equals(right);
        }
    }
}
