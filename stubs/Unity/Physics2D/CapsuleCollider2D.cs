// Stand-in for UnityEngine.CapsuleCollider2D: a capsule by size and direction.
namespace UnityEngine
{
    public sealed class CapsuleCollider2D : Collider2D
    {
        [SerializeField] private Vector2 _size = new Vector2(0.5f, 1f);
        [SerializeField] private CapsuleDirection2D _direction = CapsuleDirection2D.Vertical;

        public Vector2 size
        {
            get => _size;
            set => _size = value;
        }

        public CapsuleDirection2D direction
        {
            get => _direction;
            set => _direction = value;
        }

        protected override Vector2 LocalSize => _size;
    }
}
