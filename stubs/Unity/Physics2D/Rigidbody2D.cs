// Stand-in for UnityEngine.Rigidbody2D: a 2D body's settings and state as stored values. Nothing
// integrates velocity or gravity; position and rotation are the transform's.
namespace UnityEngine
{
    public sealed class Rigidbody2D : Component
    {
        [SerializeField] private RigidbodyType2D _bodyType = RigidbodyType2D.Dynamic;
        [SerializeField] private bool _simulated = true;
        [SerializeField] private float _gravityScale = 1f;
        [SerializeField] private float _linearDamping;
        [SerializeField] private RigidbodyConstraints2D _constraints;
        [SerializeField] private CollisionDetectionMode2D _collisionDetectionMode = CollisionDetectionMode2D.Discrete;

        public RigidbodyType2D bodyType => _bodyType;

        public bool simulated
        {
            get => _simulated;
            set => _simulated = value;
        }

        public float gravityScale
        {
            get => _gravityScale;
            set => _gravityScale = value;
        }

        public float linearDamping => _linearDamping;

        public RigidbodyConstraints2D constraints => _constraints;

        public CollisionDetectionMode2D collisionDetectionMode => _collisionDetectionMode;

        public Vector2 linearVelocity { get; set; }

        public float angularVelocity { get; set; }

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        /// <summary>Rotation about Z in degrees.</summary>
        public float rotation
        {
            get => transform.eulerAngles.z;
            set => transform.rotation = Quaternion.Euler(0f, 0f, value);
        }

        /// <summary>Moves at once: there is no physics step to carry the move.</summary>
        public void MovePosition(Vector2 position)
        {
            this.position = position;
        }

        public void MoveRotation(float angle)
        {
            rotation = angle;
        }

        /// <summary>Nothing is simulated, so sleeping and waking change nothing.</summary>
        public void Sleep()
        {
        }

        public void WakeUp()
        {
        }
    }

    public enum RigidbodyType2D
    {
        Dynamic = 0,
        Kinematic = 1,
        Static = 2
    }

    [System.Flags]
    public enum RigidbodyConstraints2D
    {
        FreezePositionX = 1,
        FreezePositionY = 2,
        FreezeRotation = 4
    }

    public enum CollisionDetectionMode2D
    {
        Discrete = 0,
        Continuous = 1
    }
}
