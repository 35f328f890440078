// Stand-in for UnityEngine.Renderer, SpriteRenderer, LineRenderer and TrailRenderer: components that
// keep what they would draw (no renderer). State is serialized, so Instantiate copies it like the engine.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool _enabled = true;
        [SerializeField] private Material _sharedMaterial;
        [SerializeField] private int _sortingLayerID;
        [SerializeField] private int _sortingOrder;
        private MaterialPropertyBlock _propertyBlock;

        public bool enabled { get => _enabled; set => _enabled = value; }

        public Material sharedMaterial { get => _sharedMaterial; set => _sharedMaterial = value; }

        public int sortingLayerID { get => _sortingLayerID; set => _sortingLayerID = value; }

        public int sortingOrder { get => _sortingOrder; set => _sortingOrder = value; }

        /// <summary>Copies the renderer's per-renderer values into the block (an empty block when none were set).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.CopyFrom(_propertyBlock);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                _propertyBlock = null;
                return;
            }

            _propertyBlock ??= new MaterialPropertyBlock();
            _propertyBlock.CopyFrom(properties);
        }
    }

    public enum SpriteDrawMode
    {
        Simple = 0,
        Sliced = 1,
        Tiled = 2
    }

    public enum SpriteTileMode
    {
        Continuous = 0,
        Adaptive = 1
    }

    public enum SpriteMaskInteraction
    {
        None = 0,
        VisibleInsideMask = 1,
        VisibleOutsideMask = 2
    }

    public enum SpriteSortPoint
    {
        Center = 0,
        Pivot = 1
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
        Stretch = 0,
        Tile = 1
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] _positions = Array.Empty<Vector3>();
        [SerializeField] private bool _useWorldSpace = true;
        [SerializeField] private bool _loop;
        [SerializeField] private float _startWidth = 1f;
        [SerializeField] private float _endWidth = 1f;
        [SerializeField] private Color _startColor = Color.white;
        [SerializeField] private Color _endColor = Color.white;
        [SerializeField] private int _numCornerVertices;
        [SerializeField] private int _numCapVertices;
        [SerializeField] private LineTextureMode _textureMode;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public bool useWorldSpace { get => _useWorldSpace; set => _useWorldSpace = value; }

        public bool loop { get => _loop; set => _loop = value; }

        public float startWidth { get => _startWidth; set => _startWidth = value; }

        public float endWidth { get => _endWidth; set => _endWidth = value; }

        public Color startColor { get => _startColor; set => _startColor = value; }

        public Color endColor { get => _endColor; set => _endColor = value; }

        public int numCornerVertices { get => _numCornerVertices; set => _numCornerVertices = value; }

        public int numCapVertices { get => _numCapVertices; set => _numCapVertices = value; }

        public LineTextureMode textureMode { get => _textureMode; set => _textureMode = value; }

        public Vector3 GetPosition(int index) => _positions[index];

        public void SetPosition(int index, Vector3 position)
        {
            _positions[index] = position;
        }

        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));
        }
    }

    public class TrailRenderer : Renderer
    {
        [SerializeField] private bool _emitting = true;

        public bool emitting { get => _emitting; set => _emitting = value; }

        /// <summary>Drops the trail's points (the stand-in keeps none).</summary>
        public void Clear()
        {
        }
    }
}
