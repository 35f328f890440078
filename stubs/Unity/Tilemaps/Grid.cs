// Stand-in for UnityEngine.Grid: the cell layout its child tilemaps share.
namespace UnityEngine
{
    public sealed class Grid : Behaviour
    {
        [SerializeField] private Vector3 _cellSize = new Vector3(1f, 1f, 0f);

        public Vector3 cellSize => _cellSize;
    }
}
