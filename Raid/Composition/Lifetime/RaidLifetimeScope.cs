/*
 * Shared base for the run and scene VContainer scopes. A subclass's Configure calls
 * CaptureLifetimeContext, and the build callback stores the resolved TLifetime, so Context and
 * IsReady reflect the built container. Teardown goes through Terminate or Unity's OnDestroy. Both
 * mark the scope terminated and cancel the context before the container is released, and OnDestroy
 * also drops the context reference.
 */
using System;
using Raid.Application.Lifetime;
using UnityEngine;
using VContainer;
using VContainer.Unity;

namespace Raid.Composition.Lifetime
{
    /// <summary>
    /// Общая базовая функциональность Raid-lifetime scopes.
    /// Класс остаётся абстрактным и сам никуда не регистрируется.
    /// </summary>
    public abstract class RaidLifetimeScope<TLifetime> : LifetimeScope
        where TLifetime : LifetimeContext
    {
        private TLifetime _context;
        private bool _isTerminated;

        /// <summary>
        /// True only after the build callback has run and a container exists; false again once
        /// OnDestroy has dropped the context.
        /// </summary>
        public bool IsReady => _context != null && Container != null;
        public bool IsTerminated => _isTerminated;

        public TLifetime Context
        {
            get
            {
                if (_context == null)
                {
                    throw new InvalidOperationException(
                        $"{GetType().Name} ещё не создал lifetime-контекст.");
                }

                return _context;
            }
        }

        /// <summary>
        /// Calling this again does nothing. Cancellation runs before Dispose, so work watching the
        /// context stops while its services still exist.
        /// </summary>
        public void Terminate()
        {
            if (_isTerminated)
            {
                return;
            }

            _isTerminated = true;
            CancelContext();
            Dispose();
        }

        protected void CaptureLifetimeContext(IContainerBuilder builder)
        {
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            // Runs only once the container is built, so Context throws and IsReady is false until
            // then.
            builder.RegisterBuildCallback(resolver =>
            {
                _context = resolver.Resolve<TLifetime>();
            });
        }

        protected override void OnDestroy()
        {
            // Marks the scope terminated so a later Terminate call returns at once.
            _isTerminated = true;
            CancelContext();

            try
            {
                base.OnDestroy();
            }
            finally
            {
                // In finally, so Context throws after destruction even when base teardown fails.
                _context = null;
            }
        }

        private void CancelContext()
        {
            // Skips a missing, disposed or already cancelled context, so several teardown paths
            // never cancel twice.
            if (_context == null ||
                _context.IsDisposed ||
                _context.IsCancellationRequested)
            {
                return;
            }

            try
            {
                _context.Cancel();
            }
            catch (Exception exception)
            {
                // Logged, not rethrown, so Dispose or base OnDestroy still runs after a failing
                // cancellation.
                Debug.LogException(exception, this);
            }
        }
    }
}
