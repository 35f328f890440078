/*
 * Stores the serialized tuning for a ranged enemy: engagement radii, vertical limit, spacing
 * fractions of muzzle range, patrol and home idle ranges, and travel safety limits, all exposed
 * read-only. Normalize repairs the stored values in place using three helpers. NaN or infinite
 * values go back to their defaults, distances are floored at 0.01, durations at zero, and
 * fractions are kept in (0, 1]. It then enforces the paired orderings: disengage at least aggro,
 * each maximum at least its minimum, and retreat no larger than preferred. Each field is
 * normalized before it is compared, so later clamps only ever see finite values.
 */
using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    /// <summary>Tunable movement budget and ranged engagement spacing for one simulation-only enemy core.</summary>
    [Serializable]
    public sealed class EnemyRangedAiSettings
    {
        /// <summary>Validation floor for the required strictly positive distance and timer thresholds.</summary>
        private const float MinimumPositiveValue = 0.01f;
        /// <summary>
        /// These defaults double as the fallbacks Normalize uses for non-finite values, and they
        /// already satisfy its orderings (aggro 6 below disengage 9, patrol distance 2 below 5,
        /// patrol idle 0.5 below 2, home idle 1 below 3).
        /// </summary>
        private const float DefaultAggroRadius = 6f;
        private const float DefaultDisengageRadius = 9f;
        private const float DefaultLostSightGraceDuration = 0.75f;
        private const float DefaultMaximumEngagementVerticalDelta = 0.75f;
        /// <summary>
        /// The preferred 0.75 and retreat 0.45 defaults keep retreat below preferred, which matches
        /// the clamp Normalize applies to authored values.
        /// </summary>
        private const float DefaultPreferredDistancePercent = 0.75f;
        private const float DefaultRetreatDistancePercent = 0.45f;
        private const float DefaultMinimumPatrolDistance = 2f;
        private const float DefaultMaximumPatrolDistance = 5f;
        private const float DefaultMinimumPatrolIdleDuration = 0.5f;
        private const float DefaultMaximumPatrolIdleDuration = 2f;
        private const float DefaultMinimumHomeIdleDuration = 1f;
        private const float DefaultMaximumHomeIdleDuration = 3f;
        private const float DefaultPatrolArrivalDistance = 0.15f;
        private const float DefaultPatrolTravelTimeout = 5f;

        [Header("Engagement")]
        [SerializeField, Min(MinimumPositiveValue)] private float _aggroRadius = DefaultAggroRadius;
        /// <summary>
        /// After Normalize this is never below _aggroRadius, so the leash cannot be tighter than
        /// the radius that starts engagement.
        /// </summary>
        [SerializeField, Min(MinimumPositiveValue)] private float _disengageRadius = DefaultDisengageRadius;
        [SerializeField, Min(0f)] private float _lostSightGraceDuration = DefaultLostSightGraceDuration;
        /// <summary>
        /// Zero is a legal value here, unlike the radii, because it is normalized as non-negative
        /// rather than positive.
        /// </summary>
        [SerializeField, Min(0f)] private float _maximumEngagementVerticalDelta =
            DefaultMaximumEngagementVerticalDelta;

        /// <summary>
        /// The Range attribute only constrains the inspector slider, so Normalize re-checks both
        /// fractions for values written by other means.
        /// </summary>
        [Header("Reload Spacing")]
        [SerializeField, Range(MinimumPositiveValue, 1f)]
        private float _preferredDistancePercent = DefaultPreferredDistancePercent;
        /// <summary>
        /// Normalize lowers this to _preferredDistancePercent when it is authored higher.
        /// </summary>
        [SerializeField, Range(MinimumPositiveValue, 1f)]
        private float _retreatDistancePercent = DefaultRetreatDistancePercent;

        [Header("Patrol")]
        [SerializeField, Min(MinimumPositiveValue)] private float _minimumPatrolDistance = DefaultMinimumPatrolDistance;
        [SerializeField, Min(MinimumPositiveValue)] private float _maximumPatrolDistance = DefaultMaximumPatrolDistance;
        [SerializeField, Min(0f)] private float _minimumPatrolIdleDuration = DefaultMinimumPatrolIdleDuration;
        [SerializeField, Min(0f)] private float _maximumPatrolIdleDuration = DefaultMaximumPatrolIdleDuration;

        [Header("Home")]
        [SerializeField, Min(0f)] private float _minimumHomeIdleDuration = DefaultMinimumHomeIdleDuration;
        [SerializeField, Min(0f)] private float _maximumHomeIdleDuration = DefaultMaximumHomeIdleDuration;

        [Header("Safety")]
        [SerializeField, Min(MinimumPositiveValue)] private float _patrolArrivalDistance =
            DefaultPatrolArrivalDistance;
        [SerializeField, Min(MinimumPositiveValue)] private float _patrolTravelTimeout = DefaultPatrolTravelTimeout;

        /// <summary>Maximum aggro distance used when a combat state starts engagement.</summary>
        public float AggroRadius => _aggroRadius;

        /// <summary>Larger leash used when a combat state decides to abandon its target.</summary>
        public float DisengageRadius => _disengageRadius;

        /// <summary>Seconds an uninterrupted target visibility loss is tolerated while engaged.</summary>
        public float LostSightGraceDuration => _lostSightGraceDuration;

        /// <summary>Maximum allowed enemy-above-target and target-above-enemy distance for both engagement roles.</summary>
        public float MaximumEngagementVerticalDelta => _maximumEngagementVerticalDelta;

        /// <summary>Minimum preserved target distance percentage of configured muzzle range.</summary>
        public float PreferredDistancePercent => _preferredDistancePercent;

        /// <summary>Target distance percentage of muzzle range that reverses only broadside orbit direction.</summary>
        public float RetreatDistancePercent => _retreatDistancePercent;

        /// <summary>Configured planar distance to ranged simulation patrol waypoints.</summary>
        public float MinimumPatrolDistance => _minimumPatrolDistance;

        /// <summary>Upper bound for ranged simulation waypoint distance.</summary>
        public float MaximumPatrolDistance => _maximumPatrolDistance;

        /// <summary>Minimum delay after reaching a ranged simulation waypoint.</summary>
        public float MinimumPatrolIdleDuration => _minimumPatrolIdleDuration;

        /// <summary>Maximum reviewable delay after reaching a ranged simulation waypoint.</summary>
        public float MaximumPatrolIdleDuration => _maximumPatrolIdleDuration;

        /// <summary>Minimum delay after returning to home.</summary>
        public float MinimumHomeIdleDuration => _minimumHomeIdleDuration;

        /// <summary>Maximum reviewable delay after returning home.</summary>
        public float MaximumHomeIdleDuration => _maximumHomeIdleDuration;

        /// <summary>Planar distance accepted as arrival at a patrol waypoint.</summary>
        public float PatrolArrivalDistance => _patrolArrivalDistance;

        /// <summary>Seconds allowed for travel toward a patrol waypoint.</summary>
        public float PatrolTravelTimeout => _patrolTravelTimeout;

        /// <summary>Creates settings with valid, non-hostile production defaults.</summary>
        public static EnemyRangedAiSettings CreateDefault() => new EnemyRangedAiSettings();

        /// <summary>Repairs invalid inspector values deterministically when the enclosing asset is validated.</summary>
        internal void Normalize()
        {
            _aggroRadius = NormalizePositiveFinite(_aggroRadius, DefaultAggroRadius);
            _disengageRadius = NormalizePositiveFinite(_disengageRadius, DefaultDisengageRadius);
            // This runs after both radii are made finite and positive; for example aggro 10 with
            // disengage 4 leaves disengage at 10.
            _disengageRadius = Mathf.Max(_aggroRadius, _disengageRadius);
            _lostSightGraceDuration = NormalizeNonNegativeFinite(
                _lostSightGraceDuration,
                DefaultLostSightGraceDuration);
            _maximumEngagementVerticalDelta = NormalizeNonNegativeFinite(
                _maximumEngagementVerticalDelta,
                DefaultMaximumEngagementVerticalDelta);
            _preferredDistancePercent = NormalizePercent(
                _preferredDistancePercent,
                DefaultPreferredDistancePercent);
            _retreatDistancePercent = NormalizePercent(
                _retreatDistancePercent,
                DefaultRetreatDistancePercent);
            // This comes after both fractions pass NormalizePercent, so the comparison sees values
            // in (0, 1]; for example preferred 0.5 with retreat 0.8 sets retreat to 0.5.
            _retreatDistancePercent = Mathf.Min(_retreatDistancePercent, _preferredDistancePercent);

            _minimumPatrolDistance = NormalizePositiveFinite(
                _minimumPatrolDistance,
                DefaultMinimumPatrolDistance);
            _maximumPatrolDistance = NormalizePositiveFinite(
                _maximumPatrolDistance,
                DefaultMaximumPatrolDistance);
            // For example a minimum of 6 with a maximum of 3 makes the maximum 6. A NaN maximum
            // first becomes 5 and is then still raised to 6.
            _maximumPatrolDistance = Mathf.Max(_minimumPatrolDistance, _maximumPatrolDistance);
            _minimumPatrolIdleDuration = NormalizeNonNegativeFinite(
                _minimumPatrolIdleDuration,
                DefaultMinimumPatrolIdleDuration);
            _maximumPatrolIdleDuration = NormalizeNonNegativeFinite(
                _maximumPatrolIdleDuration,
                DefaultMaximumPatrolIdleDuration);
            // Idle ranges may collapse to a single value, and zero for both is allowed; only an
            // inverted pair is corrected, by lifting the maximum.
            _maximumPatrolIdleDuration = Mathf.Max(_minimumPatrolIdleDuration, _maximumPatrolIdleDuration);

            _minimumHomeIdleDuration = NormalizeNonNegativeFinite(
                _minimumHomeIdleDuration,
                DefaultMinimumHomeIdleDuration);
            _maximumHomeIdleDuration = NormalizeNonNegativeFinite(
                _maximumHomeIdleDuration,
                DefaultMaximumHomeIdleDuration);
            // The same lift as the patrol idle range, so a minimum of 4 with the default maximum
            // of 3 gives 4 for both.
            _maximumHomeIdleDuration = Mathf.Max(_minimumHomeIdleDuration, _maximumHomeIdleDuration);

            // A finite value of zero or below becomes 0.01 here rather than the default 0.15.
            _patrolArrivalDistance = NormalizePositiveFinite(
                _patrolArrivalDistance,
                DefaultPatrolArrivalDistance);
            _patrolTravelTimeout = NormalizePositiveFinite(_patrolTravelTimeout, DefaultPatrolTravelTimeout);
        }

        /// <summary>
        /// Finite values at or below the floor are raised to 0.01 rather than replaced; for example
        /// -3 gives 0.01 while NaN gives the fallback.
        /// </summary>
        private static float NormalizePositiveFinite(float value, float fallback)
        {
            // NaN is tested first because comparisons with NaN are false, so the Max call alone
            // could let it through.
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Max(MinimumPositiveValue, value);
        }

        /// <summary>
        /// Finite negatives clamp to zero, so -2 seconds becomes 0 and a zero duration is kept as
        /// authored.
        /// </summary>
        private static float NormalizeNonNegativeFinite(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Max(0f, value);
        }

        /// <summary>
        /// Unlike the distance helper, a zero or negative fraction falls back to the default
        /// instead of being floored; for example 0 gives the default and 1.4 gives 1.
        /// </summary>
        private static float NormalizePercent(float value, float fallback)
        {
            if (!IsFinite(value) || value <= 0f)
            {
                return fallback;
            }

            // Values between 0 and 0.01 are kept as they are, even though the inspector slider
            // starts at 0.01.
            return Mathf.Min(1f, value);
        }

        /// <summary>
        /// Rejects NaN and both infinities; all three helpers call it before any clamp.
        /// </summary>
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
