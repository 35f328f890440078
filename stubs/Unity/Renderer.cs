// Stand-in for UnityEngine.Renderer, SpriteRenderer, LineRenderer and TrailRenderer: components that
// keep what they would draw as far as the game reads it back (no renderer; line points are not kept).
// What is read back is serialized, so Instantiate copies it like the engine.
namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool _enabled = true;
        [SerializeField] private Material _sharedMaterial;
        [SerializeField] private int _sortingLayerID;
        [SerializeField] private int _sortingOrder;

        public bool enabled { get => _enabled; set => _enabled = value; }

        public Material sharedMaterial { get => _sharedMaterial; set => _sharedMaterial = value; }

        public int sortingLayerID { get => _sortingLayerID; set => _sortingLayerID = value; }

        public int sortingOrder { get => _sortingOrder; set => _sortingOrder = value; }

        /// <summary>The stand-in keeps no per-renderer values: the block is left as it is.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
        }

        /// <summary>
        /// The block is ignored here, while Unity applies it to this renderer.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
        }
    }

    public enum SpriteDrawMode
    {
        Simple = 0
    }

    public enum SpriteTileMode
    {
        Continuous = 0
    }

    public enum SpriteMaskInteraction
    {
        None = 0
    }

    public enum SpriteSortPoint
    {
        Center = 0
    }

    public class SpriteRenderer : Renderer
    {
        [SerializeField] private Sprite _sprite;
        [SerializeField] private Color _color = Color.white;
        [SerializeField] private bool _flipX;
        [SerializeField] private bool _flipY;
        [SerializeField] private SpriteDrawMode _drawMode;
        [SerializeField] private Vector2 _size = Vector2.one;
        [SerializeField] private SpriteTileMode _tileMode;
        [SerializeField] private float _adaptiveModeThreshold = 0.5f;
        [SerializeField] private SpriteMaskInteraction _maskInteraction;
        [SerializeField] private SpriteSortPoint _spriteSortPoint;

        public Sprite sprite { get => _sprite; set => _sprite = value; }

        public Color color { get => _color; set => _color = value; }

        public bool flipX { get => _flipX; set => _flipX = value; }

        public bool flipY { get => _flipY; set => _flipY = value; }

        public SpriteDrawMode drawMode { get => _drawMode; set => _drawMode = value; }

        public Vector2 size { get => _size; set => _size = value; }

        public SpriteTileMode tileMode { get => _tileMode; set => _tileMode = value; }

        public float adaptiveModeThreshold { get => _adaptiveModeThreshold; set => _adaptiveModeThreshold = value; }

        public SpriteMaskInteraction maskInteraction { get => _maskInteraction; set => _maskInteraction = value; }

        public SpriteSortPoint spriteSortPoint { get => _spriteSortPoint; set => _spriteSortPoint = value; }
    }

    public enum LineTextureMode
    {
        Stretch = 0
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] private Color _startColor = Color.white;
        [SerializeField] private Color _endColor = Color.white;

        public int positionCount { get; set; }

        /// <summary>
        /// Starts false here, while a LineRenderer added in Unity uses world space by default.
        /// </summary>
        public bool useWorldSpace { get; set; }

        public bool loop { get; set; }

        public float startWidth { get; set; }

        public float endWidth { get; set; }

        public Color startColor { get => _startColor; set => _startColor = value; }

        public Color endColor { get => _endColor; set => _endColor = value; }

        public int numCornerVertices { get; set; }

        public int numCapVertices { get; set; }

        public LineTextureMode textureMode { get; set; }

        public void SetPosition(int index, Vector3 position)
        {
        }

        public void SetPositions(Vector3[] positions)
        {
        }
    }

    public class TrailRenderer : Renderer
    {
        /// <summary>
        /// Starts false here, while a TrailRenderer added in Unity emits by default.
        /// </summary>
        public bool emitting { get; set; }

        /// <summary>Drops the trail's points (the stand-in keeps none).</summary>
        public void Clear()
        {
        }
    }
}
