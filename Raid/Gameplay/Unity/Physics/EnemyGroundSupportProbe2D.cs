/*
 * Checks whether there is ground just beyond each side of a collider's bottom edge by casting a
 * small box straight down on the left and on the right. Capture derives the box size, offsets and
 * cast distance from the collider's current bounds. HasSupport runs the two casts with a layer
 * filter that ignores triggers, and the two answers are packed into a GroundSupportObservation.
 * The result array is shared scratch that is cleared after each cast.
 */
using System;
using UnityEngine;
using LayerMask = UnityEngine.LayerMask;
using Raid.Gameplay.Observations;

namespace Raid.Gameplay.Unity.Physics
{
    /// <summary>
    /// Выполняет локальный query опоры по обе стороны от нижнего края тела и не использует NavMesh.
    /// Результат возвращается как GroundSupportObservation.
    /// </summary>
    public sealed class EnemyGroundSupportProbe2D
    {
        /// <summary>
        /// Each cast can return at most eight hits, since that is the array's length.
        /// </summary>
        private const int ResultCapacity = 8;
        private const float ProbeWidthRatio = 0.18f;
        private const float ProbeHeightRatio = 0.04f;
        private const float CastDistanceRatio = 0.10f;
        private const float MinimumProbeWidth = 0.05f;
        private const float MinimumProbeHeight = 0.02f;
        private const float MinimumCastDistance = 0.08f;
        private const float OutwardGap = 0.02f;
        private const float VerticalInset = 0.02f;

        private readonly Collider2D _rootCollider;
        private readonly ContactFilter2D _supportFilter;
        private readonly RaycastHit2D[] _castResults = new RaycastHit2D[ResultCapacity];

        public EnemyGroundSupportProbe2D(Collider2D rootCollider, LayerMask supportLayers)
        {
            _rootCollider = rootCollider ?? throw new ArgumentNullException(nameof(rootCollider));

            if (supportLayers.value == 0)
            {
                throw new ArgumentException(
                    "Маска поверхностей не должна быть пустой.",
                    nameof(supportLayers));
            }

            _supportFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = supportLayers,

                // Триггерные датчики не являются опорой и не должны влиять на падение с края.
                useTriggers = false
            };
        }

        /// <summary>
        /// NonAlloc cast переиспользует массив. После проверки локально очищает его, чтобы прекратить случайное
        /// удержание временных ссылок. Encapsulated mutable storage здесь является scratch buffer, а не состоянием
        /// результата; возвращается только immutable/value Observation.
        /// </summary>
        public GroundSupportObservation Capture()
        {
            EnsureColliderAvailable();

            Bounds bounds = _rootCollider.bounds;
            // Sizes scale with the body but never drop below the minimums. Example: bounds of 1.0
            // by 2.0 give width max(0.05, 0.18) = 0.18, height max(0.02, 0.08) = 0.08 and distance
            // max(0.08, 0.2) = 0.2.
            float probeWidth = Mathf.Max(MinimumProbeWidth, bounds.size.x * ProbeWidthRatio);
            float probeHeight = Mathf.Max(MinimumProbeHeight, bounds.size.y * ProbeHeightRatio);
            float castDistance = Mathf.Max(MinimumCastDistance, bounds.size.y * CastDistanceRatio);
            Vector2 size = new Vector2(probeWidth, probeHeight);

            // Each box's inner edge sits OutwardGap outside the bounds, and its bottom sits
            // VerticalInset above the bounds bottom. With the example above, the box centres lie
            // 0.5 + 0.02 + 0.09 = 0.61 from the centre x, and originY is min.y + 0.06.
            float centerOffset = bounds.extents.x + OutwardGap + probeWidth * 0.5f;
            float originY = bounds.min.y + VerticalInset + probeHeight * 0.5f;
            Vector2 leftOrigin = new Vector2(bounds.center.x - centerOffset, originY);
            Vector2 rightOrigin = new Vector2(bounds.center.x + centerOffset, originY);

            bool hasLeftSupport = HasSupport(leftOrigin, size, castDistance);
            bool hasRightSupport = HasSupport(rightOrigin, size, castDistance);

            return new GroundSupportObservation(hasLeftSupport, hasRightSupport);
        }

        /// <summary>
        /// A side has support if any hit has a collider and a normal y of at least 0.65, so walls
        /// and steep slopes below the box do not count.
        /// </summary>
        private bool HasSupport(Vector2 origin, Vector2 size, float castDistance)
        {
            int count = Physics2D.BoxCast(
                origin,
                size,
                0f,
                Vector2.down,
                _supportFilter,
                _castResults,
                castDistance);

            bool hasSupport = false;
            // Only the entries this cast wrote are cleared, and the finally block clears them even
            // if reading the hits throws.
            int clearCount = Mathf.Min(count, _castResults.Length);
            try
            {
                for (int index = 0; index < count; index++)
                {
                    RaycastHit2D hit = _castResults[index];
                    if (hit.collider != null && hit.normal.y >= Raid.Gameplay.Unity.Physics.BodyContactProbe2D.ContactNormalThreshold)
                    {
                        hasSupport = true;
                        break;
                    }
                }
            }
            finally
            {
                Array.Clear(_castResults, 0, clearCount);
            }

            return hasSupport;
        }

        /// <summary>
        /// Unlike BodyContactProbe2D, this also rejects a root collider that is disabled.
        /// </summary>
        private void EnsureColliderAvailable()
        {
            if (_rootCollider == null)
            {
                throw new InvalidOperationException("Корневой Collider2D был уничтожен.");
            }

            if (!_rootCollider.enabled)
            {
                throw new InvalidOperationException("Корневой Collider2D должен быть включён.");
            }
        }
    }
}
