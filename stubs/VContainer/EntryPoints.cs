// Stand-in for VContainer.Unity's entry points: IStartable, ITickable, IFixedTickable, ILateTickable,
// RegisterEntryPoint and RegisterComponent, and the dispatch that runs a built scope's entry points on
// the frame loop (Start once at the next frame's start-up, the ticks every frame, until the scope is
// disposed; each exception is logged and the others go on).
using System;
using UnityEngine;

namespace VContainer.Unity
{
    public interface IStartable
    {
        void Start();
    }

    public interface ITickable
    {
        void Tick();
    }

    public interface IFixedTickable
    {
        void FixedTick();
    }

    public interface ILateTickable
    {
        void LateTick();
    }

    public static class ContainerBuilderUnityExtensions
    {
        public static RegistrationBuilder RegisterEntryPoint<T>(this IContainerBuilder builder, Lifetime lifetime)
        {
            return builder.Register<T>(lifetime).AsImplementedInterfaces();
        }

        /// <summary>
        /// This stub only registers the component as an instance, while VContainer's
        /// RegisterComponent also injects the component's [Inject] members, which never happens
        /// here.
        /// </summary>
        public static RegistrationBuilder RegisterComponent<TInterface>(this IContainerBuilder builder, TInterface component)
        {
            return builder.RegisterInstance(component);
        }
    }

    internal static class EntryPointDispatcher
    {
        internal static void Dispatch(ScopedContainer container)
        {
            IStartable[] startables = Resolve<IStartable>(container);
            IFixedTickable[] fixedTickables = Resolve<IFixedTickable>(container);
            ITickable[] tickables = Resolve<ITickable>(container);
            ILateTickable[] lateTickables = Resolve<ILateTickable>(container);

            AddLoopItem(LoopPhase.Startup, container, () =>
            {
                Run(startables, entry => entry.Start());
                return false;
            });
            AddLoopItem(LoopPhase.FixedUpdate, container, () => Run(fixedTickables, entry => entry.FixedTick()));
            AddLoopItem(LoopPhase.Update, container, () => Run(tickables, entry => entry.Tick()));
            AddLoopItem(LoopPhase.LateUpdate, container, () => Run(lateTickables, entry => entry.LateTick()));
        }

        private static T[] Resolve<T>(ScopedContainer container)
        {
            return Array.ConvertAll(container.ResolveLocal(typeof(T)), entry => (T)entry);
        }

        private static void AddLoopItem(LoopPhase phase, ScopedContainer container, Func<bool> step)
        {
            EngineWorld.LoopItems.Add((phase, () => !container.IsDisposed && step()));
        }

        private static bool Run<T>(T[] entries, Action<T> call)
        {
            foreach (T entry in entries)
            {
                try
                {
                    call(entry);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }

            return entries.Length > 0;
        }
    }
}
