// Stand-in for UnityEngine.UIElements.VisualTreeAsset: a UXML document. CloneTree builds its elements
// under a target: each tag becomes the element type of that name (UI Toolkit's own, or a
// [UxmlElement] class named by the tag's XML namespace and name), with its name attribute (and a
// text element's text, a slider's low-value and high-value); a Style tag adds its .uss file to the
// element it stands in (the target, at the top). UnityEngine.StandIn.Uxml.Load reads a .uxml file
// into an asset, as the editor's importer would.
using System;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class VisualTreeAsset : ScriptableObject
    {
        internal XElement Document { get; set; }

        internal string SourceDirectory { get; set; }

        public void CloneTree(VisualElement target)
        {
            foreach (XElement child in Document.Elements())
            {
                AddElement(target, child);
            }
        }

        private void AddElement(VisualElement parent, XElement node)
        {
            if (node.Name.LocalName == "Style")
            {
                parent.styleSheets.Add(StandIn.Uss.Load(System.IO.Path.Combine(SourceDirectory, (string)node.Attribute("src"))));
                return;
            }

            VisualElement element = (VisualElement)Activator.CreateInstance(ResolveType(node.Name));
            element.name = (string)node.Attribute("name") ?? string.Empty;
            if (element is TextElement textElement)
            {
                textElement.text = (string)node.Attribute("text") ?? textElement.text;
            }

            if (element is Slider slider)
            {
                slider.lowValue = ReadFloat(node, "low-value", slider.lowValue);
                slider.highValue = ReadFloat(node, "high-value", slider.highValue);
            }

            parent.Add(element);
            foreach (XElement child in node.Elements())
            {
                AddElement(element, child);
            }
        }

        private static float ReadFloat(XElement node, string attribute, float fallback)
        {
            string value = (string)node.Attribute(attribute);
            return value == null ? fallback : float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static Type ResolveType(XName name)
        {
            string ns = name.NamespaceName;
            string fullName = string.IsNullOrEmpty(ns) || ns == "UnityEngine.UIElements"
                ? name.LocalName
                : ns + "." + name.LocalName;
            Type own = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + fullName);
            if (own != null)
            {
                return own;
            }

            Type custom = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType(fullName))
                .FirstOrDefault(type => type != null && typeof(VisualElement).IsAssignableFrom(type));
            return custom ?? throw new InvalidOperationException("Unknown UXML element type '" + fullName + "'.");
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Part of the UI Toolkit stand-in with no counterpart in Unity's API: the host's UXML import.</summary>
    public static class Uxml
    {
        /// <summary>The host's asset lookup by full file path, for url() references in style sheets (none: they stay unset).</summary>
        public static Func<string, Object> AssetResolver { get; set; }

        public static UIElements.VisualTreeAsset Load(string path)
        {
            var asset = ScriptableObject.CreateInstance<UIElements.VisualTreeAsset>();
            asset.name = System.IO.Path.GetFileNameWithoutExtension(path);
            asset.SourceDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
            asset.Document = XDocument.Load(path).Root;
            return asset;
        }
    }
}
