// Stand-in for UnityEngine.Sprite: an image asset (no pixels) with its local bounds; the stand-in lets a
// host set the bounds (a unit square by default).
namespace UnityEngine
{
    public class Sprite : Object
    {
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f));
    }
}
