/*
 * Holds the melee enemy AI tuning values as an immutable, validated value: aggro and disengage
 * radii, a lost-sight grace time, a vertical engagement limit, patrol distance and idle ranges,
 * home idle range, patrol arrival distance, travel timeout and a preferred distance fraction. The
 * two shorter constructors and Default fill in the private default constants and chain into the
 * full constructor. The full constructor checks every value and throws ArgumentOutOfRangeException
 * naming the first bad parameter. A default(EnemyMeleeAiDefinition) skips all constructors, so
 * IsInitialized re-runs the same rules and reports false for it. Equality and hashing cover every
 * stored field, including the initialization flag.
 */
using System;

namespace Raid.Gameplay.Enemies.Melee
{
    public readonly struct EnemyMeleeAiDefinition : IEquatable<EnemyMeleeAiDefinition>
    {
        /// <summary>
        /// Default values already satisfy the constructor's pair rules: disengage 9 &gt;= aggro 6,
        /// patrol distance 5 &gt;= 2, patrol idle 2 &gt;= 0.5 and home idle 3 &gt;= 1.
        /// </summary>
        private const float DefaultAggroRadius = 6f;
        private const float DefaultDisengageRadius = 9f;
        private const float DefaultLostSightGraceDuration = 0.75f;
        private const float DefaultMaximumEngagementVerticalDelta = 0.75f;
        /// <summary>
        /// Applied only through the twelve-parameter constructor, which every shorter path and
        /// Default go through.
        /// </summary>
        private const float DefaultPreferredDistancePercent = 0.65f;
        private const float DefaultMinimumPatrolDistance = 2f;
        private const float DefaultMaximumPatrolDistance = 5f;
        private const float DefaultMinimumPatrolIdleDuration = 0.5f;
        private const float DefaultMaximumPatrolIdleDuration = 2f;
        private const float DefaultMinimumHomeIdleDuration = 1f;
        private const float DefaultMaximumHomeIdleDuration = 3f;
        private const float DefaultPatrolArrivalDistance = 0.15f;
        private const float DefaultPatrolTravelTimeout = 5f;
        /// <summary>
        /// Set only by the full constructor, so it stays false in a zeroed
        /// default(EnemyMeleeAiDefinition) and tells such a value apart from a constructed one.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Every value is checked before any property is assigned, in parameter-pair order. A
        /// failure throws at the first bad value, with that parameter's name and the offending
        /// value in the exception.
        /// </summary>
        public EnemyMeleeAiDefinition(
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
            float preferredDistancePercent)
        {
            EnsurePositiveFinite(aggroRadius, nameof(aggroRadius));
            EnsurePositiveFinite(disengageRadius, nameof(disengageRadius));
            // Equal radii are accepted. For example, aggro 6 with disengage 5 throws, while aggro
            // 6 with disengage 6 passes.
            if (disengageRadius < aggroRadius) { throw new ArgumentOutOfRangeException(nameof(disengageRadius), disengageRadius, "Радиус выхода из боя не может быть меньше радиуса обнаружения."); }
            // Grace time and vertical delta may be zero, unlike the radii and patrol distances,
            // which must be strictly positive.
            EnsureNonNegativeFinite(lostSightGraceDuration, nameof(lostSightGraceDuration));
            EnsureNonNegativeFinite(maximumEngagementVerticalDelta, nameof(maximumEngagementVerticalDelta));
            EnsurePositiveFinite(minimumPatrolDistance, nameof(minimumPatrolDistance));
            // Together with the next check, the preferred fraction must lie in (0, 1]. So 1 is
            // allowed, but 0, 1.01 and NaN are rejected.
            EnsurePositiveFinite(preferredDistancePercent, nameof(preferredDistancePercent));
            if (preferredDistancePercent > 1f) { throw new ArgumentOutOfRangeException(nameof(preferredDistancePercent), preferredDistancePercent, "Процент целевой melee-дистанции не может превышать 1."); }
            EnsurePositiveFinite(maximumPatrolDistance, nameof(maximumPatrolDistance));
            // Equal bounds are allowed, which gives a fixed patrol distance, for example 3 and 3.
            // A maximum of 1.5 with a minimum of 2 throws.
            if (maximumPatrolDistance < minimumPatrolDistance) { throw new ArgumentOutOfRangeException(nameof(maximumPatrolDistance), maximumPatrolDistance, "Максимальная дистанция патруля не может быть меньше минимальной."); }
            // Both idle bounds may be zero, which gives no pause. Only an inverted range, maximum
            // below minimum, is rejected.
            EnsureNonNegativeFinite(minimumPatrolIdleDuration, nameof(minimumPatrolIdleDuration));
            EnsureNonNegativeFinite(maximumPatrolIdleDuration, nameof(maximumPatrolIdleDuration));
            if (maximumPatrolIdleDuration < minimumPatrolIdleDuration) { throw new ArgumentOutOfRangeException(nameof(maximumPatrolIdleDuration), maximumPatrolIdleDuration, "Максимальная пауза патруля не может быть меньше минимальной."); }
            EnsureNonNegativeFinite(minimumHomeIdleDuration, nameof(minimumHomeIdleDuration));
            EnsureNonNegativeFinite(maximumHomeIdleDuration, nameof(maximumHomeIdleDuration));
            if (maximumHomeIdleDuration < minimumHomeIdleDuration) { throw new ArgumentOutOfRangeException(nameof(maximumHomeIdleDuration), maximumHomeIdleDuration, "Максимальная пауза дома не может быть меньше минимальной."); }
            // Arrival distance and travel timeout must be strictly positive. A zero timeout or
            // zero arrival distance throws here.
            EnsurePositiveFinite(patrolArrivalDistance, nameof(patrolArrivalDistance));
            EnsurePositiveFinite(patrolTravelTimeout, nameof(patrolTravelTimeout));

            // These assignments are reached only after every check has passed.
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
            // Set after all values are stored, so IsInitialized is true for every instance built
            // through this constructor.
            _isInitialized = true;
        }

        /// <summary>
        /// Same as the full constructor, but the preferred distance fraction is fixed at 0.65.
        /// </summary>
        public EnemyMeleeAiDefinition(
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
            float patrolTravelTimeout)
            : this(
                aggroRadius,
                disengageRadius,
                lostSightGraceDuration,
                maximumEngagementVerticalDelta,
                minimumPatrolDistance,
                maximumPatrolDistance,
                minimumPatrolIdleDuration,
                maximumPatrolIdleDuration,
                minimumHomeIdleDuration,
                maximumHomeIdleDuration,
                patrolArrivalDistance,
                patrolTravelTimeout,
                DefaultPreferredDistancePercent)
        {
        }

        /// <summary>
        /// Only the vertical engagement limit is supplied; everything else takes a default. The
        /// value is still validated, so a negative, NaN or infinite argument throws
        /// ArgumentOutOfRangeException under the name maximumEngagementVerticalDelta.
        /// </summary>
        public EnemyMeleeAiDefinition(float maximumVerticalEngagementDelta)
            : this(
                DefaultAggroRadius,
                DefaultDisengageRadius,
                DefaultLostSightGraceDuration,
                maximumVerticalEngagementDelta,
                DefaultMinimumPatrolDistance,
                DefaultMaximumPatrolDistance,
                DefaultMinimumPatrolIdleDuration,
                DefaultMaximumPatrolIdleDuration,
                DefaultMinimumHomeIdleDuration,
                DefaultMaximumHomeIdleDuration,
                DefaultPatrolArrivalDistance,
                DefaultPatrolTravelTimeout)
        {
        }

        /// <summary>
        /// Expression-bodied, so each read builds and validates a new instance. Because it goes
        /// through the twelve-parameter constructor, the fraction is 0.65.
        /// </summary>
        public static EnemyMeleeAiDefinition Default =>
            new EnemyMeleeAiDefinition(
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
                DefaultPatrolTravelTimeout);

        public float AggroRadius { get; }
        public float DisengageRadius { get; }
        public float LostSightGraceDuration { get; }
        public float MaximumEngagementVerticalDelta { get; }
        /// <summary>
        /// Alias that returns the same stored value as MaximumEngagementVerticalDelta, matching the
        /// parameter name used by the single-argument constructor.
        /// </summary>
        public float MaximumVerticalEngagementDelta => MaximumEngagementVerticalDelta;
        public float MinimumPatrolDistance { get; }
        public float MaximumPatrolDistance { get; }
        public float PreferredDistancePercent { get; }
        public float MinimumPatrolIdleDuration { get; }
        public float MaximumPatrolIdleDuration { get; }
        public float MinimumHomeIdleDuration { get; }
        public float MaximumHomeIdleDuration { get; }
        public float PatrolArrivalDistance { get; }
        public float PatrolTravelTimeout { get; }
        /// <summary>
        /// Re-checks the flag and every constructor rule on the stored values. A
        /// default(EnemyMeleeAiDefinition) has a false flag and zero radii, so it yields false. Any
        /// constructed instance yields true, because the constructor already enforced these same
        /// rules.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized &&
            IsPositiveFinite(AggroRadius) &&
            IsPositiveFinite(DisengageRadius) &&
            DisengageRadius >= AggroRadius &&
            IsNonNegativeFinite(LostSightGraceDuration) &&
            IsNonNegativeFinite(MaximumEngagementVerticalDelta) &&
            IsPositiveFinite(MinimumPatrolDistance) &&
            IsPositiveFinite(MaximumPatrolDistance) &&
            MaximumPatrolDistance >= MinimumPatrolDistance &&
            IsNonNegativeFinite(MinimumPatrolIdleDuration) &&
            IsNonNegativeFinite(MaximumPatrolIdleDuration) &&
            MaximumPatrolIdleDuration >= MinimumPatrolIdleDuration &&
            IsNonNegativeFinite(MinimumHomeIdleDuration) &&
            IsNonNegativeFinite(MaximumHomeIdleDuration) &&
            MaximumHomeIdleDuration >= MinimumHomeIdleDuration &&
            IsPositiveFinite(PatrolArrivalDistance) &&
            IsPositiveFinite(PreferredDistancePercent) &&
            PreferredDistancePercent <= 1f &&
            IsPositiveFinite(PatrolTravelTimeout);

        /// <summary>
        /// Uses float.Equals, not ==, so the comparison is exact bitwise-style value equality. A
        /// zeroed default value and any constructed value differ at least in _isInitialized.
        /// </summary>
        public bool Equals(EnemyMeleeAiDefinition other) =>
            AggroRadius.Equals(other.AggroRadius) &&
            DisengageRadius.Equals(other.DisengageRadius) &&
            LostSightGraceDuration.Equals(other.LostSightGraceDuration) &&
            MaximumEngagementVerticalDelta.Equals(other.MaximumEngagementVerticalDelta) &&
            MinimumPatrolDistance.Equals(other.MinimumPatrolDistance) &&
            MaximumPatrolDistance.Equals(other.MaximumPatrolDistance) &&
            MinimumPatrolIdleDuration.Equals(other.MinimumPatrolIdleDuration) &&
            MaximumPatrolIdleDuration.Equals(other.MaximumPatrolIdleDuration) &&
            MinimumHomeIdleDuration.Equals(other.MinimumHomeIdleDuration) &&
            MaximumHomeIdleDuration.Equals(other.MaximumHomeIdleDuration) &&
            PatrolArrivalDistance.Equals(other.PatrolArrivalDistance) &&
            PatrolTravelTimeout.Equals(other.PatrolTravelTimeout) &&
            PreferredDistancePercent.Equals(other.PreferredDistancePercent) &&
            _isInitialized == other._isInitialized;

        /// <summary>
        /// Boxed comparison succeeds only for another EnemyMeleeAiDefinition; null or any other
        /// type returns false.
        /// </summary>
        public override bool Equals(object obj) => obj is EnemyMeleeAiDefinition other && Equals(other);
        /// <summary>
        /// Folds the same fields Equals compares, each step multiplying by 397 and XOR-ing the next
        /// hash, so equal values hash equally. The products overflow int and wrap under the default
        /// unchecked context.
        /// </summary>
        public override int GetHashCode()
            => ((((((((((((AggroRadius.GetHashCode() * 397 ^ DisengageRadius.GetHashCode()) * 397 ^ LostSightGraceDuration.GetHashCode()) * 397 ^ MaximumEngagementVerticalDelta.GetHashCode()) * 397 ^ MinimumPatrolDistance.GetHashCode()) * 397 ^ MaximumPatrolDistance.GetHashCode()) * 397 ^ MinimumPatrolIdleDuration.GetHashCode()) * 397 ^ MaximumPatrolIdleDuration.GetHashCode()) * 397 ^ MinimumHomeIdleDuration.GetHashCode()) * 397 ^ MaximumHomeIdleDuration.GetHashCode()) * 397 ^ PatrolArrivalDistance.GetHashCode()) * 397 ^ PatrolTravelTimeout.GetHashCode()) * 397 ^ PreferredDistancePercent.GetHashCode()) * 397 ^ _isInitialized.GetHashCode();
        /// <summary>
        /// Both operators delegate to the typed Equals, so == and != agree with it field for field.
        /// </summary>
        public static bool operator ==(EnemyMeleeAiDefinition left, EnemyMeleeAiDefinition right) => left.Equals(right);
        public static bool operator !=(EnemyMeleeAiDefinition left, EnemyMeleeAiDefinition right) => !left.Equals(right);

        /// <summary>
        /// Throws only when IsPositiveFinite rejects the value. The thrown exception carries both
        /// the parameter name and the rejected value.
        /// </summary>
        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsPositiveFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и положительным.");
            }
        }


        /// <summary>
        /// Same pattern as EnsurePositiveFinite, but zero is accepted.
        /// </summary>
        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsNonNegativeFinite(value)) { throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и неотрицательным."); }
        }

        /// <summary>
        /// NaN and both infinities are rejected before the sign test. Positive requires strictly
        /// greater than zero, so 0 and -0 fail. Non-negative accepts both 0 and -0, because -0f
        /// &gt;= 0f is true.
        /// </summary>
        private static bool IsPositiveFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;
        private static bool IsNonNegativeFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f;
    }
}
