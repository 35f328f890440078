// Stand-in for UnityEngine.SceneManagement.Scene: a handle to an open scene (path, whether it is
// loaded, its root objects). Two loads of one path are two scenes.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal Scene(int handle)
        {
            this.handle = handle;
        }

        public int handle { get; }

        public string path => EngineWorld.FindScene(handle)?.Path;

        public bool isLoaded => EngineWorld.FindScene(handle)?.IsLoaded ?? false;

        public bool IsValid()
        {
            return EngineWorld.FindScene(handle) != null;
        }

        public GameObject[] GetRootGameObjects()
        {
            return EngineWorld.FindScene(handle)?.Roots.ToArray() ?? Array.Empty<GameObject>();
        }

        public bool Equals(Scene other) => handle == other.handle;

        public override bool Equals(object other) => other is Scene scene && Equals(scene);

        public override int GetHashCode() => handle;

        public static bool operator ==(Scene left, Scene right) => left.handle == right.handle;

        public static bool operator !=(Scene left, Scene right) => left.handle != right.handle;
    }

    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }
}
