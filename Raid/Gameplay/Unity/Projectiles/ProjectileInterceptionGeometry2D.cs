/*
 * Tests whether projectile capsules overlap an axis-aligned box or another capsule in 2D, using
 * Unity vectors. Each capsule is reduced to its inner segment, the line joining the centers of its
 * two end caps, so an overlap test becomes a distance test: the squared distance from that segment
 * to the other shape is compared with the squared radius, or with the squared sum of the radii.
 * Segment distances first look for an actual crossing and return zero, and otherwise take a
 * minimum over endpoint distances. Both public entry points validate every size and angle before
 * any geometry and throw ArgumentOutOfRangeException on bad input.
 */
using System;
using Raid.Core.Space;
using UnityEngine;

namespace Raid.Gameplay.Unity.Projectiles
{
    internal static class ProjectileInterceptionGeometry2D
    {
        /// <summary>
        /// Tolerance used as the zero threshold for cross products and for degenerate squared
        /// segment lengths, and as slack on the bounds in IsPointOnSegment.
        /// </summary>
        private const float IntersectionEpsilon = 0.000001f;

        /// <summary>
        /// Capsule length is measured tip to tip including both caps, so it must be at least twice
        /// the radius. The angle is in degrees, measured from +X toward +Y. Box width and height
        /// are full sizes centered on boxCenter. Touching counts as intersecting because the final
        /// comparison is inclusive.
        /// </summary>
        public static bool IntersectsCapsuleWithAxisAlignedBox(
            WorldPosition2D capsuleCenter,
            float capsuleLength,
            float capsuleRadius,
            float capsuleAngleDegrees,
            WorldPosition2D boxCenter,
            float boxWidth,
            float boxHeight)
        {
            EnsurePositiveFinite(capsuleLength, nameof(capsuleLength));
            EnsurePositiveFinite(capsuleRadius, nameof(capsuleRadius));
            EnsurePositiveFinite(boxWidth, nameof(boxWidth));
            EnsurePositiveFinite(boxHeight, nameof(boxHeight));
            EnsureFinite(capsuleAngleDegrees, nameof(capsuleAngleDegrees));

            // Example: length 3 and radius 0.5 give a diameter of 1 and a half segment of 1, so
            // the segment runs one unit either side of the center along direction. A length
            // exactly equal to the diameter collapses the segment to a point, and the test becomes
            // circle against box.
            var diameter = capsuleRadius * 2f;
            if (capsuleLength < diameter)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(capsuleLength),
                    capsuleLength,
                    "Длина capsule не может быть меньше диаметра.");
            }

            var angleRadians = capsuleAngleDegrees * Mathf.Deg2Rad;
            var direction = new Vector2(Mathf.Cos(angleRadians), Mathf.Sin(angleRadians));
            var halfSegmentLength = (capsuleLength - diameter) * 0.5f;
            var center = new Vector2(capsuleCenter.X, capsuleCenter.Y);
            var segmentStart = center - direction * halfSegmentLength;
            var segmentEnd = center + direction * halfSegmentLength;

            var halfExtents = new Vector2(boxWidth * 0.5f, boxHeight * 0.5f);
            var boxCenterPoint = new Vector2(boxCenter.X, boxCenter.Y);
            var boxMin = boxCenterPoint - halfExtents;
            var boxMax = boxCenterPoint + halfExtents;
            var distanceSquared = DistanceSegmentToBoxSquared(segmentStart, segmentEnd, boxMin, boxMax);

