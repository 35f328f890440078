/*
 * Holds validated, immutable tuning values for a ranged 2D enemy AI. The constructor checks the
 * fourteen parameters group by group and throws ArgumentOutOfRangeException on the first failure.
 * Each value is checked for finiteness and sign, percents are checked to lie in (0, 1], and each
 * paired value is checked for order. Default passes the private constants through that same
 * constructor. IsInitialized repeats every check on the stored values, so
 * default(EnemyRangedAiDefinition) reports false: its flag is false and its zero radii fail the
 * positive checks. Equality and hashing cover all fourteen values plus the flag.
 */
using System;

namespace Raid.Gameplay.Enemies.Ranged
{
    /// <summary>Описывает чистые данные настройки ranged AI 2D-противника.</summary>
    public readonly struct EnemyRangedAiDefinition : IEquatable<EnemyRangedAiDefinition>
    {
        /// <summary>
        /// These defaults satisfy every ordering rule the constructor enforces: disengage 9 ≥ aggro
        /// 6, patrol distance 5 ≥ 2, patrol idle 2 ≥ 0.5, home idle 3 ≥ 1, and retreat 0.45 ≤
        /// preferred 0.75, so Default never throws.
        /// </summary>
        private const float DefaultAggroRadius = 6F;
        private const float DefaultDisengageRadius = 9F;
        private const float DefaultLostSightGraceDuration = 0.75F;
        /// <summary>
        /// Zero is a legal value here, because the constructor checks this value only for being
        /// non-negative and finite.
        /// </summary>
        private const float DefaultMaximumEngagementVerticalDelta = 0.75F;
        /// <summary>
        /// The percent constants are fractions, not 0–100 values, because EnsurePercent rejects
        /// anything above 1; 0.75 passes, but 75 would throw.
        /// </summary>
        private const float DefaultPreferredDistancePercent = 0.75F;
        private const float DefaultRetreatDistancePercent = 0.45F;
        private const float DefaultMinimumPatrolDistance = 2F;
        private const float DefaultMaximumPatrolDistance = 5F;
        private const float DefaultMinimumPatrolIdleDuration = 0.5F;
        private const float DefaultMaximumPatrolIdleDuration = 2F;
        private const float DefaultMinimumHomeIdleDuration = 1F;
        private const float DefaultMaximumHomeIdleDuration = 3F;
        private const float DefaultPatrolArrivalDistance = 0.15F;
        /// <summary>
        /// Must stay strictly positive, since the constructor runs EnsurePositiveFinite on the
        /// timeout.
        /// </summary>
        private const float DefaultPatrolTravelTimeout = 5F;

        // default(EnemyRangedAiDefinition) всегда будет недопустимым; аутор должен использовать Default.
        private readonly bool _isInitialized;

        /// <summary>Создаёт проверенные параметры ranged AI.</summary>
        public EnemyRangedAiDefinition(
            float aggroRadius,
            float disengageRadius,
            float lostSightGraceDuration,
            float maximumEngagementVerticalDelta,
            float minimumPatrolDistance,
            float maximumPatrolDistance,
            float minimumPatrolIdleDuration,
            float maximumPatrolIdleDuration,
            float minimumHomeIdleDuration,
            float maximumHomeIdleDuration,
            float patrolArrivalDistance,
            float patrolTravelTimeout,
            float preferredDistancePercent,
            float retreatDistancePercent)
        {
            // Checks run in parameter order, so when several arguments are bad the exception names
            // the earliest one; invalid aggroRadius and disengageRadius together report
            // aggroRadius.
            EnsurePositiveFinite(aggroRadius, nameof(aggroRadius));
            EnsurePositiveFinite(disengageRadius, nameof(disengageRadius));
            // Equal radii pass: aggro 6 with disengage 6 is accepted, while disengage 5.9 with
            // aggro 6 throws and names disengageRadius. The order check comes after both
            // finiteness checks, so a NaN radius is reported as non-finite rather than slipping
            // past a false comparison.
            if (disengageRadius < aggroRadius)
            {
                throw new ArgumentOutOfRangeException(nameof(disengageRadius), disengageRadius, "Радиус выхода из боя не может быть меньше радиуса обнаружения.");
            }

            // The grace duration and the vertical delta may be zero, unlike the radii, because
            // they use the non-negative check.
            EnsureNonNegativeFinite(lostSightGraceDuration, nameof(lostSightGraceDuration));
            EnsureNonNegativeFinite(maximumEngagementVerticalDelta, nameof(maximumEngagementVerticalDelta));
            // Patrol distances must be strictly positive; a minimum equal to the maximum passes,
            // as in 3 and 3.
            EnsurePositiveFinite(minimumPatrolDistance, nameof(minimumPatrolDistance));
            EnsurePositiveFinite(maximumPatrolDistance, nameof(maximumPatrolDistance));
            if (maximumPatrolDistance < minimumPatrolDistance)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumPatrolDistance), maximumPatrolDistance, "Максимальная дистанция патруля не может быть меньше минимальной.");
            }

            // Idle durations accept zero at both ends, so min 0 and max 0 is a valid pair; only a
            // maximum below the minimum throws.
            EnsureNonNegativeFinite(minimumPatrolIdleDuration, nameof(minimumPatrolIdleDuration));
            EnsureNonNegativeFinite(maximumPatrolIdleDuration, nameof(maximumPatrolIdleDuration));
            if (maximumPatrolIdleDuration < minimumPatrolIdleDuration)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumPatrolIdleDuration), maximumPatrolIdleDuration, "Максимальная пауза патруля не может быть меньше минимальной.");
            }

            // Home idle durations follow the same rules as patrol idle durations: non-negative,
            // finite, and maximum not below minimum.
            EnsureNonNegativeFinite(minimumHomeIdleDuration, nameof(minimumHomeIdleDuration));
            EnsureNonNegativeFinite(maximumHomeIdleDuration, nameof(maximumHomeIdleDuration));
            if (maximumHomeIdleDuration < minimumHomeIdleDuration)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumHomeIdleDuration), maximumHomeIdleDuration, "Максимальная пауза дома не может быть меньше минимальной.");
            }

            // The arrival distance and the travel timeout both reject zero, because they use the
            // positive check, not the non-negative one.
            EnsurePositiveFinite(patrolArrivalDistance, nameof(patrolArrivalDistance));
            EnsurePositiveFinite(patrolTravelTimeout, nameof(patrolTravelTimeout));
            // Both percents must lie in (0, 1]. The retreat percent may equal the preferred one
            // (0.5 and 0.5 pass), but 0.6 against 0.5 throws and names retreatDistancePercent.
            EnsurePercent(preferredDistancePercent, nameof(preferredDistancePercent));
            EnsurePercent(retreatDistancePercent, nameof(retreatDistancePercent));
            if (retreatDistancePercent > preferredDistancePercent)
            {
                throw new ArgumentOutOfRangeException(nameof(retreatDistancePercent), retreatDistancePercent, "Дистанция отступления не может превышать целевую дистанцию.");
            }

            // Properties are assigned only after every check has passed, so a throwing constructor
            // never yields a partly filled value to the caller.
            AggroRadius = aggroRadius;
            DisengageRadius = disengageRadius;
            LostSightGraceDuration = lostSightGraceDuration;
            MaximumEngagementVerticalDelta = maximumEngagementVerticalDelta;
            MinimumPatrolDistance = minimumPatrolDistance;
            MaximumPatrolDistance = maximumPatrolDistance;
            MinimumPatrolIdleDuration = minimumPatrolIdleDuration;
            MaximumPatrolIdleDuration = maximumPatrolIdleDuration;
            MinimumHomeIdleDuration = minimumHomeIdleDuration;
            MaximumHomeIdleDuration = maximumHomeIdleDuration;
            PatrolArrivalDistance = patrolArrivalDistance;
            PatrolTravelTimeout = patrolTravelTimeout;
            PreferredDistancePercent = preferredDistancePercent;
            RetreatDistancePercent = retreatDistancePercent;
            // Only this constructor sets the flag to true; it stays false for
            // default(EnemyRangedAiDefinition) and for any zero-initialised array element of this
            // type.
            _isInitialized = true;
        }

        /// <summary>Возвращает пригодные настройки ranged AI по умолчанию.</summary>
        public static EnemyRangedAiDefinition Default => new EnemyRangedAiDefinition(
            DefaultAggroRadius,
            DefaultDisengageRadius,
            DefaultLostSightGraceDuration,
            DefaultMaximumEngagementVerticalDelta,
            DefaultMinimumPatrolDistance,
            DefaultMaximumPatrolDistance,
            DefaultMinimumPatrolIdleDuration,
            DefaultMaximumPatrolIdleDuration,
            DefaultMinimumHomeIdleDuration,
            DefaultMaximumHomeIdleDuration,
            DefaultPatrolArrivalDistance,
            DefaultPatrolTravelTimeout,
            DefaultPreferredDistancePercent,
            DefaultRetreatDistancePercent);

        /// <summary>Дистанция обнаружения цели в естественных мировых единицах.</summary>
        public float AggroRadius { get; }

        /// <summary>Дистанция, после превышения которой враг выходит из боя в естественных мировых единицах.</summary>
        public float DisengageRadius { get; }

        /// <summary>Время удержания агр a после потери линии огня в секундах.</summary>
        public float LostSightGraceDuration { get; }

        /// <summary>Максимальная вертикальная разница до цели, при которой агрессия сохраняется, в естественных мировых единицах.</summary>
        public float MaximumEngagementVerticalDelta { get; }

        /// <summary>Минимальная дистанция конечной точки патруля в естественных мировых единицах.</summary>
        public float MinimumPatrolDistance { get; }

        /// <summary>Максимальная дистанция конечной точки патруля в естественных мировых единицах.</summary>
        public float MaximumPatrolDistance { get; }

        /// <summary>Минимальная продолжительность паузы после патруля в секундах.</summary>
        public float MinimumPatrolIdleDuration { get; }

        /// <summary>Максимальная продолжительность паузы после патруля в секундах.</summary>
        public float MaximumPatrolIdleDuration { get; }

        /// <summary>Минимальная продолжительность паузы у дома в секундах.</summary>
        public float MinimumHomeIdleDuration { get; }

        /// <summary>Максимальная продолжительность паузы у дома в секундах.</summary>
        public float MaximumHomeIdleDuration { get; }

        /// <summary>Дистанция, после которой конечная точка патруля считается достигнутой, в естественных мировых единицах.</summary>
        public float PatrolArrivalDistance { get; }

        /// <summary>Максимальное время движения к цели патруля или дома в секундах.</summary>
        public float PatrolTravelTimeout { get; }

        /// <summary>Целевая дистанция боя как процент фактической дистанции атаки.</summary>
        public float PreferredDistancePercent { get; }

        /// <summary>Дистанция отступления как процент фактической дистанции атаки.</summary>
        public float RetreatDistancePercent { get; }

        /// <summary>Пригодны ли эти настройки ranged AI.</summary>
        public bool IsInitialized => _isInitialized
            && IsPositiveFinite(AggroRadius)
            && IsPositiveFinite(DisengageRadius)
            && DisengageRadius >= AggroRadius
            && IsNonNegativeFinite(LostSightGraceDuration)
            && IsNonNegativeFinite(MaximumEngagementVerticalDelta)
            && IsPositiveFinite(MinimumPatrolDistance)
            && IsPositiveFinite(MaximumPatrolDistance)
            && MaximumPatrolDistance >= MinimumPatrolDistance
            && IsNonNegativeFinite(MinimumPatrolIdleDuration)
            && IsNonNegativeFinite(MaximumPatrolIdleDuration)
            && MaximumPatrolIdleDuration >= MinimumPatrolIdleDuration
            && IsNonNegativeFinite(MinimumHomeIdleDuration)
            && IsNonNegativeFinite(MaximumHomeIdleDuration)
            && MaximumHomeIdleDuration >= MinimumHomeIdleDuration
            && IsPositiveFinite(PatrolArrivalDistance)
            && IsPositiveFinite(PatrolTravelTimeout)
            && IsPercent(PreferredDistancePercent)
            && IsPercent(RetreatDistancePercent)
            && RetreatDistancePercent <= PreferredDistancePercent;

        /// <summary>Сравнивает параметры ranged AI по значениям.</summary>
        public bool Equals(EnemyRangedAiDefinition other) =>
            AggroRadius.Equals(other.AggroRadius)
                && DisengageRadius.Equals(other.DisengageRadius)
                && LostSightGraceDuration.Equals(other.LostSightGraceDuration)
                && MaximumEngagementVerticalDelta.Equals(other.MaximumEngagementVerticalDelta)
                && MinimumPatrolDistance.Equals(other.MinimumPatrolDistance)
                && MaximumPatrolDistance.Equals(other.MaximumPatrolDistance)
                && MinimumPatrolIdleDuration.Equals(other.MinimumPatrolIdleDuration)
                && MaximumPatrolIdleDuration.Equals(other.MaximumPatrolIdleDuration)
                && MinimumHomeIdleDuration.Equals(other.MinimumHomeIdleDuration)
                && MaximumHomeIdleDuration.Equals(other.MaximumHomeIdleDuration)
                && PatrolArrivalDistance.Equals(other.PatrolArrivalDistance)
                && PatrolTravelTimeout.Equals(other.PatrolTravelTimeout)
                && PreferredDistancePercent.Equals(other.PreferredDistancePercent)
                && RetreatDistancePercent.Equals(other.RetreatDistancePercent)
                && _isInitialized == other._isInitialized;

        /// <summary>Сравнивает параметры ranged AI с произвольным объектом.</summary>
        public override bool Equals(object obj) => obj is EnemyRangedAiDefinition definition && Equals(definition);

        /// <summary>Возвращает хешкод параметров ranged AI.</summary>
        public override int GetHashCode()
        {
            // unchecked lets the repeated multiply by 397 wrap around instead of throwing
            // OverflowException when the project compiles with overflow checking.
            unchecked
            {
                // Each step multiplies the running hash by 397 and XORs in the next field's hash,
                // so the field order matters; swapping two fields' values generally changes the
                // result.
                var hash = AggroRadius.GetHashCode();
                hash = (hash * 397) ^ DisengageRadius.GetHashCode();
                hash = (hash * 397) ^ LostSightGraceDuration.GetHashCode();
                hash = (hash * 397) ^ MaximumEngagementVerticalDelta.GetHashCode();
                hash = (hash * 397) ^ MinimumPatrolDistance.GetHashCode();
                hash = (hash * 397) ^ MaximumPatrolDistance.GetHashCode();
                hash = (hash * 397) ^ MinimumPatrolIdleDuration.GetHashCode();
                hash = (hash * 397) ^ MaximumPatrolIdleDuration.GetHashCode();
                hash = (hash * 397) ^ MinimumHomeIdleDuration.GetHashCode();
                hash = (hash * 397) ^ MaximumHomeIdleDuration.GetHashCode();
                hash = (hash * 397) ^ PatrolArrivalDistance.GetHashCode();
                hash = (hash * 397) ^ PatrolTravelTimeout.GetHashCode();
                hash = (hash * 397) ^ PreferredDistancePercent.GetHashCode();
                hash = (hash * 397) ^ RetreatDistancePercent.GetHashCode();
                // The flag is folded in last, matching Equals, which also compares it; values
                // equal under Equals therefore always produce equal hashes.
                return (hash * 397) ^ _isInitialized.GetHashCode();
            }
        }

        /// <summary>Сравнивает два набора параметров ranged AI на равенство.</summary>
        public static bool operator ==(EnemyRangedAiDefinition left, EnemyRangedAiDefinition right) => left.Equals(right);

        /// <summary>Сравнивает два набора параметров ranged AI на неравенство.</summary>
        public static bool operator !=(EnemyRangedAiDefinition left, EnemyRangedAiDefinition right) => !left.Equals(right);

        /// <summary>
        /// Throws with the parameter name and the rejected value, so the exception points to the
        /// exact argument; 0 and 1.01 both fail, while 1 passes.
        /// </summary>
        private static void EnsurePercent(float value, string parameterName)
        {
            if (!IsPercent(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Процент дистанции должен быть больше 0 и не больше 1.");
            }
        }

        /// <summary>
        /// Shared by the radii, the patrol distances, the arrival distance and the timeout; zero,
        /// negatives, NaN and infinities all throw here.
        /// </summary>
        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsPositiveFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и положительным.");
            }
        }

        /// <summary>
        /// Used for durations and the vertical delta, where zero is meaningful; -0.01, NaN and
        /// infinity throw, and 0 passes.
        /// </summary>
        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsNonNegativeFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и неотрицательным.");
            }
        }

        /// <summary>
        /// IsPositiveFinite runs first, so NaN and infinity fail before the upper bound is
        /// compared; the range is open at 0 and closed at 1.
        /// </summary>
        private static bool IsPercent(float value) => IsPositiveFinite(value) && value <= 1F;

        /// <summary>
        /// The finiteness test is needed because positive infinity satisfies value &gt; 0; NaN
        /// would already fail the comparison, but it is excluded explicitly as well.
        /// </summary>
        private static bool IsPositiveFinite(float value) => IsFinite(value) && value > 0F;

        /// <summary>
        /// Negative zero passes, because -0f &gt;= 0f is true in IEEE comparison.
        /// </summary>
        private static bool IsNonNegativeFinite(float value) => IsFinite(value) && value >= 0F;

        /// <summary>
        /// Rejects NaN and both infinities; every Ensure and Is helper above funnels through this
        /// test.
        /// </summary>
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
