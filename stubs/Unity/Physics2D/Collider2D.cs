// Stand-in for UnityEngine.Collider2D: the base of the 2D colliders. Shape values are stored; bounds
// are the shape's box placed by the transform (position and scale, rotation ignored); there are no
// contacts without a physics engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        [SerializeField] private bool _isTrigger;
        [SerializeField] private Vector2 _offset;
        [SerializeField] private bool _usedByEffector;
        [SerializeField] private CompositeOperation _compositeOperation;
        [SerializeField] private int _compositeOrder;

        private readonly HashSet<Collider2D> _ignoredColliders = new HashSet<Collider2D>();

        public enum CompositeOperation
        {
            None = 0,
            Merge = 1,
            Difference = 3
        }

        public bool isTrigger
        {
            get => _isTrigger;
            set => _isTrigger = value;
        }

        public Vector2 offset
        {
            get => _offset;
            set => _offset = value;
        }

        public bool usedByEffector => _usedByEffector;

        public CompositeOperation compositeOperation => _compositeOperation;

        public int compositeOrder => _compositeOrder;

        public virtual bool compositeCapable => true;

        /// <summary>The body on this object or its nearest parent, as the engine attaches colliders.</summary>
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>(true);

        public virtual Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                Vector2 localSize = LocalSize;
                Vector3 center = transform.position + new Vector3(_offset.x * scale.x, _offset.y * scale.y, 0f);
                return new Bounds(center, new Vector3(Mathf.Abs(localSize.x * scale.x), Mathf.Abs(localSize.y * scale.y), 0f));
            }
        }

        /// <summary>Size of the shape's box in local units, around the offset.</summary>
        protected virtual Vector2 LocalSize => Vector2.zero;

        /// <summary>World box around shape points given in local units (offset applied).</summary>
        protected Bounds BoundsOfLocalPoints(IEnumerable<Vector2> points)
        {
            Vector3 scale = transform.lossyScale;
            Vector3 origin = transform.position + new Vector3(_offset.x * scale.x, _offset.y * scale.y, 0f);
            var hasPoint = false;
            Vector2 min = default;
            Vector2 max = default;
            foreach (Vector2 point in points)
            {
                var world = new Vector2(origin.x + point.x * scale.x, origin.y + point.y * scale.y);
                min = hasPoint ? new Vector2(Mathf.Min(min.x, world.x), Mathf.Min(min.y, world.y)) : world;
                max = hasPoint ? new Vector2(Mathf.Max(max.x, world.x), Mathf.Max(max.y, world.y)) : world;
                hasPoint = true;
            }

            return hasPoint
                ? new Bounds(new Vector3((min.x + max.x) * 0.5f, (min.y + max.y) * 0.5f, origin.z), (Vector3)(max - min))
                : new Bounds(origin, Vector3.zero);
        }

        /// <summary>
        /// The point is clamped into the bounds box, so near a circle or a slanted shape it can lie
        /// off the shape, unlike Unity, which gives the nearest point on the shape itself.
        /// </summary>
        public Vector2 ClosestPoint(Vector2 position)
        {
            Bounds box = bounds;
            Vector3 min = box.min;
            Vector3 max = box.max;
            return new Vector2(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y));
        }

        public int GetContacts(ContactFilter2D contactFilter, List<ContactPoint2D> contacts)
        {
            contacts.Clear();
            return 0;
        }

        internal void SetIgnored(Collider2D other, bool ignore)
        {
            if (ignore)
            {
                _ignoredColliders.Add(other);
            }
            else
            {
                _ignoredColliders.Remove(other);
            }
        }

        internal bool IsIgnored(Collider2D other)
        {
            return _ignoredColliders.Contains(other);
        }
    }
}
