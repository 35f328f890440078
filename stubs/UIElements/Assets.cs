// Stand-in for the UI Toolkit assets: StyleSheet (a sheet asset whose rules of one #name or .class
// selector give display and -unity-material to the elements they match, below the element that holds
// the sheet; UnityEngine.StandIn.Uss.Load reads a .uss file as the editor's importer would), the
// element's style sheet set, UxmlElementAttribute (marks a custom element usable as a
// UXML tag), and the drawing hooks (MeshGenerationContext, Painter2D) that draw nothing here.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
        internal readonly List<KeyValuePair<string, Dictionary<string, object>>> Rules =
            new List<KeyValuePair<string, Dictionary<string, object>>>();

        /// <summary>The value the last rule matching the element gives the property, or null.</summary>
        internal object Find(VisualElement element, string property)
        {
            object found = null;
            foreach (KeyValuePair<string, Dictionary<string, object>> rule in Rules)
            {
                bool matches = rule.Key.StartsWith("#", StringComparison.Ordinal)
                    ? rule.Key.Substring(1) == element.name
                    : rule.Key.StartsWith(".", StringComparison.Ordinal) && element.ClassListContains(rule.Key.Substring(1));
                if (matches && rule.Value.TryGetValue(property, out object value))
                {
                    found = value;
                }
            }

            return found;
        }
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

        internal IReadOnlyList<StyleSheet> Sheets => _sheets;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UxmlElementAttribute : Attribute
    {
    }

    public enum FillRule
    {
        NonZero = 0
    }

    public enum ArcDirection
    {
        Clockwise = 0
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

    /// <summary>Painter2D draws nothing, so an angle keeps no value.</summary>
    public struct Angle
    {
        public static Angle Degrees(float value) => default;
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Part of the UI Toolkit stand-in with no counterpart in Unity's API: the host's USS import.</summary>
    public static class Uss
    {
        private static readonly System.Text.RegularExpressions.Regex RulePattern =
            new System.Text.RegularExpressions.Regex(@"([#.][\w-]+)\s*\{([^}]*)\}");

        public static UIElements.StyleSheet Load(string path)
        {
            var sheet = ScriptableObject.CreateInstance<UIElements.StyleSheet>();
            sheet.name = System.IO.Path.GetFileNameWithoutExtension(path);
            foreach (System.Text.RegularExpressions.Match rule in RulePattern.Matches(System.IO.File.ReadAllText(path)))
            {
                var properties = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (string declaration in rule.Groups[2].Value.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = declaration.Split(':', 2);
                    if (parts.Length == 2)
                    {
                        properties[parts[0].Trim()] = Value(path, parts[1].Trim());
                    }
                }

                sheet.Rules.Add(new KeyValuePair<string, Dictionary<string, object>>(rule.Groups[1].Value, properties));
            }

            return sheet;
        }

        /// <summary>url("...") is resolved against the sheet's folder through the host's Uxml.AssetResolver.</summary>
        private static object Value(string sheetPath, string value)
        {
            if (!value.StartsWith("url(", StringComparison.Ordinal))
            {
                return value;
            }

            string relative = value.Substring(4).TrimEnd(')').Trim('"', '\'');
            string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(sheetPath), relative));
            return Uxml.AssetResolver?.Invoke(full);
        }
    }
}
