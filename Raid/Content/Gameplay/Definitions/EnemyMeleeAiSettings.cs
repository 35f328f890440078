using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace Raid.Content.Gameplay.Definitions
{
    /// <summary>Tunable movement budget and melee engagement geometry for one simulation-only enemy core.</summary>
    [Serializable]
    public sealed class EnemyMeleeAiSettings
    {
        private const float DefaultPreferredDistancePercent = 0.65f;

        /// <summary>Validation floor for the required strictly positive distance and timer thresholds.</summary>
        private const float MinimumPositiveValue = 0.01f;
        private const float DefaultAggroRadius = 6f;
        private const float DefaultDisengageRadius = 9f;
        private const float DefaultLostSightGraceDuration = 0.75f;
        private const float DefaultMaximumEngagementVerticalDelta = 0.75f;
        private const float DefaultMinimumPatrolDistance = 2f;
        private const float DefaultMaximumPatrolDistance = 5f;
        private const float DefaultMinimumPatrolIdleDuration = 0.5f;
        private const float DefaultMaximumPatrolIdleDuration = 2f;
        private const float DefaultMinimumHomeIdleDuration = 1f;
        private const float DefaultMaximumHomeIdleDuration = 3f;
        private const float DefaultPatrolArrivalDistance = 0.15f;
        private const float DefaultPatrolTravelTimeout = 5f;

        /// <summary>
        /// Min and Range attributes only constrain inspector edits. Normalize repairs values that
        /// reach the asset by other routes.
        /// </summary>
        [Header("Engagement")]
        [SerializeField, Min(MinimumPositiveValue)] private float _aggroRadius = DefaultAggroRadius;
        [SerializeField, Min(MinimumPositiveValue)] private float _disengageRadius = DefaultDisengageRadius;
        [SerializeField, Min(0f)] private float _lostSightGraceDuration = DefaultLostSightGraceDuration;

        /// <summary>Coordinate-free spatial gates on an enemy's vertical offset from the target.</summary>
        [FormerlySerializedAs("_maximumVerticalEngagementDelta")]
        [SerializeField, Min(0f)] private float _maximumEngagementVerticalDelta = DefaultMaximumEngagementVerticalDelta;

        [Header("Combat")]
        [SerializeField, Range(MinimumPositiveValue, 1f)] private float _preferredDistancePercent = DefaultPreferredDistancePercent;

        [Header("Patrol")]
        [SerializeField, Min(MinimumPositiveValue)] private float _minimumPatrolDistance = DefaultMinimumPatrolDistance;
        [SerializeField, Min(MinimumPositiveValue)] private float _maximumPatrolDistance = DefaultMaximumPatrolDistance;
        [SerializeField, Min(0f)] private float _minimumPatrolIdleDuration = DefaultMinimumPatrolIdleDuration;
        [SerializeField, Min(0f)] private float _maximumPatrolIdleDuration = DefaultMaximumPatrolIdleDuration;

        [Header("Home")]
        [SerializeField, Min(0f)] private float _minimumHomeIdleDuration = DefaultMinimumHomeIdleDuration;
        [SerializeField, Min(0f)] private float _maximumHomeIdleDuration = DefaultMaximumHomeIdleDuration;

        [Header("Safety")]
        [SerializeField, Min(MinimumPositiveValue)] private float _patrolArrivalDistance = DefaultPatrolArrivalDistance;
        [SerializeField, Min(MinimumPositiveValue)] private float _patrolTravelTimeout = DefaultPatrolTravelTimeout;

        /// <summary>Maximum aggro distance used when a combat state starts engagement.</summary>
        public float AggroRadius => _aggroRadius;

        /// <summary>Larger leash used when a combat state decides to abandon its target.</summary>
        public float DisengageRadius => _disengageRadius;

        /// <summary>Seconds an uninterrupted target visibility loss is tolerated while engaged.</summary>
        public float LostSightGraceDuration => _lostSightGraceDuration;

        /// <summary>Maximum allowed enemy-above-target and target-above-enemy distance for both engagement roles.</summary>
        public float MaximumEngagementVerticalDelta => _maximumEngagementVerticalDelta;

        /// <summary>Compatibility name retained while callers migrate to the role-neutral spatial vocabulary.</summary>
        public float MaximumVerticalEngagementDelta => MaximumEngagementVerticalDelta;

        /// <summary>Smallest planar waypoint distance selected during patrol.</summary>
        public float MinimumPatrolDistance => _minimumPatrolDistance;

        /// <summary>Largest planar waypoint distance selected during patrol.</summary>
        public float MaximumPatrolDistance => _maximumPatrolDistance;

        /// <summary>Shortest random idle duration at a patrol waypoint.</summary>
        public float MinimumPatrolIdleDuration => _minimumPatrolIdleDuration;

        /// <summary>Longest random idle duration at a patrol waypoint.</summary>
        public float MaximumPatrolIdleDuration => _maximumPatrolIdleDuration;

        /// <summary>Shortest random idle duration after returning home.</summary>
        public float MinimumHomeIdleDuration => _minimumHomeIdleDuration;

        /// <summary>Longest random idle duration after returning home.</summary>
        public float MaximumHomeIdleDuration => _maximumHomeIdleDuration;

        /// <summary>Planar distance accepted as arrival at a patrol waypoint.</summary>
        public float PatrolArrivalDistance => _patrolArrivalDistance;

        /// <summary>Seconds allowed for travel toward a patrol waypoint.</summary>
        public float PatrolTravelTimeout => _patrolTravelTimeout;

        /// <summary>Fraction of weapon range occupied by the core's preferred chase distance.</summary>
        public float PreferredDistancePercent => _preferredDistancePercent;

        /// <summary>Creates settings with valid, non-hostile production defaults.</summary>
        public static EnemyMeleeAiSettings CreateDefault() => new EnemyMeleeAiSettings();

        /// <summary>Repairs invalid inspector values deterministically when the enclosing asset is validated.</summary>
        internal void Normalize()
        {
            // Aggro is repaired first so the disengage clamp two lines below compares against a
            // finite radius of at least 0.01.
            _aggroRadius = NormalizePositiveFinite(_aggroRadius, DefaultAggroRadius);
            _disengageRadius = NormalizePositiveFinite(_disengageRadius, DefaultDisengageRadius);
            // The leash is never smaller than the aggro radius. For example, aggro 8 and disengage
            // 5 become 8 and 8, so a target is not dropped at the distance where it was picked up.
            _disengageRadius = Mathf.Max(_aggroRadius, _disengageRadius);
            _lostSightGraceDuration = NormalizeNonNegativeFinite(_lostSightGraceDuration, DefaultLostSightGraceDuration);
            _maximumEngagementVerticalDelta = NormalizeNonNegativeFinite(_maximumEngagementVerticalDelta, DefaultMaximumEngagementVerticalDelta);
            // Zero, negative or non-finite values fall back to 0.65. Values above 1 are capped, so
            // 1.4 becomes 1.
            _preferredDistancePercent = NormalizePercent(_preferredDistancePercent, DefaultPreferredDistancePercent);

            _minimumPatrolDistance = NormalizePositiveFinite(_minimumPatrolDistance, DefaultMinimumPatrolDistance);
            _maximumPatrolDistance = NormalizePositiveFinite(_maximumPatrolDistance, DefaultMaximumPatrolDistance);
            // The maximum is raised to the minimum when the two are inverted. For example, min 4
            // and max 3 become 4 and 4, so the waypoint range is never empty.
            _maximumPatrolDistance = Mathf.Max(_minimumPatrolDistance, _maximumPatrolDistance);
            _minimumPatrolIdleDuration = NormalizeNonNegativeFinite(_minimumPatrolIdleDuration, DefaultMinimumPatrolIdleDuration);
            _maximumPatrolIdleDuration = NormalizeNonNegativeFinite(_maximumPatrolIdleDuration, DefaultMaximumPatrolIdleDuration);
            // Idle bounds keep min ≤ max in the same way. For example, 2.5 and 1 become 2.5 and
            // 2.5. Zero is allowed and means no idle.
            _maximumPatrolIdleDuration = Mathf.Max(_minimumPatrolIdleDuration, _maximumPatrolIdleDuration);

            _minimumHomeIdleDuration = NormalizeNonNegativeFinite(_minimumHomeIdleDuration, DefaultMinimumHomeIdleDuration);
            _maximumHomeIdleDuration = NormalizeNonNegativeFinite(_maximumHomeIdleDuration, DefaultMaximumHomeIdleDuration);
            // Home idle bounds follow the same min ≤ max rule.
            _maximumHomeIdleDuration = Mathf.Max(_minimumHomeIdleDuration, _maximumHomeIdleDuration);

            // Both values stay strictly positive, at 0.01 or more, rather than being allowed to
            // reach zero.
            _patrolArrivalDistance = NormalizePositiveFinite(_patrolArrivalDistance, DefaultPatrolArrivalDistance);
            _patrolTravelTimeout = NormalizePositiveFinite(_patrolTravelTimeout, DefaultPatrolTravelTimeout);
        }

        /// <summary>Replaces non-finite values with the fallback and raises finite ones to the positive floor.</summary>
        private static float NormalizePositiveFinite(float value, float fallback)
        {
            // Only NaN or infinity uses the fallback. Finite values, including negative ones, are
            // raised to the floor, so -3 becomes 0.01, not the default.
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Max(MinimumPositiveValue, value);
        }

        /// <summary>Replaces unusable percentages while preserving the caller's otherwise valid configured value.</summary>
        private static float NormalizePercent(float value, float fallback)
        {
            // Unlike the positive-finite repair, zero or a negative value restores the default
            // instead of the floor. For example, 0 becomes 0.65.
            if (!IsFinite(value) || value <= 0f)
            {
                return fallback;
            }

            return Mathf.Min(1f, value);
        }

        /// <summary>
        /// NaN or infinity uses the fallback. A negative value becomes 0, so -1 gives 0.
        /// </summary>
        private static float NormalizeNonNegativeFinite(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Max(0f, value);
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
