// Stand-in for URP's 2D light (UnityEngine.Rendering.Universal.Light2D) and the Vignette volume effect:
// settings kept, nothing is lit.
namespace UnityEngine.Rendering.Universal
{
    public class Light2D : Behaviour
    {
        /// <summary>
        /// Only Point and Global are named here, with URP's numbers; URP's enum also has
        /// Parametric, Freeform and Sprite lights.
        /// </summary>
        public enum LightType
        {
            Point = 3,
            Global = 4
        }

        [SerializeField] private LightType _lightType = LightType.Point;
        [SerializeField] private Color _color = Color.white;
        [SerializeField] private float _intensity = 1f;
        [SerializeField] private float _pointLightInnerRadius;
        [SerializeField] private float _pointLightOuterRadius = 1f;

        public LightType lightType { get => _lightType; set => _lightType = value; }

        public Color color { get => _color; set => _color = value; }

        public float intensity { get => _intensity; set => _intensity = value; }

        public float pointLightInnerRadius { get => _pointLightInnerRadius; set => _pointLightInnerRadius = value; }

        public float pointLightOuterRadius { get => _pointLightOuterRadius; set => _pointLightOuterRadius = value; }
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter();
    }
}
