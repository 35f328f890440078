// Stand-in for UnityEngine.EdgeCollider2D: an open line of points in local space, with the optional
// adjacent points the engine uses for smooth contacts at its ends.
namespace UnityEngine
{
    public sealed class EdgeCollider2D : Collider2D
    {
        [SerializeField] private Vector2[] _points = { new Vector2(-0.5f, 0f), new Vector2(0.5f, 0f) };

        public Vector2[] points
        {
            get => (Vector2[])_points.Clone();
            set => _points = (Vector2[])value.Clone();
        }

        public bool useAdjacentStartPoint { get; set; }

        public bool useAdjacentEndPoint { get; set; }

        public Vector2 adjacentStartPoint { get; set; }

        public Vector2 adjacentEndPoint { get; set; }

        public override Bounds bounds => BoundsOfLocalPoints(_points);
    }
}
