// Stand-in for the UI Toolkit style types: the inline style (IStyle) whose values are kept as data, the
// resolved style read back from it, else from the style sheets' display and -unity-material (no layout
// runs), and the style value types the views assign (StyleEnum, StyleFloat, StyleLength,
// StyleBackground, StyleScale, StyleMaterialDefinition; StyleKeyword.Null marks a value unset).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword
    {
        Undefined = 0,
        Null = 1
    }

    public enum DisplayStyle
    {
        Flex = 0,
        None = 1
    }

    public enum Visibility
    {
        Visible = 0,
        Hidden = 1
    }

    public enum LengthUnit
    {
        Pixel = 0,
        Percent = 1
    }

    public struct Length
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel)
        {
            this.value = value;
            this.unit = unit;
        }

        public float value { get; set; }

        public LengthUnit unit { get; set; }
    }

    public struct Scale
    {
        public Scale(Vector2 scale)
        {
            value = new Vector3(scale.x, scale.y, 1f);
        }

        public Scale(Vector3 scale)
        {
            value = scale;
        }

        public Vector3 value { get; set; }
    }

    public struct Background
    {
        public Sprite sprite { get; set; }

        public static Background FromSprite(Sprite sprite) => new Background { sprite = sprite };
    }

    public struct MaterialDefinition
    {
        public Material material { get; set; }

        public static MaterialDefinition FromMaterial(Material material) => new MaterialDefinition { material = material };

        public bool IsEmpty() => material == null;

        public static implicit operator MaterialDefinition(Material material) => FromMaterial(material);

        public static bool operator ==(MaterialDefinition left, MaterialDefinition right) => left.material == right.material;

        public static bool operator !=(MaterialDefinition left, MaterialDefinition right) => !(left == right);
    }

    public struct StyleEnum<T> where T : struct, Enum
    {
        public StyleEnum(T value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        public StyleEnum(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public T value { get; set; }

        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T>(value);
    }

    public struct StyleFloat
    {
        public StyleFloat(float value)
        {
            this.value = value;
        }

        public float value { get; set; }

        public static implicit operator StyleFloat(float value) => new StyleFloat(value);
    }

    public struct StyleLength
    {
        public StyleLength(Length value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        public StyleLength(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Length value { get; set; }

        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleLength(float value) => new StyleLength(new Length(value));
    }

    public struct StyleBackground
    {
        public StyleBackground(Sprite sprite)
        {
            value = Background.FromSprite(sprite);
        }

        public Background value { get; set; }
    }

    public struct StyleScale
    {
        public StyleScale(Scale value)
        {
            this.value = value;
        }

        public Scale value { get; set; }

        public static implicit operator StyleScale(Scale value) => new StyleScale(value);
    }

    public struct StyleMaterialDefinition
    {
        public StyleMaterialDefinition(MaterialDefinition value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        public StyleMaterialDefinition(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public MaterialDefinition value { get; set; }

        public StyleKeyword keyword { get; set; }
    }

    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }

        StyleEnum<Visibility> visibility { get; set; }

        StyleFloat opacity { get; set; }

        StyleLength width { get; set; }

        StyleLength left { get; set; }

        StyleLength top { get; set; }

        StyleBackground backgroundImage { get; set; }

        StyleScale scale { get; set; }

        StyleMaterialDefinition unityMaterial { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; } = new StyleEnum<DisplayStyle>(StyleKeyword.Null);

        public StyleEnum<Visibility> visibility { get; set; } = new StyleEnum<Visibility>(StyleKeyword.Null);

        /// <summary>
        /// Unity's StyleFloat carries a keyword, which is Null while the inline opacity is unset;
        /// this stub has no keyword, so an unset opacity reads as a plain value of 0.
        /// </summary>
        public StyleFloat opacity { get; set; }

        public StyleLength width { get; set; } = new StyleLength(StyleKeyword.Null);

        public StyleLength left { get; set; } = new StyleLength(StyleKeyword.Null);

        public StyleLength top { get; set; } = new StyleLength(StyleKeyword.Null);

        /// <summary>
        /// As with opacity, Unity's StyleBackground and StyleScale carry a keyword that is Null
        /// while unset; these stub types have none, so unset values read as their defaults.
        /// </summary>
        public StyleBackground backgroundImage { get; set; }

        public StyleScale scale { get; set; }

        public StyleMaterialDefinition unityMaterial { get; set; } = new StyleMaterialDefinition(StyleKeyword.Null);
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }

        Visibility visibility { get; }

        float width { get; }

        float height { get; }

        Color color { get; }

        MaterialDefinition unityMaterial { get; }
    }

    /// <summary>The inline style, else the style sheets' display and -unity-material, with the defaults filled in: a width is NaN unless set in pixels and a height always (no layout runs); text is white.</summary>
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _owner;

        public ResolvedStyle(VisualElement owner)
        {
            _owner = owner;
        }

        public DisplayStyle display => _owner.style.display.keyword == StyleKeyword.Undefined
            ? _owner.style.display.value
            : SheetValue("display") as string == "none" ? DisplayStyle.None : DisplayStyle.Flex;

        /// <summary>
        /// Only an inline visibility is read; a visibility set in a style sheet is ignored and
        /// Visible is returned, whereas Unity resolves it from the sheets as it does display.
        /// </summary>
        public Visibility visibility => _owner.style.visibility.keyword == StyleKeyword.Undefined ? _owner.style.visibility.value : Visibility.Visible;

        public float width => Pixels(_owner.style.width);

        public float height => float.NaN;

        public Color color => Color.white;

        public MaterialDefinition unityMaterial => _owner.style.unityMaterial.keyword == StyleKeyword.Undefined
            ? _owner.style.unityMaterial.value
            : MaterialDefinition.FromMaterial(SheetValue("-unity-material") as Material);

        /// <summary>Sheets apply to the element that holds them and below it; the nearest holder's last matching rule wins.</summary>
        private object SheetValue(string property)
        {
            for (VisualElement holder = _owner; holder != null; holder = holder.parent)
            {
                IReadOnlyList<StyleSheet> sheets = holder.styleSheets.Sheets;
                for (int index = sheets.Count - 1; index >= 0; index--)
                {
                    object value = sheets[index].Find(_owner, property);
                    if (value != null)
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        private static float Pixels(StyleLength length)
        {
            return length.keyword == StyleKeyword.Undefined && length.value.unit == LengthUnit.Pixel ? length.value.value : float.NaN;
        }
    }
}

namespace UnityEngine
{
    public enum ScaleMode
    {
        /// <summary>
        /// Unity's ScaleMode also has StretchToFill as 0; this stub leaves 0 unnamed, so
        /// default(ScaleMode) matches no member.
        /// </summary>
        ScaleAndCrop = 1,
        ScaleToFit = 2
    }
}
