/*
 * Animates a TextMeshPro label by bobbing it up and down and cycling a two-color vertex gradient,
 * both driven by unscaled time. The label's position, color and gradient settings are captured
 * when it is first set up, the position again on each enable, and all are restored on disable.
 */
using TMPro;
using UnityEngine;

namespace Raid.Gameplay.Unity.Interaction
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(TextMeshPro))]
    public sealed class InteractionPromptTextMotion : MonoBehaviour
    {
        /// <summary>
        /// One full turn in radians, so time × cycles per second × Tau gives the sine phase.
        /// </summary>
        private const float Tau = Mathf.PI * 2f;

        [Header("Floating")]
        [SerializeField, Min(0f)] private float _verticalAmplitude = 0.025f;
        [SerializeField, Min(0.01f)] private float _verticalCyclesPerSecond = 0.65f;

        [Header("Color Flow")]
        [SerializeField] private Color _warmColor = new(1f, 0.88f, 0.72f, 1f);
        [SerializeField] private Color _accentColor = new(0.92f, 0.38f, 0.32f, 1f);
        [SerializeField, Min(0.01f)] private float _colorCyclesPerSecond = 0.4f;

        private TextMeshPro _text;
        private Vector3 _baseLocalPosition;
        private Color _baseColor;
        private VertexGradient _baseGradient;
        private bool _baseVertexGradientEnabled;
        private bool _isInitialized;

        private void Awake()
        {
            Initialize();
        }

        private void OnEnable()
        {
            Initialize();
            // Captures the position again on every enable, so the bob centers on wherever the
            // label sits now.
            _baseLocalPosition = transform.localPosition;
        }

        private void Update()
        {
            float timeSeconds = Time.unscaledTime;
            // For example, 0.65 cycles per second gives a period of about 1.54 s, with the offset
            // swinging between ±0.025.
            float verticalOffset = Mathf.Sin(timeSeconds * _verticalCyclesPerSecond * Tau) * _verticalAmplitude;
            transform.localPosition = _baseLocalPosition + Vector3.up * verticalOffset;

            // Maps the sine to 0..1. One color blends warm to accent while the other blends the
            // opposite way, so the two colors trade places each cycle.
            float normalized = Mathf.Sin(timeSeconds * _colorCyclesPerSecond * Tau) * 0.5f + 0.5f;
            Color topColor = Color.Lerp(_warmColor, _accentColor, normalized);
            Color bottomColor = Color.Lerp(_accentColor, _warmColor, normalized);
            _text.color = Color.white;
            _text.enableVertexGradient = true;
            // VertexGradient takes top-left, top-right, bottom-left, bottom-right. So topColor
            // lands on the top-left and bottom-right corners and bottomColor on the other two,
            // giving a diagonal blend.
            _text.colorGradient = new VertexGradient(topColor, bottomColor, bottomColor, topColor);
        }

        /// <summary>
        /// Puts back the position, color and gradient state captured earlier. It does nothing if
        /// setup never ran.
        /// </summary>
        private void OnDisable()
        {
            if (!_isInitialized)
            {
                return;
            }

            transform.localPosition = _baseLocalPosition;
            _text.color = _baseColor;
            _text.enableVertexGradient = _baseVertexGradientEnabled;
            _text.colorGradient = _baseGradient;
        }

        /// <summary>
        /// Called from both Awake and OnEnable. It captures the text component and its starting
        /// state only once.
        /// </summary>
        private void Initialize()
        {
            if (_isInitialized)
            {
                return;
            }

            _text = GetComponent<TextMeshPro>();
            _baseLocalPosition = transform.localPosition;
            _baseColor = _text.color;
            _baseGradient = _text.colorGradient;
            _baseVertexGradientEnabled = _text.enableVertexGradient;
            _isInitialized = true;
        }
    }
}
