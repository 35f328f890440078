/*
 * Draws a single pie-shaped cooldown wedge inside a UI Toolkit element, sized from the element's
 * content rect. Setting Remaining01 validates the 0..1 fraction, stores it and requests a repaint
 * only when it changed. The generateVisualContent callback then fills the wedge in the element's
 * resolved color.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Raid.UI.Hud
{
    /// <summary>
    /// Однослотовый radial cooldown. Координаты нормализованы в локальном rect, поэтому
    /// элемент масштабируется вместе с панелью.
    /// </summary>
    [UxmlElement]
    public partial class RadialCooldownElement : VisualElement
    {
        private const float ComparisonEpsilon = 0.0001f;
        /// <summary>
        /// Panel coordinates have y pointing down, so -90 degrees is the top of the circle and the
        /// wedge starts at twelve o'clock.
        /// </summary>
        private const float StartAngleDegrees = -90f;

        private float _remaining01;

        public RadialCooldownElement()
        {
            // Декоративный slot не становится hit-testable.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += GenerateVisualContent;
        }

        public float Remaining01
        {
            get => _remaining01;
            set => SetRemaining01(value);
        }

        private void SetRemaining01(float value)
        {
            EnsureNormalizedFinite(value, nameof(value));
            // Changes within 0.0001 are ignored and the old stored value is kept, so negligible
            // updates cause no repaint.
            if (ApproximatelyEqual(value, _remaining01))
            {
                return;
            }

            _remaining01 = value;
            MarkDirtyRepaint();
        }

        private void GenerateVisualContent(MeshGenerationContext context)
        {
            // A finished cooldown draws nothing at all.
            if (_remaining01 <= ComparisonEpsilon)
            {
                return;
            }

            var rect = contentRect;
            if (rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }

            Vector2 center = rect.center;
            // Half of the shorter side keeps the circle inside non-square rects.
            float radius = Mathf.Min(rect.width, rect.height) * 0.5f;
            // Worked example: 0.25 gives an end angle of 0, a quarter wedge sweeping from the top
            // to the right side.
            float endAngle = StartAngleDegrees + 360f * _remaining01;
            Painter2D painter = context.painter2D;
            painter.fillColor = resolvedStyle.color;
            painter.BeginPath();
            // Starting at the center and closing the path turns the arc into a filled pie slice
            // rather than a ring segment.
            painter.MoveTo(center);
            painter.Arc(
                center,
                radius,
                Angle.Degrees(StartAngleDegrees),
                Angle.Degrees(endAngle),
                ArcDirection.Clockwise);
            painter.ClosePath();
            painter.Fill(FillRule.NonZero);
        }

        private static bool ApproximatelyEqual(float left, float right) =>
            Mathf.Abs(left - right) <= ComparisonEpsilon;

        private static void EnsureNormalizedFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f || value > 1f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Radial cooldown должен быть конечным значением от 0 до 1.");
            }
        }
    }
}
