// Stand-in for UnityEngine.Sprite: an image asset (no pixels).
namespace UnityEngine
{
    public class Sprite : Object
    {
    }
}
