// Stand-in for UnityEngine.PolygonCollider2D: polygon paths in local space.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class PolygonCollider2D : Collider2D
    {
        [SerializeField] private List<Vector2[]> _paths = new List<Vector2[]>();

        public int pathCount
        {
            get => _paths.Count;
            set
            {
                while (_paths.Count < value)
                {
                    _paths.Add(Array.Empty<Vector2>());
                }

                if (_paths.Count > value)
                {
                    _paths.RemoveRange(value, _paths.Count - value);
                }
            }
        }

        public Vector2[] GetPath(int index)
        {
            return (Vector2[])_paths[index].Clone();
        }

        public void SetPath(int index, Vector2[] points)
        {
            _paths[index] = (Vector2[])points.Clone();
        }

        public override Bounds bounds => BoundsOfLocalPoints(_paths.SelectMany(path => path));
    }
}
