/*
 * Reuses enemy instances grouped by the prefab they were created from, under a single runtime root
 * transform. Each owned instance appears in _originByInstance. It is either in _leasedInstances or
 * idle in its prefab's stack in _availableByPrefab. Rent pops or instantiates an instance,
 * repositions it in the XY plane and activates it. Return deactivates a fully reset instance and
 * pushes it back. Discard and failed rentals destroy the instance and stop tracking it. Dispose
 * destroys every owned instance, including those still rented, and any later Rent, Return,
 * Discard, IsOwnedBy or GetAvailableCount call throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;

namespace Raid.Gameplay.Unity.Spawning
{
    public sealed class EnemyRuntimePool : IDisposable
    {
        private readonly Transform _runtimeRoot;
        /// <summary>
        /// Idle instances per source prefab, keyed by the prefab reference.
        /// </summary>
        private readonly Dictionary<EnemyRuntime, Stack<EnemyRuntime>>
            _availableByPrefab =
                new Dictionary<EnemyRuntime, Stack<EnemyRuntime>>();
        /// <summary>
        /// Maps every owned instance, idle or rented, to its prefab. Its key count is OwnedCount.
        /// </summary>
        private readonly Dictionary<EnemyRuntime, EnemyRuntime>
            _originByInstance =
                new Dictionary<EnemyRuntime, EnemyRuntime>();
        private readonly HashSet<EnemyRuntime> _leasedInstances =
            new HashSet<EnemyRuntime>();

        private bool _isDisposed;

        public EnemyRuntimePool(Transform runtimeRoot)
        {
            ValidateRuntimeRoot(runtimeRoot);
            _runtimeRoot = runtimeRoot;
        }

        public Transform RuntimeRoot => _runtimeRoot;

        /// <summary>
        /// These counts read the collections directly without a disposal check. They report 0 after
        /// Dispose because the collections are cleared.
        /// </summary>
        public int OwnedCount => _originByInstance.Count;

        public int LeasedCount => _leasedInstances.Count;

        /// <summary>
        /// Returns 0 for a prefab this pool has never created an instance of.
        /// </summary>
        public int GetAvailableCount(EnemyRuntime prefab)
        {
            EnsureNotDisposed();
            EnsurePrefabAssigned(prefab);

            return _availableByPrefab.TryGetValue(
                       prefab,
                       out Stack<EnemyRuntime> availableInstances)
                ? availableInstances.Count
                : 0;
        }

        public EnemyRuntime Rent(
            EnemyRuntime prefab,
            Vector3 position,
            Quaternion rotation)
        {
            EnsureNotDisposed();
            EnsurePrefabAssigned(prefab);
            EnsureFinite(position, nameof(position));
            EnsureFinite(rotation, nameof(rotation));

            Stack<EnemyRuntime> availableInstances =
                GetOrCreateBucket(prefab);

            EnemyRuntime instance = availableInstances.Count > 0
                ? availableInstances.Pop()
                : CreateInstance(prefab);

            // Unity's overloaded null test also catches a pooled object destroyed by other code
            // while it sat idle in the stack.
            if (instance == null)
            {
                throw new InvalidOperationException(
                    "Enemy Runtime был уничтожен вне владельца pool.");
            }

            // A duplicate entry means the same object was popped while already rented, which
            // breaks the idle/leased split.
            if (!_leasedInstances.Add(instance))
            {
                throw new InvalidOperationException(
                    "Enemy Runtime уже находится в аренде.");
            }

            try
            {
                PrepareLeasedInstance(instance, position, rotation);
                return instance;
            }
            catch
            {
                _leasedInstances.Remove(instance);
                RemoveOwnedInstance(instance);
                DestroyInstance(instance);
                throw;
            }
        }

        public void Return(EnemyRuntime runtime)
        {
            EnsureNotDisposed();

            EnsureOwnedRuntime(runtime, out EnemyRuntime originPrefab);
            if (!_leasedInstances.Contains(runtime))
            {
                throw new InvalidOperationException(
                    "Enemy Runtime не находится в аренде или уже был возвращён.");
            }

            // Both flags must already be false. The pool only deactivates and reparents and does
            // not reset the enemy itself.
            if (runtime.IsPrepared || runtime.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Enemy Runtime должен быть полностью сброшен до возврата в pool.");
            }

            runtime.gameObject.SetActive(false);
            // Reparenting with worldPositionStays false keeps the local transform values under the
            // root rather than preserving world placement.
            runtime.transform.SetParent(_runtimeRoot, false);

            _leasedInstances.Remove(runtime);
            GetOrCreateBucket(originPrefab).Push(runtime);
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            // Leased instances are destroyed too, so anything still holding one ends up with a
            // destroyed object.
            List<EnemyRuntime> ownedInstances =
                new List<EnemyRuntime>(_originByInstance.Keys);

            for (int i = 0; i < ownedInstances.Count; i++)
            {
                DestroyInstance(ownedInstances[i]);
            }

            _availableByPrefab.Clear();
            _originByInstance.Clear();
            _leasedInstances.Clear();
        }

        /// <summary>
        /// Returns false instead of throwing on null arguments or unknown instances. The prefab
        /// must match by reference, not just by name.
        /// </summary>
        public bool IsOwnedBy(EnemyRuntime runtime, EnemyRuntime prefab)
        {
            EnsureNotDisposed();

            return runtime != null
                   && prefab != null
                   && _originByInstance.TryGetValue(
                       runtime,
                       out EnemyRuntime originPrefab)
                   && ReferenceEquals(originPrefab, prefab);
        }

        /// <summary>
        /// Only rented instances can be discarded. An idle one in a stack throws, which keeps
        /// destroyed objects out of the stacks.
        /// </summary>
        public void Discard(EnemyRuntime runtime)
        {
            EnsureNotDisposed();

            EnsureOwnedRuntime(runtime, out EnemyRuntime originPrefab);
            if (!_leasedInstances.Remove(runtime))
            {
                throw new InvalidOperationException(
                    "Можно удалить только арендованный Enemy Runtime.");
            }

            RemoveOwnedInstance(runtime);
            DestroyInstance(runtime);
        }

        private EnemyRuntime CreateInstance(EnemyRuntime prefab)
        {
            EnemyRuntime instance = UnityEngine.Object.Instantiate(
                prefab,
                _runtimeRoot);

            // Copying the prefab name drops the "(Clone)" suffix Unity adds to instantiated
            // objects.
            instance.name = prefab.name;
            instance.gameObject.SetActive(false);
            _originByInstance.Add(instance, prefab);

            return instance;
        }

        private void PrepareLeasedInstance(
            EnemyRuntime instance,
            Vector3 position,
            Quaternion rotation)
        {
            // Example: position (3, 2, 5) becomes (3, 2, 0).
            Vector3 normalizedPosition = new Vector3(
                position.x,
                position.y,
                0f);

            // Keeps only the Z Euler angle. Example: Euler (30, 10, 90) becomes (0, 0, 90).
            float zRotation = rotation.eulerAngles.z;
            Quaternion normalizedRotation = Quaternion.Euler(0f, 0f, zRotation);

            // Stays inactive while the transform and body are moved, and is activated only after
            // everything is set.
            instance.gameObject.SetActive(false);
            instance.transform.SetParent(_runtimeRoot, false);
            instance.transform.SetPositionAndRotation(
                normalizedPosition,
                normalizedRotation);

            Rigidbody2D rigidbody2D = instance.Rigidbody;
            if (rigidbody2D != null)
            {
                // The body is placed directly to match the transform, and both velocities are
                // zeroed so a reused instance carries no motion from its previous use.
                rigidbody2D.position = new Vector2(
                    normalizedPosition.x,
                    normalizedPosition.y);

                rigidbody2D.rotation = zRotation;
                rigidbody2D.linearVelocity = Vector2.zero;
                rigidbody2D.angularVelocity = 0f;
            }

            instance.gameObject.SetActive(true);
        }

        private Stack<EnemyRuntime> GetOrCreateBucket(EnemyRuntime prefab)
        {
            if (_availableByPrefab.TryGetValue(
                    prefab,
                    out Stack<EnemyRuntime> bucket))
            {
                return bucket;
            }

            bucket = new Stack<EnemyRuntime>();
            _availableByPrefab.Add(prefab, bucket);

            return bucket;
        }

        private void EnsureOwnedRuntime(
            EnemyRuntime runtime,
            out EnemyRuntime originPrefab)
        {
            if (runtime == null)
            {
                throw new ArgumentNullException(nameof(runtime));
            }

            if (!_originByInstance.TryGetValue(runtime, out originPrefab))
            {
                throw new InvalidOperationException(
                    "Enemy Runtime не принадлежит текущему pool.");
            }
        }

        private void RemoveOwnedInstance(EnemyRuntime runtime)
        {
            _originByInstance.Remove(runtime);
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(EnemyRuntimePool));
            }
        }

        private static void ValidateRuntimeRoot(Transform runtimeRoot)
        {
            if (runtimeRoot == null)
            {
                throw new ArgumentNullException(nameof(runtimeRoot));
            }

            if (!runtimeRoot.gameObject.scene.IsValid())
            {
                throw new InvalidOperationException(
                    "Runtime root должен принадлежать валидной Unity-сцене.");
            }
        }

        private static void EnsurePrefabAssigned(EnemyRuntime prefab)
        {
            if (prefab == null)
            {
                throw new ArgumentNullException(nameof(prefab));
            }
        }

        private static void EnsureFinite(Vector3 value, string parameterName)
        {
            if (!IsFinite(value.x) || !IsFinite(value.y) || !IsFinite(value.z))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Позиция должна содержать конечные координаты.");
            }
        }

        private static void EnsureFinite(
            Quaternion value,
            string parameterName)
        {
            if (!IsFinite(value.x)
                || !IsFinite(value.y)
                || !IsFinite(value.z)
                || !IsFinite(value.w))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Поворот должен содержать конечные компоненты.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static void DestroyInstance(EnemyRuntime runtime)
        {
            if (runtime == null)
            {
                return;
            }

            DestroyGameObject(runtime.gameObject);
        }

        /// <summary>
        /// In play mode Destroy is deferred until the end of the frame. Outside play mode
        /// DestroyImmediate is used because Destroy is not allowed there.
        /// </summary>
        private static void DestroyGameObject(GameObject gameObject)
        {
            if (gameObject == null)
            {
                return;
            }

            if (UnityEngine.Application.isPlaying)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            UnityEngine.Object.DestroyImmediate(gameObject);
        }
    }
}
