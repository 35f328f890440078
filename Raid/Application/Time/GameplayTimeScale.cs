/*
 * Stores the gameplay time multiplier and the duration over which a change should take effect, and
 * raises ScaleChanged when either one changes. Both inputs are checked before any state is
 * changed, so a rejected call leaves the old values in place.
 */
namespace Raid.Application.Time
{
    /// <summary>Владеет текущим множителем игрового времени активного Run.</summary>
    public sealed class GameplayTimeScale : IGameplayTimeScale
    {
        private const float DefaultScale = 1f;

        private float _scale = DefaultScale;
        private float _transitionDuration;

        /// <inheritdoc />
        public event System.Action<float> ScaleChanged;

        /// <inheritdoc />
        public float Scale => _scale;

        /// <inheritdoc />
        public float TransitionDuration => _transitionDuration;

        /// <inheritdoc />
        public void SetScale(float scale, float transitionDuration)
        {
            EnsurePositiveFinite(scale, nameof(scale));
            EnsureNonNegativeFinite(transitionDuration, nameof(transitionDuration));

            // Setting the same scale and duration does nothing and raises no event; a new duration
            // with an unchanged scale still raises ScaleChanged with the old scale.
            if (_scale == scale && _transitionDuration == transitionDuration)
                return;

            _scale = scale;
            _transitionDuration = transitionDuration;
            // Only the scale is passed to handlers; the duration is already stored at this point,
            // so a handler can read it from TransitionDuration.
            ScaleChanged?.Invoke(_scale);
        }

        /// <inheritdoc />
        public void Reset()
        {
            // Reset goes through SetScale, so it raises ScaleChanged only if the scale was not
            // already 1 or the duration was not already 0.
            SetScale(DefaultScale, 0f);
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f)
            {
                throw new System.ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Множитель gameplay-времени должен быть конечным и положительным.");
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                throw new System.ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Длительность перехода должна быть конечной и неотрицательной.");
            }
        }
    }
}
