/*
 * Subscribes once to the cancel input and keeps the registered routes in a list used as a stack.
 * Register appends a route and returns a lease whose Dispose removes that route. Each cancel looks
 * only at the last entry, and with an empty list the cancel goes to CancelUnhandled subscribers
 * instead. Dispose unsubscribes from the input and drops the routes and the subscribers, after
 * which Register throws.
 */
using System;
using System.Collections.Generic;
using Raid.Application.Input;

namespace Raid.UI.Navigation
{
    /// <summary>
    /// Routes each cancel input to the route registered last that is still held; with no route the
    /// cancel is raised as CancelUnhandled.
    /// </summary>
    public sealed class UiCancelRouter : IUiCancelRouter, IDisposable
    {
        private readonly IUiCancelInput _cancelInput;
        /// <summary>
        /// The last element is the top route, so routes are ordered by when they were registered,
        /// not by any priority.
        /// </summary>
        private readonly List<UiCancelRoute> _routes = new List<UiCancelRoute>();
        private bool _isDisposed;

        public UiCancelRouter(IUiCancelInput cancelInput)
        {
            _cancelInput = cancelInput ?? throw new ArgumentNullException(nameof(cancelInput));
            _cancelInput.CancelRequested += OnCancelRequested;
        }

        public event Action CancelUnhandled;

        public IDisposable Register(UiCancelRoute route)
        {
            if (route == null)
            {
                throw new ArgumentNullException(nameof(route));
            }

            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(UiCancelRouter));
            }

            _routes.Add(route);
            return new RouteLease(this, route);
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _cancelInput.CancelRequested -= OnCancelRequested;
            _routes.Clear();
            // Clearing the subscribers means the router keeps no references to them after
            // disposal.
            CancelUnhandled = null;
        }

        private void OnCancelRequested()
        {
            if (_isDisposed)
            {
                return;
            }

            if (_routes.Count == 0)
            {
                CancelUnhandled?.Invoke();
                return;
            }

            UiCancelRoute top = _routes[_routes.Count - 1];
            // A top route with any other rule still absorbs the cancel: CancelUnhandled is not
            // raised and no older route is reached.
            if (top.Rule == UiCancelRule.Handle)
            {
                top.Handler();
            }
        }

        private sealed class RouteLease : IDisposable
        {
            private UiCancelRouter _router;
            private readonly UiCancelRoute _route;

            public RouteLease(UiCancelRouter router, UiCancelRoute route)
            {
                _router = router;
                _route = route;
            }

            public void Dispose()
            {
                // Only this registration is removed, wherever it stands in the stack.
                _router?._routes.Remove(_route);
                // Dropping the router makes a second Dispose a no-op.
                _router = null;
            }
        }
    }
}
