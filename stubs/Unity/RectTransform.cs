// Stand-in for UnityEngine.RectTransform: a rectangle's size. In the stand-in it is a component beside
// the object's Transform rather than taking its place.
namespace UnityEngine
{
    public sealed class RectTransform : Component
    {
        public Vector2 sizeDelta { get; set; }
    }
}
