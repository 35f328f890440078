/*
 * Moves this component's own transform so that Cinemachine follows a point offset from a source
 * tracking target toward nearby live enemies. Bind checks and stores the Player, the source
 * target, the runtime enemy list and the scene world, clears the smoothing state and places the
 * proxy on the source. After that, each Update collects the nearest enemies in range and weights
 * them with a proximity curve. Their weighted centroid gives a raw threat vector, which is
 * smoothed with separate build-up and release times, scaled per axis and by bias strength, and
 * smoothed again into the offset. The execution order of 100 runs this Update after scripts with
 * the default order 0.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Gameplay.Unity.Presentation
{
    /// <summary>
    /// Adds a bounded presentation-only threat lead to the Cinemachine tracking target.
    /// </summary>
    [DefaultExecutionOrder(100)]
    [DisallowMultipleComponent]
    public sealed class PlayerCameraThreatBiasRuntime2D : MonoBehaviour
    {
        /// <summary>
        /// These thresholds are squared lengths: 0.000001 equals a distance of 0.001 units.
        /// </summary>
        private const float DirectionEpsilonSqr = 0.000001f;
        private const float AccumulatorEpsilonSqr = 0.000001f;
        private const float InfluenceEpsilon = 0.0001f;
        private const float WeightEpsilon = 0.0001f;
        private const float SmoothTimeEpsilon = 0.0001f;

        /// <summary>
        /// When this is false, Update clears all smoothing state every frame and the proxy follows
        /// the source with no offset.
        /// </summary>
        [Header("Experiment")]
        [SerializeField]
        private bool _threatBiasEnabled = true;

        /// <summary>
        /// This is the final multiplier on the offset, so 0 keeps the proxy on the source while
        /// threats are still tracked.
        /// </summary>
        [SerializeField, Range(0f, 1f)]
        private float _biasStrength = 0.65f;

        [Header("Threat Selection")]
        [SerializeField, Min(0.01f)]
        private float _threatRadius = 7f;

        /// <summary>
        /// This sets the size of the nearest-threat buffers. Changing it at runtime makes
        /// EnsureCandidateCapacity reallocate them on the next frame.
        /// </summary>
        [SerializeField, Range(1, 8)]
        private int _maximumThreatCount = 3;

        /// <summary>
        /// The curve maps closeness (1 at the Player, 0 at the radius edge) to a weight. With the
        /// default keys, an enemy 3.5 units away inside a radius of 7 has closeness 0.5 and gets
        /// weight 0.25.
        /// </summary>
        [SerializeField]
        private AnimationCurve _proximityResponseCurve = new AnimationCurve(
            new Keyframe(0f, 0f),
            new Keyframe(0.25f, 0.05f),
            new Keyframe(0.5f, 0.25f),
            new Keyframe(0.75f, 0.65f),
            new Keyframe(1f, 1f));

        [Header("Temporal Filter")]
        [SerializeField, Range(0f, 0.95f)]
        private float _minimumAggregateInfluence = 0.12f;

        /// <summary>
        /// This is the smooth time used while the threat vector's magnitude is growing; the release
        /// time is used while it shrinks or stays equal.
        /// </summary>
        [SerializeField, Min(0f)]
        private float _accumulationTime = 0.35f;

        [SerializeField, Min(0f)]
        private float _releaseTime = 0.7f;

        [Header("Threat Influence")]
        [SerializeField, Min(0f)]
        private float _influenceAccumulationTime = 0.25f;

        [SerializeField, Min(0f)]
        private float _influenceReleaseTime = 0.4f;

        /// <summary>
        /// These are the world-unit offsets for an accumulated threat vector component of 1 on each
        /// axis.
        /// </summary>
        [Header("Offset")]
        [SerializeField, Min(0f)]
        private float _horizontalMaxOffset = 1.25f;

        [SerializeField, Min(0f)]
        private float _verticalMaxOffset = 0.55f;

        /// <summary>
        /// At or below 0.0001, the offset snaps to its target instead of being smoothed.
        /// </summary>
        [Header("Smoothing")]
        [SerializeField, Min(0f)]
        private float _responseSmoothTime = 0.45f;

        /// <summary>
        /// Bind sets these once. Update throws if any of them later compares equal to null.
        /// </summary>
        private Transform _playerTarget;
        private Transform _sourceTrackingTarget;
        private GameplayRuntimeBindings _runtimeBindings;
        private SceneWorld _sceneWorld;

        /// <summary>
        /// Both arrays are kept in parallel and sorted by ascending squared distance. Only the
        /// first count returned by CollectNearestThreats is valid in a frame, and stale entries
        /// past it are left as they are.
        /// </summary>
        private Vector2[] _nearestPositions = Array.Empty<Vector2>();
        private float[] _nearestDistanceSqr = Array.Empty<float>();
        private Vector2 _accumulatedThreatVector;
        /// <summary>
        /// This velocity state belongs to SmoothDamp and must persist between frames.
        /// ResetThreatState sets it to zero.
        /// </summary>
        private Vector2 _accumulatedThreatVelocity;
        private float _currentThreatInfluence;
        private float _threatInfluenceVelocity;
        private Vector2 _currentOffset;
        private Vector2 _offsetVelocity;
        private bool _isBound;

        /// <summary>
        /// Tracking target consumed by Cinemachine.
        /// </summary>
        public Transform TrackingTarget => transform;

        /// <summary>
        /// Returns true after the rig has been bound to scene-local gameplay data.
        /// </summary>
        public bool IsBound => _isBound;

        /// <summary>
        /// Current smoothed XY offset without the tracking target's Z value.
        /// </summary>
        public Vector2 CurrentOffset => _currentOffset;

        /// <summary>
        /// Current smoothed threat direction before offset amplitudes are applied.
        /// </summary>
        public Vector2 AccumulatedThreatVector => _accumulatedThreatVector;

        /// <summary>
        /// Current scalar influence of threats, independent of direction.
        /// </summary>
        public float CurrentThreatInfluence => _currentThreatInfluence;

        /// <summary>
        /// Validates that the component is safe to use for the provided active scene.
        /// </summary>
        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            // The checks run in order and the first failure throws. The Range and Min attributes
            // only constrain the Inspector, so the bounds are checked again here.
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException("Ожидаемая Unity-сцена должна быть валидной.", nameof(expectedScene));
            }

            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException("PlayerCameraThreatBiasRuntime2D должен принадлежать ожидаемой Unity-сцене.");
            }

            // A disabled or inactive component gets no Update, so the tracking target would never
            // move.
            if (!enabled || !gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException("PlayerCameraThreatBiasRuntime2D должен быть включён и находиться в активной иерархии.");
            }

            EnsurePositiveFinite(_threatRadius, nameof(_threatRadius));
            EnsureNonNegativeFinite(_horizontalMaxOffset, nameof(_horizontalMaxOffset));
            EnsureNonNegativeFinite(_verticalMaxOffset, nameof(_verticalMaxOffset));
            EnsureNonNegativeFinite(_responseSmoothTime, nameof(_responseSmoothTime));
            EnsureNonNegativeFinite(_accumulationTime, nameof(_accumulationTime));
            EnsureNonNegativeFinite(_releaseTime, nameof(_releaseTime));
            EnsureNonNegativeFinite(_influenceAccumulationTime, nameof(_influenceAccumulationTime));
            EnsureNonNegativeFinite(_influenceReleaseTime, nameof(_influenceReleaseTime));

            // The IsFinite test is needed because NaN fails both comparisons and would otherwise
            // pass.
            if (!IsFinite(_biasStrength) || _biasStrength < 0f || _biasStrength > 1f)
            {
                throw new InvalidOperationException("Bias Strength должен находиться в диапазоне [0, 1].");
            }

            // The upper bound is exclusive, so the remap range [minimum, 1] used by InverseLerp is
            // never empty.
            if (!IsFinite(_minimumAggregateInfluence) || _minimumAggregateInfluence < 0f || _minimumAggregateInfluence >= 1f)
            {
                throw new InvalidOperationException("Minimum Aggregate Influence должен находиться в диапазоне [0, 1).");
            }

            // With a capacity of zero, InsertNearestThreat stores nothing, and no threat could
            // ever be selected.
            if (_maximumThreatCount < 1)
            {
                throw new InvalidOperationException("Maximum Threat Count должен быть не меньше 1.");
            }

            if (_proximityResponseCurve == null || _proximityResponseCurve.length == 0)
            {
                throw new InvalidOperationException("Proximity Response Curve должна содержать хотя бы один ключ.");
            }

            ValidateResponseCurve();
        }

        /// <summary>
        /// Binds the rig to one authoritative Player and one already-created scene runtime.
        /// </summary>
        public void Bind(
            Transform playerTarget,
            Transform sourceTrackingTarget,
            GameplayRuntimeBindings runtimeBindings,
            SceneWorld sceneWorld)
        {
            // A second call throws, so each component is bound at most once.
            if (_isBound)
            {
                throw new InvalidOperationException("PlayerCameraThreatBiasRuntime2D уже связан с runtime сцены.");
            }

            if (playerTarget == null)
            {
                throw new ArgumentNullException(nameof(playerTarget));
            }

            if (sourceTrackingTarget == null)
            {
                throw new ArgumentNullException(nameof(sourceTrackingTarget));
            }

            if (runtimeBindings == null)
            {
                throw new ArgumentNullException(nameof(runtimeBindings));
            }

            if (sceneWorld == null)
            {
                throw new ArgumentNullException(nameof(sceneWorld));
            }

            // Validating against the component's own scene makes the scene check pass trivially.
            // The call still enforces the enabled and active state and every tuning value.
            ValidateConfiguration(gameObject.scene);

            if (playerTarget.gameObject.scene != gameObject.scene)
            {
                throw new InvalidOperationException("Player target Threat Bias должен принадлежать той же Unity-сцене.");
            }

            if (sourceTrackingTarget.gameObject.scene != gameObject.scene)
            {
                throw new InvalidOperationException("Source tracking target Threat Bias должен принадлежать той же Unity-сцене.");
            }

            // If the source were this transform, ApplyTrackingPosition would add the offset on top
            // of the last offset position every frame.
            if (sourceTrackingTarget == transform)
            {
                throw new InvalidOperationException("Threat Bias не может использовать самого себя как source tracking target.");
            }

            if (playerTarget == transform || transform.IsChildOf(playerTarget))
            {
                throw new InvalidOperationException("Camera Threat Bias proxy не должен находиться внутри Player hierarchy.");
            }

            // The bound flag is set last. Update therefore does nothing until every reference, the
            // cleared state and correctly sized buffers are in place.
            _playerTarget = playerTarget;
            _sourceTrackingTarget = sourceTrackingTarget;
            _runtimeBindings = runtimeBindings;
            _sceneWorld = sceneWorld;
            ResetThreatState();
            EnsureCandidateCapacity();
            // Starting exactly on the source means the first frame has no jump.
            transform.position = _sourceTrackingTarget.position;
            _isBound = true;
        }

        private void Update()
        {
            // Before Bind, the proxy stays wherever it was placed in the scene.
            if (!_isBound)
            {
                return;
            }

            if (_playerTarget == null || _sourceTrackingTarget == null || _runtimeBindings == null || _sceneWorld == null)
            {
                throw new InvalidOperationException("Camera Threat Bias потерял scene-local зависимости.");
            }

            // The capacity is checked every frame so that an Inspector change to the threat count
            // takes effect. Losing the old buffer contents is harmless because they are rebuilt
            // each frame.
            EnsureCandidateCapacity();

            if (!_threatBiasEnabled)
            {
                // Clearing everything here means re-enabling the bias starts again from zero
                // offset.
                ResetThreatState();
                ApplyTrackingPosition();
                return;
            }

            // Unscaled time keeps the camera lead moving when Time.timeScale is changed, for
            // example during pauses or slow motion.
            float deltaTime = Time.unscaledDeltaTime;
            Vector2 targetOffset = ResolveTargetOffset(deltaTime);
            if (_responseSmoothTime <= SmoothTimeEpsilon)
            {
                _currentOffset = targetOffset;
                _offsetVelocity = Vector2.zero;
            }
            else
            {
                _currentOffset = Vector2.SmoothDamp(
                    _currentOffset,
                    targetOffset,
                    ref _offsetVelocity,
                    _responseSmoothTime,
                    float.PositiveInfinity,
                    deltaTime);
            }

            ApplyTrackingPosition();
        }

        /// <summary>
        /// For example, an accumulated vector of (0.8, -0.5) with the default offsets of 1.25 and
        /// 0.55 gives (1.0, -0.275). Multiplied by a strength of 0.65, that becomes (0.65,
        /// -0.17875).
        /// </summary>
        private Vector2 ResolveTargetOffset(float unscaledDeltaTime)
        {
            Vector3 playerPosition3 = _playerTarget.position;
            Vector2 playerPosition = new Vector2(playerPosition3.x, playerPosition3.y);
            Vector2 rawThreatVector = ResolveRawThreatVector(playerPosition, out float rawThreatInfluence);
            UpdateThreatAccumulator(rawThreatVector, unscaledDeltaTime);
            // The scalar influence is smoothed here for CurrentThreatInfluence. The returned
            // offset is built only from the accumulated vector.
            UpdateThreatInfluence(rawThreatInfluence, unscaledDeltaTime);

            Vector2 offset = new Vector2(
                _accumulatedThreatVector.x * _horizontalMaxOffset,
                _accumulatedThreatVector.y * _verticalMaxOffset);
            return offset * _biasStrength;
        }

        /// <summary>
        /// The result points from the Player toward the weighted centroid of the threats, with a
        /// length equal to the remapped influence. With a radius of 7, enemies at 1.75 and 3.5
        /// units have closeness 0.75 and 0.5, which give weights 0.65 and 0.25. Their sum is 0.9,
        /// and the influence becomes (0.9 - 0.12) / 0.88 ≈ 0.886.
        /// </summary>
        private Vector2 ResolveRawThreatVector(Vector2 playerPosition, out float rawThreatInfluence)
        {
            rawThreatInfluence = 0f;
            int candidateCount = CollectNearestThreats(playerPosition);
            if (candidateCount == 0)
            {
                return Vector2.zero;
            }

            Vector2 weightedPositionSum = Vector2.zero;
            float aggregateWeight = 0f;
            for (int index = 0; index < candidateCount; index++)
            {
                float distance = Mathf.Sqrt(_nearestDistanceSqr[index]);
                // Every candidate is within the radius, so this stays in [0, 1]. The clamp only
                // guards against rounding.
                float normalizedDistance = Mathf.Clamp01(1f - (distance / _threatRadius));
                // Clamping keeps weights from a custom curve that dips below 0 or rises above 1
                // inside that range.
                float weight = Mathf.Clamp01(_proximityResponseCurve.Evaluate(normalizedDistance));
                if (weight <= WeightEpsilon)
                {
                    continue;
                }

                weightedPositionSum += _nearestPositions[index] * weight;
                aggregateWeight += weight;
            }

            if (aggregateWeight <= WeightEpsilon)
            {
                return Vector2.zero;
            }

            // The sum of several weights can exceed 1, so close groups saturate the influence at
            // 1. The centroid below still divides by the unclamped sum, so it remains a true
            // weighted average.
            float boundedAggregate = Mathf.Clamp01(aggregateWeight);
            if (boundedAggregate <= _minimumAggregateInfluence)
            {
                return Vector2.zero;
            }

            rawThreatInfluence = Mathf.InverseLerp(_minimumAggregateInfluence, 1f, boundedAggregate);
            Vector2 weightedCentroid = weightedPositionSum / aggregateWeight;
            Vector2 awayFromPlayer = weightedCentroid - playerPosition;
            // A centroid within 0.001 units of the Player has no usable direction.
            if (awayFromPlayer.sqrMagnitude <= DirectionEpsilonSqr)
            {
                return Vector2.zero;
            }

            return awayFromPlayer.normalized * rawThreatInfluence;
        }

        /// <summary>
        /// Because the choice of smooth time compares magnitudes only, a change of direction at
        /// equal strength uses the release time. With the defaults, the lead builds in about 0.35 s
        /// and fades in about 0.7 s.
        /// </summary>
        private void UpdateThreatAccumulator(Vector2 targetThreatVector, float unscaledDeltaTime)
        {
            float currentMagnitude = _accumulatedThreatVector.magnitude;
            float targetMagnitude = targetThreatVector.magnitude;
            float smoothTime = targetMagnitude > currentMagnitude
                ? _accumulationTime
                : _releaseTime;

            if (smoothTime <= SmoothTimeEpsilon)
            {
                _accumulatedThreatVector = targetThreatVector;
                _accumulatedThreatVelocity = Vector2.zero;
                return;
            }

            _accumulatedThreatVector = Vector2.SmoothDamp(
                _accumulatedThreatVector,
                targetThreatVector,
                ref _accumulatedThreatVelocity,
                smoothTime,
                float.PositiveInfinity,
                unscaledDeltaTime);

            // Once the vector is within 0.001 units of the target, it snaps and the velocity is
            // zeroed, which stops endless tiny drift.
            if ((_accumulatedThreatVector - targetThreatVector).sqrMagnitude <= AccumulatorEpsilonSqr)
            {
                _accumulatedThreatVector = targetThreatVector;
                _accumulatedThreatVelocity = Vector2.zero;
            }
        }

        private void UpdateThreatInfluence(float targetInfluence, float unscaledDeltaTime)
        {
            // Influence above the current value uses the build-up time; influence at or below it
            // uses the release time.
            targetInfluence = Mathf.Clamp01(targetInfluence);
            float smoothTime = targetInfluence > _currentThreatInfluence
                ? _influenceAccumulationTime
                : _influenceReleaseTime;

            if (smoothTime <= SmoothTimeEpsilon)
            {
                _currentThreatInfluence = targetInfluence;
                _threatInfluenceVelocity = 0f;
                return;
            }

            _currentThreatInfluence = Mathf.SmoothDamp(
                _currentThreatInfluence,
                targetInfluence,
                ref _threatInfluenceVelocity,
                smoothTime,
                float.PositiveInfinity,
                unscaledDeltaTime);
            // The clamp keeps the published value inside [0, 1].
            _currentThreatInfluence = Mathf.Clamp01(_currentThreatInfluence);

            if (Mathf.Abs(_currentThreatInfluence - targetInfluence) <= InfluenceEpsilon)
            {
                _currentThreatInfluence = targetInfluence;
                _threatInfluenceVelocity = 0f;
            }
        }

        /// <summary>
        /// An enemy is skipped if it is null, not initialized, has no simulation frame in the scene
        /// world, is not alive, or lies outside the radius. Positions come from the enemy's
        /// transform, and squared distances avoid a square root for each candidate.
        /// </summary>
        private int CollectNearestThreats(Vector2 playerPosition)
        {
            IReadOnlyList<EnemyRuntime> enemies = _runtimeBindings.Enemies;
            float radiusSqr = _threatRadius * _threatRadius;
            int selectedCount = 0;

            for (int index = 0; index < enemies.Count; index++)
            {
                EnemyRuntime enemy = enemies[index];
                if (enemy == null || !enemy.IsInitialized)
                {
                    continue;
                }

                if (!_sceneWorld.TryGetEnemySimulationFrame(enemy.EntityId, out CreatureSimulationFrame frame) || !frame.IsAlive)
                {
                    continue;
                }

                Vector3 enemyPosition3 = enemy.transform.position;
                Vector2 enemyPosition = new Vector2(enemyPosition3.x, enemyPosition3.y);
                float distanceSqr = (enemyPosition - playerPosition).sqrMagnitude;
                if (distanceSqr > radiusSqr)
                {
                    continue;
                }

                // The returned count never exceeds the buffer length.
                InsertNearestThreat(enemyPosition, distanceSqr, ref selectedCount);
            }

            return selectedCount;
        }

        /// <summary>
        /// This is an insertion sort into a fixed buffer. For example, with capacity 3 holding [1,
        /// 4, 9], a new value of 2 takes the last slot, 4 shifts down, and the buffer becomes [1,
        /// 2, 4]. A candidate no nearer than the current farthest entry is dropped.
        /// </summary>
        private void InsertNearestThreat(Vector2 position, float distanceSqr, ref int selectedCount)
        {
            int capacity = _nearestPositions.Length;
            // With empty buffers, nothing is stored and the count stays at 0.
            if (capacity == 0)
            {
                return;
            }

            int insertIndex;
            if (selectedCount < capacity)
            {
                insertIndex = selectedCount;
                selectedCount++;
            }
            else
            {
                int lastIndex = capacity - 1;
                if (distanceSqr >= _nearestDistanceSqr[lastIndex])
                {
                    return;
                }

                insertIndex = lastIndex;
            }

            // The strict comparison keeps enemies with equal distances in list order.
            while (insertIndex > 0 && distanceSqr < _nearestDistanceSqr[insertIndex - 1])
            {
                _nearestDistanceSqr[insertIndex] = _nearestDistanceSqr[insertIndex - 1];
                _nearestPositions[insertIndex] = _nearestPositions[insertIndex - 1];
                insertIndex--;
            }

            _nearestDistanceSqr[insertIndex] = distanceSqr;
            _nearestPositions[insertIndex] = position;
        }

        private void EnsureCandidateCapacity()
        {
            // Both arrays are replaced together if either length differs. New arrays start zeroed.
            if (_nearestPositions.Length == _maximumThreatCount
                && _nearestDistanceSqr.Length == _maximumThreatCount)
            {
                return;
            }

            _nearestPositions = new Vector2[_maximumThreatCount];
            _nearestDistanceSqr = new float[_maximumThreatCount];
        }

        /// <summary>
        /// Z is copied from the source, so only the XY position is biased.
        /// </summary>
        private void ApplyTrackingPosition()
        {
            Vector3 sourcePosition = _sourceTrackingTarget.position;
            transform.position = new Vector3(
                sourcePosition.x + _currentOffset.x,
                sourcePosition.y + _currentOffset.y,
                sourcePosition.z);
        }

        /// <summary>
        /// The nearest-threat buffers are not touched here because they are refilled every frame.
        /// </summary>
        private void ResetThreatState()
        {
            _accumulatedThreatVector = Vector2.zero;
            _accumulatedThreatVelocity = Vector2.zero;
            _currentThreatInfluence = 0f;
            _threatInfluenceVelocity = 0f;
            _currentOffset = Vector2.zero;
            _offsetVelocity = Vector2.zero;
        }

        /// <summary>
        /// Every key's time and value must be finite before the curve is evaluated into weights.
        /// </summary>
        private void ValidateResponseCurve()
        {
            for (int index = 0; index < _proximityResponseCurve.keys.Length; index++)
            {
                Keyframe keyframe = _proximityResponseCurve.keys[index];
                if (!IsFinite(keyframe.time) || !IsFinite(keyframe.value))
                {
                    throw new InvalidOperationException("Proximity Response Curve содержит неконечный ключ.");
                }
            }
        }

        /// <summary>
        /// NaN fails the comparison by itself, so IsFinite is checked first.
        /// </summary>
        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value <= 0f)
            {
                throw new InvalidOperationException(parameterName + " должен быть конечным и положительным.");
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value < 0f)
            {
                throw new InvalidOperationException(parameterName + " должен быть конечным и неотрицательным.");
            }
        }

        private static bool IsFinite(float value)
        {
            // This returns false for NaN and for both infinities.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
