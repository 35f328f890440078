// Stand-in for UnityEngine.EdgeCollider2D: an open line of points in local space, with the optional
// adjacent points the engine uses for smooth contacts at its ends.
namespace UnityEngine
{
    public sealed class EdgeCollider2D : Collider2D
    {
        [SerializeField] private Vector2[] _points = { new Vector2(-0.5f, 0f), new Vector2(0.5f, 0f) };
        [SerializeField] private bool _useAdjacentStartPoint;
        [SerializeField] private bool _useAdjacentEndPoint;
        [SerializeField] private Vector2 _adjacentStartPoint;
        [SerializeField] private Vector2 _adjacentEndPoint;

        public Vector2[] points
        {
            get => (Vector2[])_points.Clone();
            set => _points = (Vector2[])value.Clone();
        }

        public bool useAdjacentStartPoint
        {
            get => _useAdjacentStartPoint;
            set => _useAdjacentStartPoint = value;
        }

        public bool useAdjacentEndPoint
        {
            get => _useAdjacentEndPoint;
            set => _useAdjacentEndPoint = value;
        }

        public Vector2 adjacentStartPoint
        {
            get => _adjacentStartPoint;
            set => _adjacentStartPoint = value;
        }

        public Vector2 adjacentEndPoint
        {
            get => _adjacentEndPoint;
            set => _adjacentEndPoint = value;
        }

        public override Bounds bounds => BoundsOfLocalPoints(_points);
    }
}
