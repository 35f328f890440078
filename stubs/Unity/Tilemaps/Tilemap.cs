// Stand-in for UnityEngine.Tilemaps.Tilemap: a tile layer on its parent Grid. Tiles are not held;
// only the conversion between world positions and cells is.
namespace UnityEngine.Tilemaps
{
    public sealed class Tilemap : Behaviour
    {
        public Vector3Int WorldToCell(Vector3 worldPosition)
        {
            Vector3 cellSize = CellSize;
            Vector3 local = worldPosition - transform.position;
            return new Vector3Int(
                Mathf.FloorToInt(local.x / cellSize.x),
                Mathf.FloorToInt(local.y / cellSize.y),
                0);
        }

        public Vector3 GetCellCenterWorld(Vector3Int position)
        {
            Vector3 cellSize = CellSize;
            return transform.position + new Vector3(
                (position.x + 0.5f) * cellSize.x,
                (position.y + 0.5f) * cellSize.y,
                0f);
        }

        private Vector3 CellSize
        {
            get
            {
                Grid grid = GetComponentInParent<Grid>(true);
                return grid != null ? grid.cellSize : new Vector3(1f, 1f, 0f);
            }
        }
    }
}
