// Stand-in for UnityEngine.ContactPoint2D: one contact between two colliders (none arise without a
// physics engine).
namespace UnityEngine
{
    public struct ContactPoint2D
    {
        public Collider2D collider { get; }

        public Collider2D otherCollider { get; }

        public Vector2 point { get; }

        public Vector2 normal { get; }

        public bool enabled { get; }
    }
}
