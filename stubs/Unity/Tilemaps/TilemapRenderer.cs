// Stand-in for UnityEngine.Tilemaps.TilemapRenderer: draws a tilemap (nothing is drawn here).
namespace UnityEngine.Tilemaps
{
    public sealed class TilemapRenderer : Behaviour
    {
    }
}
