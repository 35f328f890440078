// Stand-in for UnityEngine.ScriptableObject: a data asset; CreateInstance sends Awake and OnEnable as
// the engine does for a loaded asset.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = string.Empty;
            EngineWorld.Send(instance, "Awake");
            EngineWorld.Send(instance, "OnEnable");
            return instance;
        }
    }
}
