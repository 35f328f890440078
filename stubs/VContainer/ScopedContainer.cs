// Stand-in for VContainer's container (its ScopedContainer): resolves by constructor injection (the
// public constructor with the most parameters), makes one instance per registration in the scope that
// registered it, looks in the parent scopes for what its own scope lacks, injects IEnumerable<T> as
// every registration of T in the nearest scope that has one, and disposes the IDisposable instances
// it made, last made first, with the scope.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace VContainer
{
    internal sealed class ScopedContainer : IObjectResolver
    {
        private sealed class Registration
        {
            public RegistrationBuilder Source;
            public Type[] ServiceTypes;
            public bool IsCreated;
            public bool IsResolving;
            public object Value;
        }

        private readonly ScopedContainer _parent;
        private readonly List<Registration> _registrations = new List<Registration>();
        private readonly List<IDisposable> _disposables = new List<IDisposable>();
        private bool _isDisposed;

        internal ScopedContainer(ScopedContainer parent, IEnumerable<RegistrationBuilder> registrations)
        {
            _parent = parent;
            foreach (RegistrationBuilder source in registrations)
            {
                _registrations.Add(new Registration
                {
                    Source = source,
                    ServiceTypes = source.InterfaceTypes?.ToArray() ?? new[] { source.ImplementationType }
                });
            }
        }

        internal bool IsDisposed => _isDisposed;

        public object Resolve(Type type)
        {
            if (type == typeof(IObjectResolver))
            {
                return this;
            }

            for (ScopedContainer scope = this; scope != null; scope = scope._parent)
            {
                Registration registration = scope._registrations.LastOrDefault(entry => entry.ServiceTypes.Contains(type));
                if (registration != null)
                {
                    return scope.GetValue(registration);
                }
            }

            Type elementType = CollectionElementType(type);
            if (elementType != null)
            {
                for (ScopedContainer scope = this; scope != null; scope = scope._parent)
                {
                    object[] local = scope.ResolveLocal(elementType);
                    if (local.Length > 0 || scope._parent == null)
                    {
                        var values = Array.CreateInstance(elementType, local.Length);
                        Array.Copy(local, values, local.Length);
                        return values;
                    }
                }
            }

            throw new VContainerException($"Nothing is registered as {type}.");
        }

        /// <summary>Every registration of the type in this scope only, in registration order.</summary>
        internal object[] ResolveLocal(Type type)
        {
            return _registrations
                .Where(entry => entry.ServiceTypes.Contains(type))
                .ToList()
                .Select(GetValue)
                .ToArray();
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            for (int index = _disposables.Count - 1; index >= 0; index--)
            {
                try
                {
                    _disposables[index].Dispose();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }

            _disposables.Clear();
        }

        private object GetValue(Registration registration)
        {
            RegistrationBuilder source = registration.Source;
            if (source.HasInstance)
            {
                return source.Instance;
            }

            if (registration.IsCreated)
            {
                return registration.Value;
            }

            if (registration.IsResolving)
            {
                throw new VContainerException($"{source.ImplementationType} depends on itself.");
            }

            registration.IsResolving = true;
            try
            {
                object value = source.Factory != null ? source.Factory(this) : Construct(source.ImplementationType);
                registration.Value = value;
                registration.IsCreated = true;
                if (value is IDisposable disposable && !_disposables.Any(known => ReferenceEquals(known, disposable)))
                {
                    _disposables.Add(disposable);
                }

                return value;
            }
            finally
            {
                registration.IsResolving = false;
            }
        }

        private object Construct(Type type)
        {
            // VContainer prefers a constructor marked [Inject] and also injects marked fields,
            // properties and methods. This stub ignores [Inject], takes the public constructor
            // with the most parameters and injects nothing else.
            ConstructorInfo constructor = type
                .GetConstructors(BindingFlags.Instance | BindingFlags.Public)
                .OrderByDescending(candidate => candidate.GetParameters().Length)
                .FirstOrDefault();
            if (constructor == null)
            {
                throw new VContainerException($"{type} has no public constructor.");
            }

            object[] arguments = constructor.GetParameters().Select(parameter => Resolve(parameter.ParameterType)).ToArray();

            try
            {
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException exception)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
        }

        private static Type CollectionElementType(Type type)
        {
            if (!type.IsGenericType)
            {
                return null;
            }

            Type definition = type.GetGenericTypeDefinition();
            // Only IEnumerable<T> counts as a collection here. VContainer also injects
            // IReadOnlyList<T>, which this stub reports as not registered.
            return definition == typeof(IEnumerable<>) ? type.GetGenericArguments()[0] : null;
        }
    }
}
