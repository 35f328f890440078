// Stand-in for UnityEngine.RaycastHit2D: one result of a cast (the stand-in's casts find nothing, so
// results stay default).
namespace UnityEngine
{
    public struct RaycastHit2D
    {
        public Collider2D collider { get; }

        public float distance { get; }

        public Vector2 point { get; }

        public Vector2 normal { get; }

        public Vector2 centroid { get; }
    }
}
