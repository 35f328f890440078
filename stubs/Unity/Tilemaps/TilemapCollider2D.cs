// Stand-in for UnityEngine.Tilemaps.TilemapCollider2D: the collider made from a tilemap's tiles (the
// stand-in tilemap holds none, so it has no extent).
namespace UnityEngine.Tilemaps
{
    public sealed class TilemapCollider2D : Collider2D
    {
    }
}
