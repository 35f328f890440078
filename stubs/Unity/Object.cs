// Stand-in for UnityEngine.Object: the engine object base (name, Instantiate as a copy of the object
// tree with its components, Destroy/DestroyImmediate, and the engine's "== null" for destroyed objects).
using System;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastEntityId;
        private string _name = string.Empty;
        private int _entityId;

        internal bool IsDestroyed { get; set; }

        public string name
        {
            get => this is Component component && !ReferenceEquals(component.gameObject, null)
                ? component.gameObject.name
                : _name;
            set
            {
                if (this is Component component && !ReferenceEquals(component.gameObject, null))
                {
                    component.gameObject.name = value;
                    return;
                }

                _name = value ?? string.Empty;
            }
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Instantiate(original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return ObjectCloner.Clone(original, parent, instantiateInWorldSpace);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return ObjectCloner.Clone(original, parent, false, position, rotation);
        }

        /// <summary>Destroys at the end of the current (or next) frame, as the engine does.</summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
            {
                EngineWorld.QueueDestroy(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
            {
                EngineWorld.DestroyNow(obj);
            }
        }

        /// <summary>The object's identity, unique among the objects of this run.</summary>
        public EntityId GetEntityId()
        {
            if (_entityId == 0)
            {
                _entityId = System.Threading.Interlocked.Increment(ref _lastEntityId);
            }

            return new EntityId(_entityId);
        }

        public override string ToString()
        {
            return $"{name} ({GetType().FullName})";
        }

        /// <summary>
        /// A destroyed object's Equals(null) gives false here, where Unity's Equals, like its ==,
        /// gives true.
        /// </summary>
        public override bool Equals(object other)
        {
            return other is Object obj && this == obj;
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        /// <summary>
        /// Two different destroyed objects compare equal here, while Unity compares their instance
        /// IDs and finds them unequal.
        /// </summary>
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }

            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        internal static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj.IsDestroyed;
        }
    }
}
