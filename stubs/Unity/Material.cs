// Stand-in for UnityEngine.Material, MaterialPropertyBlock and Shader: a material asset keeping its
// shader property values by property id (nothing is drawn), and the shader property ids. Per-renderer
// blocks and global values are read back by nothing, so they are not kept.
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

        public static void SetGlobalFloat(int nameID, float value)
        {
        }
    }

    public sealed class MaterialPropertyBlock
    {
        public void Clear()
        {
        }

        public void SetFloat(int nameID, float value)
        {
        }

        public void SetColor(int nameID, Color value)
        {
        }
    }
}
