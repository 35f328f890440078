// Stand-in for UnityEngine.GameObject: active self/in hierarchy, components (Add/Get/TryGet, with
// RequireComponent), SetActive, layer and the scene the object lives in. Lifecycle messages run
// through EngineWorld.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            SceneHandle = EngineWorld.SceneForNewObject();
            transform = new Transform();
            AttachComponent(transform);
            EngineWorld.AddRoot(this);
        }

        /// <summary>Scene of a root object; children take the one of their root. 0 = an asset (prefab).</summary>
        internal int SceneHandle { get; set; }

        internal List<Component> Components => _components;

        public Transform transform { get; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy =>
            _activeSelf && (ReferenceEquals(transform.parent, null) || transform.parent.gameObject.activeInHierarchy);

        public int layer { get; set; }

        public Scene scene => new Scene(transform.root.gameObject.SceneHandle);

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }

            _activeSelf = value;
            EngineWorld.RefreshActivation(this);
        }

        internal void SetActiveQuietly(bool value)
        {
            _activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type required in require.Types)
                {
                    if (required != null && GetComponent(required) == null)
                    {
                        AddComponent(required);
                    }
                }
            }

            var component = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(component);
            EngineWorld.RefreshActivation(this);
            return component;
        }

        internal void AttachComponent(Component component)
        {
            component.Attach(this);
            _components.Add(component);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in _components)
            {
                if (type.IsInstanceOfType(component) && !component.IsDestroyed)
                {
                    return component;
                }
            }

            return null;
        }

        public T GetComponent<T>()
        {
            return GetComponent(typeof(T)) is T found ? found : default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            CollectComponents(this, result);
            return result.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            CollectInChildren(transform, includeInactive, result);
            return result.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform current = transform; !ReferenceEquals(current, null); current = current.parent)
            {
                if ((includeInactive || current.gameObject.activeInHierarchy) &&
                    current.gameObject.GetComponent(typeof(T)) is T found)
                {
                    return found;
                }
            }

            return default;
        }

        private static void CollectComponents<T>(GameObject gameObject, List<T> result)
        {
            foreach (Component component in gameObject._components)
            {
                if (component is T found && !component.IsDestroyed)
                {
                    result.Add(found);
                }
            }
        }

        private static void CollectInChildren<T>(Transform current, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !current.gameObject.activeInHierarchy)
            {
                return;
            }

            CollectComponents(current.gameObject, result);
            for (int index = 0; index < current.childCount; index++)
            {
                CollectInChildren(current.GetChild(index), includeInactive, result);
            }
        }
    }
}
