// Stand-in for UnityEngine.Sprite: an image asset (no pixels): the texture it comes from and its
// rectangle on it; Sprite.Create makes one as an import would. Its local bounds are a unit square.
namespace UnityEngine
{
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public Bounds bounds { get; } = new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }
}
