// Stand-in for TextMeshPro's world-space text (TMPro.TextMeshPro, VertexGradient, TextAlignmentOptions,
// TextOverflowModes): the text and its settings are kept, no mesh is built.
using System.Globalization;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514
    }

    public enum TextOverflowModes
    {
        Overflow = 0
    }

    [System.Serializable]
    public struct VertexGradient
    {
        public Color topLeft;
        public Color topRight;
        public Color bottomLeft;
        public Color bottomRight;

        public VertexGradient(Color topLeft, Color topRight, Color bottomLeft, Color bottomRight)
        {
            this.topLeft = topLeft;
            this.topRight = topRight;
            this.bottomLeft = bottomLeft;
            this.bottomRight = bottomRight;
        }
    }

    public class TextMeshPro : Behaviour
    {
        [SerializeField] private string _text = string.Empty;
        [SerializeField] private Color _color = Color.white;
        [SerializeField] private bool _enableVertexGradient;
        [SerializeField] private VertexGradient _colorGradient;
        [SerializeField] private bool _enableAutoSizing;
        [SerializeField] private float _fontSizeMin;
        [SerializeField] private float _fontSizeMax;
        [SerializeField] private TextAlignmentOptions _alignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private TextOverflowModes _overflowMode;
        [SerializeField] private Vector4 _margin;
        [SerializeField] private bool _raycastTarget = true;

        public string text { get => _text; set => _text = value ?? string.Empty; }

        public Color color { get => _color; set => _color = value; }

        public bool enableVertexGradient { get => _enableVertexGradient; set => _enableVertexGradient = value; }

        public VertexGradient colorGradient { get => _colorGradient; set => _colorGradient = value; }

        public bool enableAutoSizing { get => _enableAutoSizing; set => _enableAutoSizing = value; }

        public float fontSizeMin { get => _fontSizeMin; set => _fontSizeMin = value; }

        public float fontSizeMax { get => _fontSizeMax; set => _fontSizeMax = value; }

        public TextAlignmentOptions alignment { get => _alignment; set => _alignment = value; }

        public TextOverflowModes overflowMode { get => _overflowMode; set => _overflowMode = value; }

        public Vector4 margin { get => _margin; set => _margin = value; }

        public bool raycastTarget { get => _raycastTarget; set => _raycastTarget = value; }

        /// <summary>The text's rectangle (a RectTransform component beside it in the stand-in).</summary>
        public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();

        public void SetText(string sourceText)
        {
            text = sourceText;
        }

        public void SetText(string sourceText, float arg0)
        {
            // TextMeshPro reads its own placeholders here, where {0:2} means two decimal places,
            // but this stub passes the text to string.Format, so format items follow .NET rules
            // instead.
            text = string.Format(CultureInfo.InvariantCulture, sourceText, arg0);
        }

        /// <summary>
        /// This stub builds no mesh, so nothing is rebuilt here, whereas TextMeshPro regenerates
        /// the text mesh and its text info.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }
    }
}
