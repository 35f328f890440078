// Stand-in for UnityEngine.Sprite: an image asset (no pixels): the texture it comes from and its
// rectangle on it; Sprite.Create makes one as an import would.
namespace UnityEngine
{
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }
}
