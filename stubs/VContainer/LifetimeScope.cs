// Stand-in for VContainer.Unity.LifetimeScope: a MonoBehaviour that builds its container in Awake
// (Configure, then the build callbacks, then its entry points), with the parent taken from
// EnqueueParent when one is enqueued; Dispose ends the container and destroys the GameObject,
// OnDestroy ends the container; CreateChildFromPrefab instantiates a child scope under this one.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VContainer.Unity
{
    public class LifetimeScope : MonoBehaviour, IDisposable
    {
        private static readonly List<LifetimeScope> ParentStack = new List<LifetimeScope>();

        private ScopedContainer _container;

        public IObjectResolver Container => _container;

        /// <summary>Scopes built until the returned scope is disposed take this one as their parent.</summary>
        public static ParentOverrideScope EnqueueParent(LifetimeScope parent)
        {
            return new ParentOverrideScope(parent);
        }

        internal static void ResetParentStack()
        {
            ParentStack.Clear();
        }

        protected virtual void Awake()
        {
            Build();
        }

        protected virtual void OnDestroy()
        {
            DisposeCore();
        }

        protected virtual void Configure(IContainerBuilder builder)
        {
        }

        public void Build()
        {
            LifetimeScope parent = ParentStack.Count > 0 ? ParentStack[ParentStack.Count - 1] : null;
            if (parent != null && parent._container == null)
            {
                throw new VContainerException($"The parent scope {parent.name} has no container yet.");
            }

            var builder = new ContainerBuilder();
            Configure(builder);
            ScopedContainer container = builder.Build(parent?._container);
            EntryPointDispatcher.Dispatch(container);
            _container = container;
        }

        public TScope CreateChildFromPrefab<TScope>(TScope prefab)
            where TScope : LifetimeScope
        {
            using (EnqueueParent(this))
            {
                return Instantiate(prefab, transform, false);
            }
        }

        public void Dispose()
        {
            DisposeCore();
            if (this != null)
            {
                Destroy(gameObject);
            }
        }

        private void DisposeCore()
        {
            _container?.Dispose();
            _container = null;
        }

        public sealed class ParentOverrideScope : IDisposable
        {
            private LifetimeScope _parent;

            internal ParentOverrideScope(LifetimeScope parent)
            {
                _parent = parent;
                ParentStack.Add(parent);
            }

            public void Dispose()
            {
                if (_parent != null)
                {
                    ParentStack.RemoveAt(ParentStack.LastIndexOf(_parent));
                    _parent = null;
                }
            }
        }
    }
}