            // Comparing squares avoids a square root; for example, radius 0.5 accepts any squared
            // segment-to-box distance up to 0.25.
            return distanceSquared <= capsuleRadius * capsuleRadius;
        }

        /// <summary>
        /// Returns zero when the segment enters or touches the box. Otherwise the closest pair
        /// between the segment and any box edge lies at an endpoint of one of them. Checking both
        /// segment endpoints against the whole box, and the four corners against the segment,
        /// therefore covers every case.
        /// </summary>
        private static float DistanceSegmentToBoxSquared(
            Vector2 segmentStart,
            Vector2 segmentEnd,
            Vector2 boxMin,
            Vector2 boxMax)
        {
            // An endpoint inside the box means overlap even when no edge is crossed, as when the
            // whole segment lies inside.
            if (IsPointInsideBox(segmentStart, boxMin, boxMax) || IsPointInsideBox(segmentEnd, boxMin, boxMax))
            {
                return 0f;
            }

            var bottomLeft = new Vector2(boxMin.x, boxMin.y);
            var bottomRight = new Vector2(boxMax.x, boxMin.y);
            var topRight = new Vector2(boxMax.x, boxMax.y);
            var topLeft = new Vector2(boxMin.x, boxMax.y);

            // Any crossing or touch of one of the four edges, taken in turn around the rectangle,
            // gives distance zero.
            if (SegmentsIntersect(segmentStart, segmentEnd, bottomLeft, bottomRight) ||
                SegmentsIntersect(segmentStart, segmentEnd, bottomRight, topRight) ||
                SegmentsIntersect(segmentStart, segmentEnd, topRight, topLeft) ||
                SegmentsIntersect(segmentStart, segmentEnd, topLeft, bottomLeft))
            {
                return 0f;
            }

            var result = DistancePointToBoxSquared(segmentStart, boxMin, boxMax);
            result = Mathf.Min(result, DistancePointToBoxSquared(segmentEnd, boxMin, boxMax));
            result = Mathf.Min(result, DistancePointToSegmentSquared(bottomLeft, segmentStart, segmentEnd));
            result = Mathf.Min(result, DistancePointToSegmentSquared(bottomRight, segmentStart, segmentEnd));
            result = Mathf.Min(result, DistancePointToSegmentSquared(topRight, segmentStart, segmentEnd));
            result = Mathf.Min(result, DistancePointToSegmentSquared(topLeft, segmentStart, segmentEnd));

            return result;
        }

        /// <summary>
        /// Per axis, the gap is zero while the point lies within the box's range, and otherwise
        /// equals the distance to the nearer face. Example: for box (0,0)–(2,1) and point (3,−1),
        /// dx = max(−3, 0, 1) = 1 and dy = max(1, 0, −2) = 1, so the result is 2.
        /// </summary>
        private static float DistancePointToBoxSquared(Vector2 point, Vector2 boxMin, Vector2 boxMax)
        {
            var dx = Mathf.Max(boxMin.x - point.x, 0f, point.x - boxMax.x);
            var dy = Mathf.Max(boxMin.y - point.y, 0f, point.y - boxMax.y);

            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Both capsules follow the same length, radius and angle rules as in the box test. They
        /// overlap when their inner segments are no farther apart than the sum of the radii, and
        /// touching counts. Inputs are checked first capsule then second, and the first failure
        /// throws.
        /// </summary>
        public static bool IntersectsCapsules(
            WorldPosition2D firstCenter,
            float firstLength,
            float firstRadius,
            float firstAngleDegrees,
            WorldPosition2D secondCenter,
            float secondLength,
            float secondRadius,
            float secondAngleDegrees)
        {
            EnsurePositiveFinite(firstLength, nameof(firstLength));
            EnsurePositiveFinite(firstRadius, nameof(firstRadius));
            EnsureFinite(firstAngleDegrees, nameof(firstAngleDegrees));
            EnsurePositiveFinite(secondLength, nameof(secondLength));
            EnsurePositiveFinite(secondRadius, nameof(secondRadius));
            EnsureFinite(secondAngleDegrees, nameof(secondAngleDegrees));

            var firstDiameter = firstRadius * 2f;
            if (firstLength < firstDiameter)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(firstLength),
                    firstLength,
                    "Длина первой capsule не может быть меньше диаметра.");
            }

            var secondDiameter = secondRadius * 2f;
            if (secondLength < secondDiameter)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(secondLength),
                    secondLength,
                    "Длина второй capsule не может быть меньше диаметра.");
            }

            ResolveCapsuleSegment(firstCenter, firstLength, firstRadius, firstAngleDegrees, out var firstSegmentStart, out var firstSegmentEnd);
            ResolveCapsuleSegment(secondCenter, secondLength, secondRadius, secondAngleDegrees, out var secondSegmentStart, out var secondSegmentEnd);
            var distanceSquared = DistanceSegmentToSegmentSquared(firstSegmentStart, firstSegmentEnd, secondSegmentStart, secondSegmentEnd);
            // Example: radii 0.5 and 0.25 give 0.75, so the squared segment distance must not
            // exceed 0.5625.
            var combinedRadius = firstRadius + secondRadius;

            return distanceSquared <= combinedRadius * combinedRadius;
        }

        /// <summary>
        /// Projects the point onto the segment's line and clamps the parameter to 0..1 so the
        /// nearest point stays on the segment. Example: for segment (0,0)–(2,0) and point (3,1), t
        /// = 6/4 = 1.5, clamped to 1, giving nearest point (2,0) and result 2. A segment whose
        /// squared length is within the tolerance is treated as the point at its start.
        /// </summary>
        private static float DistancePointToSegmentSquared(Vector2 point, Vector2 segmentStart, Vector2 segmentEnd)
        {
            var segment = segmentEnd - segmentStart;
            var segmentLengthSquared = segment.sqrMagnitude;
            if (segmentLengthSquared <= IntersectionEpsilon)
            {
                return (point - segmentStart).sqrMagnitude;
            }

            var projection = Vector2.Dot(point - segmentStart, segment) / segmentLengthSquared;
            projection = Mathf.Clamp01(projection);
            var closestPoint = segmentStart + segment * projection;
            return (point - closestPoint).sqrMagnitude;
        }

        /// <summary>
        /// Orientation test: o1 and o2 tell on which side of the first segment's line each end of
        /// the second lies, and o3 and o4 do the reverse. A proper crossing needs both pairs on
        /// strictly opposite sides. Failing that, a near-zero orientation marks a collinear
        /// endpoint, and the bounds check decides whether it lies on the other segment; this
        /// catches touching and overlapping collinear cases.
        /// </summary>
        private static bool SegmentsIntersect(
            Vector2 firstStart,
            Vector2 firstEnd,
            Vector2 secondStart,
            Vector2 secondEnd)
        {
            var o1 = Cross(firstEnd - firstStart, secondStart - firstStart);
            var o2 = Cross(firstEnd - firstStart, secondEnd - firstStart);
            var o3 = Cross(secondEnd - secondStart, firstStart - secondStart);
            var o4 = Cross(secondEnd - secondStart, firstEnd - secondStart);

            if (HasOppositeSigns(o1, o2) && HasOppositeSigns(o3, o4))
            {
                return true;
            }

            return (Mathf.Abs(o1) <= IntersectionEpsilon && IsPointOnSegment(secondStart, firstStart, firstEnd))
                || (Mathf.Abs(o2) <= IntersectionEpsilon && IsPointOnSegment(secondEnd, firstStart, firstEnd))
                || (Mathf.Abs(o3) <= IntersectionEpsilon && IsPointOnSegment(firstStart, secondStart, secondEnd))
                || (Mathf.Abs(o4) <= IntersectionEpsilon && IsPointOnSegment(firstEnd, secondStart, secondEnd));
        }

        /// <summary>
        /// Checks only the segment's axis-aligned bounds, widened by the tolerance. It therefore
        /// means "on the segment" only for a point already known to be collinear, which
        /// SegmentsIntersect establishes before calling it.
        /// </summary>
        private static bool IsPointOnSegment(Vector2 point, Vector2 segmentStart, Vector2 segmentEnd)
        {
            return point.x >= Mathf.Min(segmentStart.x, segmentEnd.x) - IntersectionEpsilon
                && point.x <= Mathf.Max(segmentStart.x, segmentEnd.x) + IntersectionEpsilon
                && point.y >= Mathf.Min(segmentStart.y, segmentEnd.y) - IntersectionEpsilon
                && point.y <= Mathf.Max(segmentStart.y, segmentEnd.y) + IntersectionEpsilon;
        }

        /// <summary>
        /// Bounds are inclusive, so a point on an edge counts as inside.
        /// </summary>
        private static bool IsPointInsideBox(Vector2 point, Vector2 boxMin, Vector2 boxMax)
        {
            return point.x >= boxMin.x
                && point.x <= boxMax.x
                && point.y >= boxMin.y
                && point.y <= boxMax.y;
        }

        /// <summary>
        /// Uses the same construction as the box test: the segment is centered on the capsule
        /// center along the angle, with half length (length − 2·radius)/2.
        /// </summary>
        private static void ResolveCapsuleSegment(
            WorldPosition2D center,
            float length,
            float radius,
            float angleDegrees,
            out Vector2 segmentStart,
            out Vector2 segmentEnd)
        {
            var angleRadians = angleDegrees * Mathf.Deg2Rad;
            var direction = new Vector2(Mathf.Cos(angleRadians), Mathf.Sin(angleRadians));
            var halfSegmentLength = (length - radius * 2f) * 0.5f;
            var centerPoint = new Vector2(center.X, center.Y);
            segmentStart = centerPoint - direction * halfSegmentLength;
            segmentEnd = centerPoint + direction * halfSegmentLength;
        }

        /// <summary>
        /// Zero when the segments cross or touch. Otherwise the minimum distance between two
        /// non-crossing segments is reached at an endpoint of one of them, so the four
        /// endpoint-to-segment distances suffice.
        /// </summary>
        private static float DistanceSegmentToSegmentSquared(
            Vector2 firstStart,
            Vector2 firstEnd,
            Vector2 secondStart,
            Vector2 secondEnd)
        {
            if (SegmentsIntersect(firstStart, firstEnd, secondStart, secondEnd))
            {
                return 0f;
            }

            var result = DistancePointToSegmentSquared(firstStart, secondStart, secondEnd);
            result = Mathf.Min(result, DistancePointToSegmentSquared(firstEnd, secondStart, secondEnd));
            result = Mathf.Min(result, DistancePointToSegmentSquared(secondStart, firstStart, firstEnd));
            result = Mathf.Min(result, DistancePointToSegmentSquared(secondEnd, firstStart, firstEnd));

            return result;
        }

        /// <summary>
        /// Values within the tolerance of zero count as neither sign, so a collinear endpoint never
        /// produces a proper crossing and is left to the collinear checks.
        /// </summary>
        private static bool HasOppositeSigns(float first, float second)
        {
            return first > IntersectionEpsilon && second < -IntersectionEpsilon
                || first < -IntersectionEpsilon && second > IntersectionEpsilon;
        }

        /// <summary>
        /// 2D cross product: positive when second lies counterclockwise of first, negative when
        /// clockwise, and zero when they are parallel.
        /// </summary>
        private static float Cross(Vector2 first, Vector2 second)
        {
            return first.x * second.y - first.y * second.x;
        }

        /// <summary>
        /// Rejects NaN, both infinities, zero and negatives.
        /// </summary>
        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value <= 0f)
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и положительным.");
            }
        }

        private static void EnsureFinite(float value, string parameterName)
        {
            if (!IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
