/*
 * A pool of explosion impact effect instances, all created as children of one root Transform from
 * a single prefab. Play takes an idle instance or clones a new one, activates it and starts it.
 * The instance comes back to the idle stack only when its PlaybackCompleted event fires, so the
 * pool has no other record of which instances are busy. A constructor can prewarm a number of
 * instances. Dispose unsubscribes from every instance the pool created and destroys it, whether
 * idle or playing, after which Play throws.
 */
using System;
using System.Collections.Generic;
using Raid.Core.Space;
using UnityEngine;

namespace Raid.Gameplay.Unity.Explosions
{
    public sealed class ExplosionImpactVfxPool2D : IDisposable
    {
        private readonly Transform _runtimeRoot;
        private readonly ExplosionImpactVfxRuntime2D _prefab;

        /// <summary>
        /// Idle, deactivated instances ready for reuse; as a stack, the most recently returned
        /// instance is handed out first.
        /// </summary>
        private readonly Stack<ExplosionImpactVfxRuntime2D> _available =
            new Stack<ExplosionImpactVfxRuntime2D>();

        /// <summary>
        /// Every instance this pool has created, idle or playing. OnPlaybackCompleted uses it to
        /// ignore instances it does not own, and Dispose uses it to find every instance to destroy.
        /// </summary>
        private readonly HashSet<ExplosionImpactVfxRuntime2D> _owned =
            new HashSet<ExplosionImpactVfxRuntime2D>();

        private bool _isDisposed;

        public ExplosionImpactVfxPool2D(
            Transform runtimeRoot,
            ExplosionImpactVfxRuntime2D prefab,
            int prewarmCount)
        {
            _runtimeRoot = runtimeRoot ?? throw new ArgumentNullException(nameof(runtimeRoot));
            _prefab = prefab ?? throw new ArgumentNullException(nameof(prefab));

            if (prewarmCount < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(prewarmCount),
                    prewarmCount,
                    "Prewarm count не может быть отрицательным.");
            }

            // The prefab is checked once, before any clone exists, so a misconfigured prefab fails
            // the constructor without leaving partly built instances behind.
            _prefab.ValidateConfiguration();

            // Each prewarmed instance is already validated, subscribed and deactivated by
            // CreateRuntime. A count of zero creates nothing and defers all creation to Play.
            for (int index = 0; index < prewarmCount; index++)
            {
                ExplosionImpactVfxRuntime2D runtime = CreateRuntime();
                _available.Push(runtime);
            }
        }

        public void Play(WorldPosition2D position, float radius)
        {
            EnsureNotDisposed();

            // The instance is not tracked as busy here; it rejoins _available only when its
            // PlaybackCompleted event reaches OnPlaybackCompleted.
            ExplosionImpactVfxRuntime2D runtime = TakeAvailableOrCreate();

            try
            {
                runtime.gameObject.SetActive(true);
                runtime.Play(position, radius);
            }
            catch
            {
                // If activation or Play throws, the instance is reset, hidden and returned to the
                // idle stack before rethrowing, so a failed call does not lose an owned instance.
                runtime.ResetForReuse();
                runtime.gameObject.SetActive(false);
                _available.Push(runtime);
                throw;
            }
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;

            // The flag is set before anything is destroyed, so a completion event raised during
            // teardown is ignored by OnPlaybackCompleted instead of pushing onto a stack that is
            // being cleared.
            _isDisposed = true;

            foreach (ExplosionImpactVfxRuntime2D runtime in _owned)
            {
                // Unity's overloaded == makes destroyed objects compare equal to null, so
                // instances already destroyed elsewhere are skipped.
                if (runtime == null)
                    continue;

                runtime.PlaybackCompleted -= OnPlaybackCompleted;
                UnityEngine.Object.Destroy(runtime.gameObject);
            }

            _available.Clear();
            _owned.Clear();
        }

        private ExplosionImpactVfxRuntime2D TakeAvailableOrCreate()
        {
            // Popped entries that Unity has since destroyed compare equal to null and are dropped.
            // If every entry is gone, a fresh instance is created.
            while (_available.Count > 0)
            {
                ExplosionImpactVfxRuntime2D runtime = _available.Pop();

                if (runtime != null)
                    return runtime;
            }

            return CreateRuntime();
        }

        private ExplosionImpactVfxRuntime2D CreateRuntime()
        {
            ExplosionImpactVfxRuntime2D runtime =
                UnityEngine.Object.Instantiate(_prefab, _runtimeRoot);

            // Instantiate appends "(Clone)" to the name, so the prefab's name is restored.
            runtime.name = _prefab.name;

            runtime.ValidateConfiguration();
            // Subscribing here, in the only place instances are made, means every owned instance
            // reports back to the pool.
            runtime.PlaybackCompleted += OnPlaybackCompleted;
            runtime.ResetForReuse();
            runtime.gameObject.SetActive(false);

            // On a duplicate registration the new clone is destroyed before throwing, so it never
            // joins the pool.
            if (!_owned.Add(runtime))
            {
                UnityEngine.Object.Destroy(runtime.gameObject);

                throw new InvalidOperationException(
                    "Explosion VFX runtime уже зарегистрирован в pool.");
            }

            return runtime;
        }

        private void OnPlaybackCompleted(ExplosionImpactVfxRuntime2D runtime)
        {
            // Events from instances this pool did not create are ignored, as is any event arriving
            // after Dispose.
            if (runtime == null || !_owned.Contains(runtime))
                return;

            if (_isDisposed)
                return;

            runtime.ResetForReuse();
            runtime.gameObject.SetActive(false);
            // The instance goes back under _runtimeRoot with worldPositionStays set to false, so
            // its local position, rotation and scale values are kept unchanged.
            runtime.transform.SetParent(_runtimeRoot, false);

            _available.Push(runtime);
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(ExplosionImpactVfxPool2D));
        }
    }
}
