// Stand-in for UnityEngine.CompositeCollider2D: merges the colliders attached to its body. Without a
// geometry engine each Merge source gives one four-point path (its bounds box); bounds enclose them.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class CompositeCollider2D : Collider2D
    {
        [SerializeField] private GeometryType _geometryType = GeometryType.Outlines;
        [SerializeField] private GenerationType _generationType = GenerationType.Synchronous;

        public enum GeometryType
        {
            Outlines = 0,
            Polygons = 1
        }

        public enum GenerationType
        {
            Synchronous = 0
        }

        public GeometryType geometryType => _geometryType;

        public GenerationType generationType => _generationType;

        public override bool compositeCapable => false;

        public int pathCount => MergedSourceBounds().Count;

        public int pointCount => pathCount * 4;

        public override Bounds bounds
        {
            get
            {
                List<Bounds> sources = MergedSourceBounds();
                if (sources.Count == 0)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }

                Vector3 min = sources[0].min;
                Vector3 max = sources[0].max;
                foreach (Bounds source in sources)
                {
                    min = new Vector3(Mathf.Min(min.x, source.min.x), Mathf.Min(min.y, source.min.y), Mathf.Min(min.z, source.min.z));
                    max = new Vector3(Mathf.Max(max.x, source.max.x), Mathf.Max(max.y, source.max.y), Mathf.Max(max.z, source.max.z));
                }

                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        private List<Bounds> MergedSourceBounds()
        {
            var result = new List<Bounds>();
            Rigidbody2D body = attachedRigidbody;
            if (body == null)
            {
                return result;
            }

            foreach (Collider2D source in body.GetComponentsInChildren<Collider2D>(true))
            {
                if (source == this)
                {
                    continue;
                }

                Bounds sourceBounds = source.bounds;
                // Only Merge sources count, so a Difference source cuts nothing out, and
                // overlapping sources stay separate paths where Unity would join them into one
                // outline.
                if (source.enabled && source.gameObject.activeInHierarchy &&
                    source.compositeOperation == CompositeOperation.Merge && source.attachedRigidbody == body &&
                    sourceBounds.size.x > 0f && sourceBounds.size.y > 0f)
                {
                    result.Add(sourceBounds);
                }
            }

            return result;
        }
    }
}
