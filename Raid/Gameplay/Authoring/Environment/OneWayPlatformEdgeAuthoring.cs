/*
 * Keeps an EdgeCollider2D as a single two-point edge built from an authored surface segment.
 * Either end can be lengthened to run under adjoining solid geometry, and adjacent points extend
 * the line so Unity computes the normals at the ends. Overlap and adjacent distances are authored
 * in world units and divided by the transform's scale along the segment to get collider-local
 * lengths. Reset captures the segment from the collider's current points and rebuilds it, and
 * OnValidate rebuilds after inspector edits. The component also runs in edit mode, so Update
 * compares the current scale with the one cached at the last rebuild and rebuilds only when it has
 * changed.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Raid.Gameplay.Authoring.Environment
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(EdgeCollider2D))]
    public sealed class OneWayPlatformEdgeAuthoring : MonoBehaviour
    {
        /// <summary>
        /// Segments whose squared length is at or below this are treated as degenerate and leave
        /// the collider untouched.
        /// </summary>
        const float MinimumSegmentSqrMagnitude = 0.000001f;
        const float MinimumWorldScale = 0.000001f;

        [SerializeField]
        EdgeCollider2D _edgeCollider;

        [Header("Surface")]
        [SerializeField]
        Vector2 _surfaceStart = new Vector2(-0.5f, 0f);

        [SerializeField]
        Vector2 _surfaceEnd = new Vector2(0.5f, 0f);

        [SerializeField]
        [Min(0f)]
        [FormerlySerializedAs("_solidOverlap")]
        float _startSolidOverlap = 1f;

        [SerializeField]
        [Min(0f)]
        float _endSolidOverlap = 1f;

        [Header("Solid Connections")]
        [SerializeField]
        bool _extendStartUnderSolid;

        [SerializeField]
        bool _extendEndUnderSolid;

        [Header("Endpoint Normals")]
        [SerializeField]
        [Min(0f)]
        float _adjacentExtension = 0.5f;

        /// <summary>
        /// Scale used by the last rebuild; NaN means none is cached, and since Mathf.Approximately
        /// returns false against NaN, the next Update then always rebuilds.
        /// </summary>
        float _lastWorldUnitsPerLocalUnit = float.NaN;

        void Reset()
        {
            _edgeCollider = GetComponent<EdgeCollider2D>();
            CaptureSurfaceFromCollider();
            ApplyColliderGeometry();
        }

        void OnEnable()
        {
            CacheCurrentScale();
        }

        void OnValidate()
        {
            if (_edgeCollider == null)
            {
                _edgeCollider = GetComponent<EdgeCollider2D>();
            }

            ApplyColliderGeometry();
        }

        void Update()
        {
            RefreshForTransformScaleChange();
        }

        void CaptureSurfaceFromCollider()
        {
            if (_edgeCollider == null)
            {
                return;
            }

            Vector2[] points = _edgeCollider.points;
            if (points == null || points.Length < 2)
            {
                return;
            }

            _surfaceStart = points[0];
            // Only the first and last points are kept, so a collider with more than two points
            // becomes one straight segment on the next rebuild.
            _surfaceEnd = points[points.Length - 1];
        }

        void ApplyColliderGeometry()
        {
            if (_edgeCollider == null)
            {
                return;
            }

            Vector2 surfaceDelta = _surfaceEnd - _surfaceStart;
            if (surfaceDelta.sqrMagnitude <= MinimumSegmentSqrMagnitude)
            {
                return;
            }

            Vector2 surfaceDirection = surfaceDelta.normalized;
            float worldUnitsPerLocalUnit =
                GetWorldUnitsPerLocalUnit(surfaceDirection);

            // Stored before the near-zero check so a collapsed scale is remembered and Update does
            // not retry the rebuild each frame while it stays collapsed.
            _lastWorldUnitsPerLocalUnit = worldUnitsPerLocalUnit;

            if (worldUnitsPerLocalUnit <= MinimumWorldScale)
            {
                return;
            }

            // Example: with the surface along local x and a world x scale of 2,
            // worldUnitsPerLocalUnit is 2, so a 1-unit world overlap becomes 0.5 local units and,
            // when extended, a start of (-0.5, 0) moves to (-1, 0).
            float startSolidOverlapInLocalUnits =
                ConvertWorldDistanceToLocal(
                    Mathf.Max(0f, _startSolidOverlap),
                    worldUnitsPerLocalUnit
                );
            float endSolidOverlapInLocalUnits =
                ConvertWorldDistanceToLocal(
                    Mathf.Max(0f, _endSolidOverlap),
                    worldUnitsPerLocalUnit
                );

            Vector2 physicalStart = _extendStartUnderSolid
                ? _surfaceStart - surfaceDirection * startSolidOverlapInLocalUnits
                : _surfaceStart;

            Vector2 physicalEnd = _extendEndUnderSolid
                ? _surfaceEnd + surfaceDirection * endSolidOverlapInLocalUnits
                : _surfaceEnd;

            // Assigns a fresh two-element array, replacing any extra points the collider had.
            _edgeCollider.points = new[] { physicalStart, physicalEnd };

            ApplyAdjacentPoints(
                physicalStart,
                physicalEnd,
                surfaceDirection,
                worldUnitsPerLocalUnit
            );
        }

        void ApplyAdjacentPoints(
            Vector2 physicalStart,
            Vector2 physicalEnd,
            Vector2 direction,
            float worldUnitsPerLocalUnit)
        {
            // Negative values are clamped to zero, and zero turns the adjacent points off at both
            // ends.
            float adjacentExtension = Mathf.Max(0f, _adjacentExtension);
            bool useAdjacentPoints =
                adjacentExtension > 0f;

            _edgeCollider.useAdjacentStartPoint = useAdjacentPoints;
            _edgeCollider.useAdjacentEndPoint = useAdjacentPoints;

            if (!useAdjacentPoints)
            {
                return;
            }

            float adjacentExtensionInLocalUnits =
                ConvertWorldDistanceToLocal(
                    adjacentExtension,
                    worldUnitsPerLocalUnit
                );

            // The adjacent points lie on the same line beyond the physical ends, so the normals at
            // the edge ends are computed as if the surface continued straight.
            _edgeCollider.adjacentStartPoint =
                physicalStart - direction * adjacentExtensionInLocalUnits;

            _edgeCollider.adjacentEndPoint =
                physicalEnd + direction * adjacentExtensionInLocalUnits;
        }

        void RefreshForTransformScaleChange()
        {
            if (_edgeCollider == null)
            {
                return;
            }

            Vector2 surfaceDelta = _surfaceEnd - _surfaceStart;
            if (surfaceDelta.sqrMagnitude <= MinimumSegmentSqrMagnitude)
            {
                return;
            }

            float worldUnitsPerLocalUnit =
                GetWorldUnitsPerLocalUnit(surfaceDelta.normalized);

            // Rebuilds only on a real scale change along the segment; moving or rotating the
            // object in ways that keep this length leaves the collider alone.
            if (Mathf.Approximately(
                worldUnitsPerLocalUnit,
                _lastWorldUnitsPerLocalUnit
            ))
            {
                return;
            }

            ApplyColliderGeometry();
        }

        void CacheCurrentScale()
        {
            Vector2 surfaceDelta = _surfaceEnd - _surfaceStart;
            if (surfaceDelta.sqrMagnitude <= MinimumSegmentSqrMagnitude)
            {
                _lastWorldUnitsPerLocalUnit = float.NaN;
                return;
            }

            _lastWorldUnitsPerLocalUnit =
                GetWorldUnitsPerLocalUnit(surfaceDelta.normalized);
        }

        /// <summary>
        /// The unit local direction is transformed into world space, and its length is how many
        /// world units one local unit along the segment spans, so any non-uniform scale is taken
        /// into account.
        /// </summary>
        float GetWorldUnitsPerLocalUnit(Vector2 localDirection)
        {
            Vector3 worldDirection = transform.TransformVector(
                new Vector3(localDirection.x, localDirection.y, 0f)
            );

            return worldDirection.magnitude;
        }

        static float ConvertWorldDistanceToLocal(
            float worldDistance,
            float worldUnitsPerLocalUnit)
        {
            return worldDistance / worldUnitsPerLocalUnit;
        }
    }
}
