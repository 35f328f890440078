// Stand-in for UnityEngine.SceneManagement.SceneManager: the open scenes, the active one, and
// LoadSceneAsync/UnloadSceneAsync carried out by the next frame (sceneLoaded after the new scene's
// Awake/OnEnable; an unloaded scene's objects are destroyed). A loaded scene holds what the host gave
// for its path (UnityEngine.StandIn.Engine.SetSceneContent), or nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        internal static readonly List<Action> PendingOperations = new List<Action>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => EngineWorld.Scenes.Count;

        public static Scene GetSceneAt(int index)
        {
            return new Scene(EngineWorld.Scenes[index].Handle);
        }

        public static Scene GetActiveScene()
        {
            return new Scene(EngineWorld.SceneForNewObject());
        }

        public static bool SetActiveScene(Scene scene)
        {
            SceneData data = EngineWorld.FindScene(scene.handle);
            if (data == null || !data.IsLoaded)
            {
                return false;
            }

            Scene previous = new Scene(EngineWorld.ActiveSceneHandle);
            EngineWorld.ActiveSceneHandle = data.Handle;
            if (previous != scene)
            {
                activeSceneChanged?.Invoke(previous, scene);
            }

            return true;
        }

        /// <summary>
        /// Always gives an operation here, with an empty scene for a path the host gave nothing
        /// for, while Unity returns null for a scene it cannot load.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            SceneData data = EngineWorld.CreateScene(sceneName);
            var operation = new AsyncOperation();
            PendingOperations.Add(() =>
            {
                if (mode == LoadSceneMode.Single)
                {
                    foreach (SceneData other in EngineWorld.Scenes.ToArray())
                    {
                        if (other != data)
                        {
                            Unload(other);
                        }
                    }
                }

                StandIn.Engine.Populate(data);
                if (mode == LoadSceneMode.Single || EngineWorld.FindScene(EngineWorld.ActiveSceneHandle) == null)
                {
                    SetActiveScene(new Scene(data.Handle));
                }

                foreach (GameObject root in data.Roots.ToArray())
                {
                    EngineWorld.RefreshActivation(root);
                }

                sceneLoaded?.Invoke(new Scene(data.Handle), mode);
                operation.Finish();
            });
            return operation;
        }

        /// <summary>Null when the scene is not open or is the only loaded one, as in the engine.</summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData data = EngineWorld.FindScene(scene.handle);
            if (data == null || !data.IsLoaded || EngineWorld.Scenes.FindAll(other => other.IsLoaded).Count < 2)
            {
                return null;
            }

            var operation = new AsyncOperation();
            PendingOperations.Add(() =>
            {
                Unload(data);
                operation.Finish();
            });
            return operation;
        }

        private static void Unload(SceneData data)
        {
            if (EngineWorld.FindScene(data.Handle) == null)
            {
                return;
            }

            foreach (GameObject root in data.Roots.ToArray())
            {
                Object.DestroyImmediate(root);
            }

            data.IsLoaded = false;
            EngineWorld.Scenes.Remove(data);
            if (EngineWorld.ActiveSceneHandle == data.Handle)
            {
                SceneData next = EngineWorld.Scenes.Find(other => other.IsLoaded);
                EngineWorld.ActiveSceneHandle = next?.Handle ?? 0;
                activeSceneChanged?.Invoke(new Scene(data.Handle), new Scene(EngineWorld.ActiveSceneHandle));
            }
        }

        internal static void ResetEvents()
        {
            PendingOperations.Clear();
            sceneLoaded = null;
            activeSceneChanged = null;
        }
    }
}
