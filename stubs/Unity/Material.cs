// Stand-in for UnityEngine.Material, MaterialPropertyBlock and Shader: a material asset keeping its
// shader property values by property id (nothing is drawn), a renderer's per-renderer values, and the
// shader property ids and global values.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private readonly Dictionary<int, object> _values;

        public Material(Material source)
        {
            _values = new Dictionary<int, object>(source._values);
            name = source.name;
        }

        public Material(params string[] propertyNames)
        {
            _values = new Dictionary<int, object>();
            foreach (string propertyName in propertyNames)
            {
                _values[Shader.PropertyToID(propertyName)] = 0f;
            }
        }

        public bool HasProperty(int nameID) => _values.ContainsKey(nameID);

        public float GetFloat(int nameID) => _values.TryGetValue(nameID, out object value) && value is float number ? number : 0f;

        public void SetFloat(int nameID, float value) => _values[nameID] = value;

        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;

        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, float> GlobalFloats = new Dictionary<int, float>();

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

        public static void SetGlobalFloat(int nameID, float value) => GlobalFloats[nameID] = value;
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
