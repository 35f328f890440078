/*
 * Decides each fixed step whether a body's collider collides with each nearby one-way platform,
 * switching Physics2D.IgnoreCollision for that pair. UpdatePolicy queries platform colliders in a
 * box swept along the body's velocity, first prunes or advances already tracked pairs against that
 * query, then creates or updates a pair for each hit. A pair is Solid, PassThrough or ForcedDrop;
 * the first two switch with a height hysteresis around the platform top, while ForcedDrop, started
 * by TryBeginDrop on platforms the body stands on, lasts until the body is fully below the
 * platform or beside it. RestoreAll re-enables every ignored pair and forgets all pairs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Raid.Gameplay.Unity.Physics
{
    public sealed class OneWayPlatformCollisionController2D
    {
        /// <summary>
        /// Starting list capacities; the lists are cleared and reused on each call.
        /// </summary>
        private const int InitialContactCapacity = 8;
        private const int InitialQueryCapacity = 8;
        private const int InitialPairCapacity = 4;
        /// <summary>
        /// Half-widths of the hysteresis band around the platform top: feet at least this far below
        /// it mean PassThrough, at least this far above it mean Solid.
        /// </summary>
        private const float BelowSurfaceClearance = 0.02f;
        private const float AboveSurfaceClearance = 0.02f;
        /// <summary>
        /// Margin added on every side of the swept query box.
        /// </summary>
        private const float QueryPadding = 0.05f;
        /// <summary>
        /// Tolerance for the below-platform and sideways release tests that end a forced drop.
        /// </summary>
        private const float SeparationEpsilon = 0.01f;

        private readonly Collider2D _bodyCollider;
        private readonly Rigidbody2D _bodyRigidbody;
        private readonly int _oneWayPlatformLayer;
        /// <summary>
        /// Matches only non-trigger colliders on the one-way layer; shared by the overlap query and
        /// the contact query.
        /// </summary>
        private readonly ContactFilter2D _platformFilter;
        private readonly List<ContactPoint2D> _contacts;
        private readonly List<Collider2D> _queryResults;
        /// <summary>
        /// One entry per tracked platform collider, found by linear search.
        /// </summary>
        private readonly List<PlatformPairState> _trackedPairs;

        public OneWayPlatformCollisionController2D(
            Collider2D bodyCollider,
            int oneWayPlatformLayer)
        {
            if (bodyCollider == null)
                throw new ArgumentNullException(nameof(bodyCollider));
            // The Rigidbody2D supplies the velocity used to sweep the query box, so a collider
            // without one is rejected up front.
            if (bodyCollider.attachedRigidbody == null)
            {
                throw new ArgumentException(
                    "Collider2D должен быть связан с Rigidbody2D.",
                    nameof(bodyCollider));
            }

            // The layer is shifted into a 32-bit mask below, so it must lie in 0..31.
            if (oneWayPlatformLayer < 0 || oneWayPlatformLayer > 31)
                throw new ArgumentOutOfRangeException(nameof(oneWayPlatformLayer));

            _bodyCollider = bodyCollider;
            _bodyRigidbody = bodyCollider.attachedRigidbody;
            _oneWayPlatformLayer = oneWayPlatformLayer;
            _platformFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = 1 << oneWayPlatformLayer,
                useTriggers = false
            };
            _contacts = new List<ContactPoint2D>(InitialContactCapacity);
            _queryResults = new List<Collider2D>(InitialQueryCapacity);
            _trackedPairs = new List<PlatformPairState>(InitialPairCapacity);
        }

        public void UpdatePolicy(float fixedDeltaTime)
        {
            EnsureBodyAvailable();
            EnsureDeltaTime(fixedDeltaTime);

            var bodyBounds = _bodyCollider.bounds;
            var linearVelocity = _bodyRigidbody.linearVelocity;
            var queryBounds = CreatePredictiveQueryBounds(
                bodyBounds,
                linearVelocity,
                fixedDeltaTime);
            // Cleared so that ContainsQueryResult can match nothing from an earlier call.
            _queryResults.Clear();
            Physics2D.OverlapBox(
                queryBounds.center,
                queryBounds.size,
                0f,
                _platformFilter,
                _queryResults);

            // Pruning needs this step's query results and runs before the per-hit loop, so a pair
            // released here can be created again in the same call with a fresh initial mode; a
            // forced drop ended by sideways separation while the platform is still in the box is
            // tracked again at once.
            UpdateTrackedPairs(bodyBounds);

            for (var i = 0; i < _queryResults.Count; i++)
            {
                var platformCollider = _queryResults[i];
                if (!IsValidPlatformCollider(platformCollider))
                    continue;

                // The vertical speed only matters when the feet fall inside the hysteresis band of
                // a newly seen platform.
                UpdatePlatformPair(platformCollider, bodyBounds, linearVelocity.y);
            }
        }

        /// <summary>
        /// Starts a drop through every one-way platform the body currently stands on, judged from
        /// live contacts rather than the swept query. Returns true if any qualifying contact was
        /// found, even when its platform was already in ForcedDrop.
        /// </summary>
        public bool TryBeginDrop()
        {
            EnsureBodyAvailable();

            _contacts.Clear();
            var contactCount = _bodyCollider.GetContacts(_platformFilter, _contacts);
            var beganDrop = false;

            for (var i = 0; i < contactCount; i++)
            {
                var contact = _contacts[i];
                if (!contact.enabled)
                    continue;

                var bodyOrientedNormal = GetBodyOrientedNormal(contact);
                // Skips side contacts, whose normal is more horizontal than vertical, then
                // contacts whose upward part is below the shared threshold, leaving only platforms
                // that hold the body from below.
                if (Mathf.Abs(bodyOrientedNormal.y) < Mathf.Abs(bodyOrientedNormal.x))
                    continue;
                if (bodyOrientedNormal.y < BodyContactProbe2D.ContactNormalThreshold)
                    continue;

                var platformCollider = GetContactedCollider(contact);
                if (!IsValidPlatformCollider(platformCollider))
                    continue;

                var pairIndex = FindTrackedPairIndex(platformCollider);
                if (pairIndex < 0)
                {
                    // An untracked platform is not ignored yet, so its collision is ignored now
                    // and the pair starts straight in ForcedDrop.
                    SetCollisionIgnored(platformCollider, true);
                    _trackedPairs.Add(new PlatformPairState(
                        platformCollider,
                        PlatformPairMode.ForcedDrop));
                }
                else
                {
                    var state = _trackedPairs[pairIndex];
                    if (state.Mode != PlatformPairMode.ForcedDrop)
                    {
                        // A PassThrough pair is already ignored, so only a Solid pair needs its
                        // physics flag changed.
                        if (state.Mode == PlatformPairMode.Solid)
                            SetCollisionIgnored(platformCollider, true);

                        state.Mode = PlatformPairMode.ForcedDrop;
                        // PlatformPairState is a struct, so the changed copy has to be written
                        // back into the list.
                        _trackedPairs[pairIndex] = state;
                    }
                }

                beganDrop = true;
            }

            return beganDrop;
        }

        public void RestoreAll()
        {
            // Walks backwards because RemoveTrackedPair shrinks the list; every non-Solid pair
            // gets its collision re-enabled where the colliders can still be modified.
            for (var i = _trackedPairs.Count - 1; i >= 0; i--)
            {
                RemoveTrackedPair(i, restoreCollision: true);
            }

            _contacts.Clear();
            _queryResults.Clear();
        }

        private void UpdateTrackedPairs(Bounds bodyBounds)
        {
            // Iterates backwards so removals do not shift entries still to be visited.
            for (var i = _trackedPairs.Count - 1; i >= 0; i--)
            {
                var state = _trackedPairs[i];
                var platformCollider = state.PlatformCollider;
                // A destroyed, disabled, trigger or relayered platform is dropped without touching
                // its ignore flag.
                if (!IsValidPlatformCollider(platformCollider))
                {
                    RemoveTrackedPair(i, restoreCollision: false);
                    continue;
                }

                var containsQueryResult = ContainsQueryResult(platformCollider);
                // A forced drop survives even when the platform is outside the query box; only
                // sideways separation or passing fully below ends it.
                if (state.Mode == PlatformPairMode.ForcedDrop)
                {
                    if (IsSeparatedHorizontally(bodyBounds, platformCollider.bounds))
                    {
                        RemoveTrackedPair(i, restoreCollision: true);
                        continue;
                    }

                    // Once the body's top is at or below the platform's bottom plus 0.01, the drop
                    // becomes an ordinary PassThrough that can turn Solid again if the body rises
                    // above the top; if the platform is also outside the query, the pair is
                    // removed and collision restored at once.
                    if (HasClearedPlatformBelow(bodyBounds, platformCollider.bounds))
                    {
                        state.Mode = PlatformPairMode.PassThrough;
                        _trackedPairs[i] = state;

                        if (!containsQueryResult)
                            RemoveTrackedPair(i, restoreCollision: true);
                    }

                    continue;
                }

                // Solid and PassThrough pairs live only while the platform is in the query box;
                // leaving it restores collision for a PassThrough pair.
                if (!containsQueryResult)
                    RemoveTrackedPair(i, restoreCollision: true);
            }
        }

        /// <summary>
        /// Creates a pair for a newly seen platform or moves an existing one through the
        /// hysteresis; ForcedDrop pairs are left to UpdateTrackedPairs.
        /// </summary>
        private void UpdatePlatformPair(
            Collider2D platformCollider,
            Bounds bodyBounds,
            float verticalVelocity)
        {
            var trackedPairIndex = FindTrackedPairIndex(platformCollider);
            if (trackedPairIndex < 0)
            {
                var initialMode = ResolveInitialMode(
                    bodyBounds,
                    platformCollider.bounds,
                    verticalVelocity);
                // A new Solid pair needs no physics change, since the pair collides unless
                // ignored.
                if (initialMode == PlatformPairMode.PassThrough)
                    SetCollisionIgnored(platformCollider, true);

                _trackedPairs.Add(new PlatformPairState(platformCollider, initialMode));
                return;
            }

            var state = _trackedPairs[trackedPairIndex];
            // Returning here also keeps ForcedDrop away from ResolveNextMode, whose default branch
            // would throw.
            if (state.Mode == PlatformPairMode.ForcedDrop)
                return;

            var nextMode = ResolveNextMode(state.Mode, bodyBounds, platformCollider.bounds);
            if (nextMode == state.Mode)
                return;

            var ignored = nextMode == PlatformPairMode.PassThrough;
            SetCollisionIgnored(platformCollider, ignored);
            state.Mode = nextMode;
            _trackedPairs[trackedPairIndex] = state;
        }

        /// <summary>
        /// Example with the platform top at 5.0: feet at 4.97 are at or below 4.98 and pass
        /// through, feet at 5.03 are at or above 5.02 and stand on it, and feet at 5.0 are settled
        /// by the velocity test.
        /// </summary>
        private static PlatformPairMode ResolveInitialMode(
            Bounds bodyBounds,
            Bounds platformBounds,
            float verticalVelocity)
        {
            var bodyFeet = bodyBounds.min.y;
            var platformTop = platformBounds.max.y;

            if (bodyFeet <= platformTop - BelowSurfaceClearance)
                return PlatformPairMode.PassThrough;
            if (bodyFeet >= platformTop + AboveSurfaceClearance)
                return PlatformPairMode.Solid;

            // Внутренняя точка мгновенного upward-пересечения считается pass-through, а не solid.
            return verticalVelocity > 0f
                ? PlatformPairMode.PassThrough
                : PlatformPairMode.Solid;
        }

        /// <summary>
        /// The current mode is kept anywhere inside the 0.02 band on either side of the top, so a
        /// body resting near the surface does not flip between modes each step.
        /// </summary>
        private static PlatformPairMode ResolveNextMode(
            PlatformPairMode currentMode,
            Bounds bodyBounds,
            Bounds platformBounds)
        {
            var bodyFeet = bodyBounds.min.y;
            var platformTop = platformBounds.max.y;

            switch (currentMode)
            {
                case PlatformPairMode.Solid:
                    return bodyFeet <= platformTop - BelowSurfaceClearance
                        ? PlatformPairMode.PassThrough
                        : PlatformPairMode.Solid;

                case PlatformPairMode.PassThrough:
                    return bodyFeet >= platformTop + AboveSurfaceClearance
                        ? PlatformPairMode.Solid
                        : PlatformPairMode.PassThrough;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(currentMode),
                        currentMode,
                        "Режим one-way pair не поддерживается.");
            }
        }

        /// <summary>
        /// Union of the body bounds now and after moving by velocity times delta time, so platforms
        /// reached during the step are found. Example: bounds (0,0)-(1,2), velocity (0,-10), delta
        /// 0.02 give (0,-0.2)-(1,2), padded to (-0.05,-0.25)-(1.05,2.05).
        /// </summary>
        private Bounds CreatePredictiveQueryBounds(
            Bounds bodyBounds,
            Vector2 linearVelocity,
            float fixedDeltaTime)
        {
            var displacement = linearVelocity * fixedDeltaTime;
            var initialMin = (Vector2)bodyBounds.min;
            var initialMax = (Vector2)bodyBounds.max;
            var finalMin = initialMin + displacement;
            var finalMax = initialMax + displacement;
            var minimum = new Vector2(
                Mathf.Min(initialMin.x, finalMin.x),
                Mathf.Min(initialMin.y, finalMin.y));
            var maximum = new Vector2(
                Mathf.Max(initialMax.x, finalMax.x),
                Mathf.Max(initialMax.y, finalMax.y));

            // Маленький symmetric inflation не заменяет OverlapBox, а поглощает float-off-by-epsilon.
            minimum -= Vector2.one * QueryPadding;
            maximum += Vector2.one * QueryPadding;

            var center = (minimum + maximum) * 0.5f;
            var size = maximum - minimum;
            return new Bounds(center, size);
        }

        /// <summary>
        /// True when the body's top edge is at or below the platform's bottom edge plus
        /// SeparationEpsilon, meaning the body has passed fully through.
        /// </summary>
        private static bool HasClearedPlatformBelow(Bounds bodyBounds, Bounds platformBounds)
        {
            return bodyBounds.max.y <= platformBounds.min.y + SeparationEpsilon;
        }

        /// <summary>
        /// True when the body lies entirely left or right of the platform by more than
        /// SeparationEpsilon.
        /// </summary>
        private static bool IsSeparatedHorizontally(Bounds bodyBounds, Bounds platformBounds)
        {
            return bodyBounds.max.x < platformBounds.min.x - SeparationEpsilon
                   || bodyBounds.min.x > platformBounds.max.x + SeparationEpsilon;
        }

        private bool ContainsQueryResult(Collider2D platformCollider)
        {
            for (var i = 0; i < _queryResults.Count; i++)
            {
                if (_queryResults[i] == platformCollider)
                    return true;
            }

            return false;
        }

        private int FindTrackedPairIndex(Collider2D platformCollider)
        {
            for (var i = 0; i < _trackedPairs.Count; i++)
            {
                if (_trackedPairs[i].PlatformCollider == platformCollider)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Solid pairs were never ignored, so restoring only touches the other modes.
        /// </summary>
        private void RemoveTrackedPair(int pairIndex, bool restoreCollision)
        {
            var state = _trackedPairs[pairIndex];
            if (restoreCollision && state.Mode != PlatformPairMode.Solid)
                SetCollisionIgnored(state.PlatformCollider, false);

            _trackedPairs.RemoveAt(pairIndex);
        }

        private void SetCollisionIgnored(Collider2D platformCollider, bool ignore)
        {
            // Does nothing when either collider is gone, disabled or inactive; the pair's mode is
            // still updated by the caller.
            if (!CanModifyCollisionPair(platformCollider))
                return;

            // Повторный запрос уже текущего состояния не трогает broadphase.
            if (Physics2D.GetIgnoreCollision(_bodyCollider, platformCollider) == ignore)
                return;

            Physics2D.IgnoreCollision(_bodyCollider, platformCollider, ignore);
        }

        private bool CanModifyCollisionPair(Collider2D platformCollider)
        {
            return _bodyCollider != null
                   && _bodyCollider.enabled
                   && _bodyCollider.gameObject.activeInHierarchy
                   && platformCollider != null
                   && platformCollider.enabled
                   && platformCollider.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// The layer is checked on the collider itself, not only through the filter, so a tracked
        /// collider moved to another layer fails the check.
        /// </summary>
        private bool IsValidPlatformCollider(Collider2D platformCollider)
        {
            return platformCollider != null
                   && platformCollider.enabled
                   && !platformCollider.isTrigger
                   && platformCollider.gameObject.activeInHierarchy
                   && platformCollider.gameObject.layer == _oneWayPlatformLayer;
        }

        /// <summary>
        /// A contact may list the body on either side; a contact without the body yields null,
        /// which IsValidPlatformCollider then rejects.
        /// </summary>
        private Collider2D GetContactedCollider(ContactPoint2D contact)
        {
            if (contact.collider == _bodyCollider)
                return contact.otherCollider;
            if (contact.otherCollider == _bodyCollider)
                return contact.collider;

            return null;
        }

        /// <summary>
        /// Flips the normal when needed so it points from the contact point toward the body's
        /// centre; a positive y then means the platform is under the body.
        /// </summary>
        private Vector2 GetBodyOrientedNormal(ContactPoint2D contact)
        {
            var normal = contact.normal;
            var bodyCenter = _bodyCollider.bounds.center;
            var bodyDirection = new Vector2(
                bodyCenter.x - contact.point.x,
                bodyCenter.y - contact.point.y);
            if (Vector2.Dot(normal, bodyDirection) < 0f)
                normal = -normal;

            return normal;
        }

        /// <summary>
        /// Called at the start of UpdatePolicy and TryBeginDrop, which throw rather than silently
        /// skip when the body is unusable.
        /// </summary>
        private void EnsureBodyAvailable()
        {
            if (_bodyCollider == null
                || !_bodyCollider.enabled
                || !_bodyCollider.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException("Collider2D one-way policy недоступен.");
            }

            if (_bodyRigidbody == null)
                throw new InvalidOperationException("Rigidbody2D one-way policy недоступен.");
        }

        private static void EnsureDeltaTime(float fixedDeltaTime)
        {
            if (float.IsNaN(fixedDeltaTime)
                || float.IsInfinity(fixedDeltaTime)
                || fixedDeltaTime < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(fixedDeltaTime),
                    fixedDeltaTime,
                    "Fixed delta time должен быть конечным и неотрицательным.");
            }
        }

        /// <summary>
        /// Changing Mode on a copy has no effect until it is stored back into _trackedPairs, as
        /// each mode change in this class does.
        /// </summary>
        private struct PlatformPairState
        {
            public Collider2D PlatformCollider;
            public PlatformPairMode Mode;

            public PlatformPairState(
                Collider2D platformCollider,
                PlatformPairMode mode)
            {
                PlatformCollider = platformCollider;
                Mode = mode;
            }
        }

        /// <summary>
        /// Solid leaves collision on; PassThrough and ForcedDrop keep it ignored. Only ForcedDrop
        /// is exempt from the height hysteresis and from removal when the platform leaves the query
        /// box.
        /// </summary>
        private enum PlatformPairMode
        {
            Solid = 0,
            PassThrough = 1,
            ForcedDrop = 2
        }
    }
}
