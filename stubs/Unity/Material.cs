// Stand-in for UnityEngine.Material, MaterialPropertyBlock and Shader.PropertyToID: named shader values
// kept by property id (no shader runs).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id))
                {
                    id = Ids.Count + 1;
                    Ids.Add(name, id);
                }

                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly HashSet<int> _properties = new HashSet<int>();

        /// <summary>Part of the stand-in: a material whose shader declares these properties.</summary>
        public Material(params string[] propertyNames)
        {
            foreach (string propertyName in propertyNames)
            {
                _properties.Add(Shader.PropertyToID(propertyName));
            }
        }

        public bool HasProperty(int nameID) => _properties.Contains(nameID);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public bool isEmpty => _floats.Count == 0 && _colors.Count == 0;

        public void Clear()
        {
            _floats.Clear();
            _colors.Clear();
        }

        public void SetFloat(int nameID, float value)
        {
            _floats[nameID] = value;
        }

        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float value) ? value : 0f;

        public void SetColor(int nameID, Color value)
        {
            _colors[nameID] = value;
        }

        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color value) ? value : default;

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            Clear();
            if (source == null)
            {
                return;
            }

            foreach (KeyValuePair<int, float> pair in source._floats)
            {
                _floats[pair.Key] = pair.Value;
            }

            foreach (KeyValuePair<int, Color> pair in source._colors)
            {
                _colors[pair.Key] = pair.Value;
            }
        }
    }
}
