// Stand-in for UnityEngine.CircleCollider2D: a circle (its radius is serialized, read by bounds only).
namespace UnityEngine
{
    public sealed class CircleCollider2D : Collider2D
    {
        [SerializeField] private float _radius = 0.5f;

        protected override Vector2 LocalSize => new Vector2(_radius * 2f, _radius * 2f);
    }
}
