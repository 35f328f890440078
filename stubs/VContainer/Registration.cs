// Stand-in for VContainer's registration API (namespace VContainer): Lifetime, VContainerException,
// IObjectResolver with Resolve<T>, IContainerBuilder with Register<T>, Register<TInterface, TImpl>,
// factory Register(Func<IObjectResolver, T>), RegisterInstance and RegisterBuildCallback, and
// RegistrationBuilder's As/AsSelf/AsImplementedInterfaces.
using System;
using System.Collections.Generic;

namespace VContainer
{
    /// <summary>Each registration is one instance per scope that registers it.</summary>
    public enum Lifetime
    {
        /// <summary>
        /// Only Singleton exists in this stub; VContainer's Lifetime also has Transient and Scoped.
        /// </summary>
        Singleton = 1
    }

    public sealed class VContainerException : Exception
    {
        public VContainerException(string message)
            : base(message)
        {
        }
    }

    public interface IObjectResolver : IDisposable
    {
        object Resolve(Type type);
    }

    public static class IObjectResolverExtensions
    {
        public static T Resolve<T>(this IObjectResolver resolver)
        {
            return (T)resolver.Resolve(typeof(T));
        }
    }

    public interface IContainerBuilder
    {
        RegistrationBuilder Register(RegistrationBuilder registrationBuilder);

        void RegisterBuildCallback(Action<IObjectResolver> callback);
    }

    public static class ContainerBuilderExtensions
    {
        /// <summary>
        /// The lifetime argument is ignored here and in the factory overload below. Every
        /// registration gets one instance in the scope that registered it, which matches VContainer
        /// only for Singleton.
        /// </summary>
        public static RegistrationBuilder Register<T>(this IContainerBuilder builder, Lifetime lifetime)
        {
            return builder.Register(new RegistrationBuilder(typeof(T), null, null, false));
        }

        public static RegistrationBuilder Register<TInterface, TImplement>(this IContainerBuilder builder, Lifetime lifetime)
            where TImplement : TInterface
        {
            return builder.Register<TImplement>(lifetime).As<TInterface>();
        }

        public static RegistrationBuilder Register<T>(
            this IContainerBuilder builder,
            Func<IObjectResolver, T> implementationFactory,
            Lifetime lifetime)
        {
            return builder.Register(new RegistrationBuilder(typeof(T), resolver => implementationFactory(resolver), null, false));
        }

        public static RegistrationBuilder RegisterInstance<T>(this IContainerBuilder builder, T instance)
        {
            return builder.Register(new RegistrationBuilder(typeof(T), null, instance, true));
        }
    }

    /// <summary>One registration: registered as its own type unless As/AsImplementedInterfaces name others.</summary>
    public class RegistrationBuilder
    {
        internal RegistrationBuilder(Type implementationType, Func<IObjectResolver, object> factory, object instance, bool hasInstance)
        {
            ImplementationType = implementationType;
            Factory = factory;
            Instance = instance;
            HasInstance = hasInstance;
        }

        internal Type ImplementationType { get; }

        internal Func<IObjectResolver, object> Factory { get; }

        internal object Instance { get; }

        internal bool HasInstance { get; }

        internal List<Type> InterfaceTypes { get; private set; }

        public RegistrationBuilder As<TInterface>()
        {
            return As(typeof(TInterface));
        }

        public RegistrationBuilder As<TInterface1, TInterface2>()
        {
            return As(typeof(TInterface1)).As(typeof(TInterface2));
        }

        public RegistrationBuilder As<TInterface1, TInterface2, TInterface3>()
        {
            return As(typeof(TInterface1)).As(typeof(TInterface2)).As(typeof(TInterface3));
        }

        public RegistrationBuilder AsSelf()
        {
            return As(ImplementationType);
        }

        public RegistrationBuilder AsImplementedInterfaces()
        {
            foreach (Type interfaceType in ImplementationType.GetInterfaces())
            {
                As(interfaceType);
            }

            return this;
        }

        private RegistrationBuilder As(Type type)
        {
            InterfaceTypes ??= new List<Type>();
            if (!InterfaceTypes.Contains(type))
            {
                InterfaceTypes.Add(type);
            }

            return this;
        }
    }

    /// <summary>Collects registrations; LifetimeScope builds its container from them.</summary>
    public sealed class ContainerBuilder : IContainerBuilder
    {
        internal readonly List<RegistrationBuilder> Registrations = new List<RegistrationBuilder>();
        internal readonly List<Action<IObjectResolver>> BuildCallbacks = new List<Action<IObjectResolver>>();

        public RegistrationBuilder Register(RegistrationBuilder registrationBuilder)
        {
            Registrations.Add(registrationBuilder);
            return registrationBuilder;
        }

        public void RegisterBuildCallback(Action<IObjectResolver> callback)
        {
            BuildCallbacks.Add(callback);
        }

        internal ScopedContainer Build(ScopedContainer parent)
        {
            var container = new ScopedContainer(parent, Registrations);
            foreach (Action<IObjectResolver> callback in BuildCallbacks)
            {
                callback(container);
            }

            return container;
        }
    }
}
