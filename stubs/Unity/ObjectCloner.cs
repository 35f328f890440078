// Part of the Unity stand-in (no counterpart in Unity's API): what Object.Instantiate does. It copies
// an object tree with its components as the engine's serializer would: serialized fields (public or
// [SerializeField], not [NonSerialized]) are copied, [Serializable] values, arrays and lists deeply,
// references into the copied tree are pointed at the copies, references outside it kept.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, Vector3? position = null, Quaternion? rotation = null)
            where T : Object
        {
            if (Object.IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            if (original is ScriptableObject asset)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(asset.GetType(), true);
                var assetMap = new Dictionary<object, object> { [asset] = copy };
                CopyFields(asset, copy, assetMap);
                copy.name = asset.name + "(Clone)";
                return (T)(object)copy;
            }

            GameObject source = original is Component component ? component.gameObject : (GameObject)(object)original;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CreateTree(source, map, parent);
            clone.name = source.name + "(Clone)";

            foreach (KeyValuePair<object, object> pair in map)
            {
                if (pair.Key is Component from && from is not Transform)
                {
                    CopyFields(from, pair.Value, map);
                }
            }

            Transform cloneTransform = clone.transform;
            if (position.HasValue)
            {
                cloneTransform.position = position.Value;
                cloneTransform.rotation = rotation ?? Quaternion.identity;
            }
            else if (!ReferenceEquals(parent, null) && worldPositionStays)
            {
                cloneTransform.position = source.transform.position;
                cloneTransform.rotation = source.transform.rotation;
            }

            EngineWorld.RefreshActivation(clone);
            return (T)map[original];
        }

        private static GameObject CreateTree(GameObject source, Dictionary<object, object> map, Transform parent)
        {
            var clone = new GameObject(source.name);
            clone.SetActiveQuietly(source.activeSelf);
            if (!ReferenceEquals(parent, null))
            {
                clone.transform.SetParent(parent, false);
            }

            clone.layer = source.layer;
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;

            foreach (Component component in source.Components)
            {
                if (component is Transform || component.IsDestroyed)
                {
                    continue;
                }

                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                if (component is Behaviour behaviour)
                {
                    ((Behaviour)copy).enabled = behaviour.enabled;
                }

                clone.AttachComponent(copy);
                map[component] = copy;
            }

            for (int index = 0; index < source.transform.childCount; index++)
            {
                CreateTree(source.transform.GetChild(index).gameObject, map, clone.transform);
            }

            return clone;
        }

        private static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            for (Type type = source.GetType(); type != null && type != typeof(Object) && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsSerialized(field))
                    {
                        field.SetValue(target, CopyValue(field.GetValue(source), map));
                    }
                }
            }
        }

        private static bool IsSerialized(FieldInfo field)
        {
            return (field.Attributes & FieldAttributes.NotSerialized) == 0 &&
                !field.IsInitOnly &&
                (field.IsPublic || field.IsDefined(typeof(SerializeField), false)) &&
                IsSerializable(field.FieldType);
        }

        /// <summary>What the engine serializes: primitives, enums, strings, engine objects, [Serializable] types of the game or the engine, and arrays and lists of them.</summary>
        private static bool IsSerializable(Type type)
        {
            // Nested collections, such as a list of lists or an array of arrays, count as
            // serializable here, though Unity's serializer leaves them out.
            if (type.IsArray)
            {
                return IsSerializable(type.GetElementType());
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializable(type.GetGenericArguments()[0]);
            }

            return type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type) ||
                ((type.Attributes & TypeAttributes.Serializable) != 0 && type.Namespace?.StartsWith("System", StringComparison.Ordinal) != true);
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                // A null [Serializable] class field stays null here, where Unity's serializer
                // fills it with a new instance.
                case null:
                    return null;
                case Object engineObject:
                    return map.TryGetValue(engineObject, out object mapped) ? mapped : engineObject;
                case string:
                    return value;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (int index = 0; index < array.Length; index++)
                    {
                        arrayCopy.SetValue(CopyValue(array.GetValue(index), map), index);
                    }

                    return arrayCopy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        listCopy.Add(CopyValue(item, map));
                    }

                    return listCopy;
            }

            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum)
            {
                return value;
            }

            // The copy keeps the value's runtime type, where Unity's serializer rebuilds a plain
            // serialized field as its declared type and drops what a derived type adds.
            object copy = type.IsValueType ? value : Activator.CreateInstance(type, true);
            CopyFields(value, copy, map);
            return copy;
        }
    }
}
