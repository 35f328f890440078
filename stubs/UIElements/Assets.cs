// Stand-in for the UI Toolkit assets: StyleSheet (a sheet asset kept by reference; no styles are
// applied), the element's style sheet set, UxmlElementAttribute (marks a custom element usable as a
// UXML tag), and the drawing hooks (MeshGenerationContext, Painter2D) that draw nothing here.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
    }

    public sealed class VisualElementStyleSheetSet
    {
        private readonly List<StyleSheet> _sheets = new List<StyleSheet>();

        public void Add(StyleSheet styleSheet)
        {
            if (!_sheets.Contains(styleSheet))
            {
                _sheets.Add(styleSheet);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UxmlElementAttribute : Attribute
    {
    }

    public enum FillRule
    {
        NonZero = 0,
        OddEven = 1
    }

    public enum ArcDirection
    {
        Clockwise = 0,
        CounterClockwise = 1
    }

    public sealed class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }

    public sealed class Painter2D
    {
        public Color fillColor { get; set; }

        public void BeginPath()
        {
        }

        public void MoveTo(Vector2 point)
        {
        }

        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise)
        {
        }

        public void ClosePath()
        {
        }

        public void Fill(FillRule fillRule = FillRule.NonZero)
        {
        }
    }

    public struct Angle
    {
        public Angle(float value)
        {
            this.value = value;
        }

        public float value { get; set; }

        public static Angle Degrees(float value) => new Angle(value);
    }
}
