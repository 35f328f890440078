// Part of the Unity stand-in, with no counterpart in Unity's API: the host's handle on the engine. The
// program's start and the tests drive frames with it (Frame, RunUntil, Wait), give scenes their
// content (SetSceneContent), make prefab assets (CreateAsset), fill serialized fields as an asset load
// would (SetSerializedField), and start over (Reset). A frame runs:
// scene loads/unloads requested before it, VContainer start-up, Start, FixedUpdate steps, Update, the
// awaiters of Awaitable.NextFrameAsync and the main-thread SynchronizationContext's queue, LateUpdate,
// the deferred Destroy calls, then the awaiters of Awaitable.EndOfFrameAsync.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        private const float FrameTime = 1f / 60f;

        private static readonly Dictionary<string, Action<Scene>> SceneContents = new Dictionary<string, Action<Scene>>();

        /// <summary>The main-thread context: awaited continuations posted to it run during the frames.</summary>
        public static MainThreadSynchronizationContext Context { get; private set; } = new MainThreadSynchronizationContext();

        public static bool IsQuitRequested { get; internal set; }

        /// <summary>Raised for each warning, error and exception Debug logs.</summary>
        public static event Action<LogType, string> LogReceived;

        /// <summary>Destroys every object, closes the scenes and starts the clocks, the preferences and the main-thread queue anew; the calling thread becomes the main thread.</summary>
        public static void Reset()
        {
            foreach (GameObject root in EngineWorld.AllRoots())
            {
                Object.DestroyImmediate(root);
            }

            EngineWorld.Clear();
            SceneManager.ResetEvents();
            SceneContents.Clear();
            Awaitable.NextFrame.Clear();
            Awaitable.EndOfFrame.Clear();
            VContainer.Unity.LifetimeScope.ResetParentStack();
            Time.Reset();
            PlayerPrefs.Reset();
            LocalizationData.Reset();
            Uxml.AssetResolver = null;
            IsQuitRequested = false;
            LogReceived = null;
            Context = new MainThreadSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(Context);
        }

        /// <summary>What a scene at this path holds when loaded: the action creates its objects (their Awake/OnEnable follow once it returns).</summary>
        public static void SetSceneContent(string scenePath, Action<Scene> populate)
        {
            SceneContents[scenePath] = populate;
        }

        /// <summary>A GameObject outside every scene, like a prefab asset: it gets no lifecycle messages; Instantiate copies it into a scene.</summary>
        public static GameObject CreateAsset(string name)
        {
            EngineWorld.CreatingAsset = true;
            try
            {
                return new GameObject(name);
            }
            finally
            {
                EngineWorld.CreatingAsset = false;
            }
        }

        /// <summary>
        /// Sets a serialized field (e.g. a private [SerializeField]) as loading an asset or a scene
        /// would; the target may be an engine object or a [Serializable] value inside one.
        /// </summary>
        public static T SetSerializedField<T>(T target, string fieldName, object value)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                System.Reflection.FieldInfo field = type.GetField(
                    fieldName,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    field.SetValue(target, value);
                    return target;
                }
            }

            throw new MissingFieldException(target.GetType().FullName, fieldName);
        }

        /// <summary>Runs one frame of 1/60 s.</summary>
        public static void Frame()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            Time.Advance(FrameTime);
            int nextFrameCount = Awaitable.NextFrame.Count;

            foreach (Action operation in SceneManager.PendingOperations.ToArray())
            {
                SceneManager.PendingOperations.Remove(operation);
                operation();
            }

            EngineWorld.RunLoopItems(LoopPhase.Startup);
            foreach (MonoBehaviour behaviour in EngineWorld.LiveBehaviours())
            {
                if (behaviour.Enabled && !behaviour.Started && !behaviour.IsDestroyed)
                {
                    behaviour.Started = true;
                    EngineWorld.Send(behaviour, "Start");
                }
            }

            while (Time.fixedDeltaTime > 0f && Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                EngineWorld.InFixedStep = true;
                try
                {
                    SendToStarted("FixedUpdate");
                    EngineWorld.RunLoopItems(LoopPhase.FixedUpdate);
                }
                finally
                {
                    EngineWorld.InFixedStep = false;
                }
            }

            SendToStarted("Update");
            EngineWorld.RunLoopItems(LoopPhase.Update);
            Awaitable.Resume(Awaitable.NextFrame, Math.Min(nextFrameCount, Awaitable.NextFrame.Count));
            Context.Pump();
            SendToStarted("LateUpdate");
            EngineWorld.RunLoopItems(LoopPhase.LateUpdate);
            EngineWorld.FlushDestroyQueue();
            Awaitable.Resume(Awaitable.EndOfFrame, Awaitable.EndOfFrame.Count);
        }

        /// <summary>
        /// Runs frames until the condition holds; TimeoutException past maxFrames. Between frames with
        /// nothing queued on the main thread it waits up to 2 ms for work on other threads (file I/O).
        /// </summary>
        public static void RunUntil(Func<bool> condition, int maxFrames = 1000)
        {
            for (int frame = 0; !condition(); frame++)
            {
                if (frame >= maxFrames)
                {
                    throw new TimeoutException($"Условие не выполнилось за {maxFrames} кадров.");
                }

                Frame();
                if (!condition())
                {
                    Context.WaitForPost(2);
                }
            }
        }

        /// <summary>Runs frames until the task ends, then returns its result (or throws its exception).</summary>
        public static T Wait<T>(Task<T> task)
        {
            RunUntil(() => task.IsCompleted);
            return task.GetAwaiter().GetResult();
        }

        public static void Wait(Task task)
        {
            RunUntil(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
        }

        internal static void Populate(SceneData scene)
        {
            if (!SceneContents.TryGetValue(scene.Path, out Action<Scene> populate))
            {
                scene.IsLoaded = true;
                return;
            }

            int previous = EngineWorld.BuildingSceneHandle;
            EngineWorld.BuildingSceneHandle = scene.Handle;
            try
            {
                populate(new Scene(scene.Handle));
            }
            finally
            {
                EngineWorld.BuildingSceneHandle = previous;
                scene.IsLoaded = true;
            }
        }

        internal static void RaiseLog(LogType type, string message)
        {
            LogReceived?.Invoke(type, message);
        }

        private static void SendToStarted(string message)
        {
            foreach (MonoBehaviour behaviour in EngineWorld.LiveBehaviours())
            {
                if (behaviour.Enabled && behaviour.Started && !behaviour.IsDestroyed)
                {
                    EngineWorld.Send(behaviour, message);
                }
            }
        }
    }
}
