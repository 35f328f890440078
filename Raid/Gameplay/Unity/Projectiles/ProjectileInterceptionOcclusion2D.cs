/*
 * Checks line of sight between a projectile and a target by casting a 2D physics ray against
 * non-trigger colliders on the World layer. The filter and a one-slot hit buffer are built once
 * per instance and reused by every query.
 */
using Raid.Core.Space;
using Raid.Gameplay.Unity.Physics;
using UnityEngine;

namespace Raid.Gameplay.Unity.Projectiles
{
    /// <summary>
    /// Проверяет, блокирует ли World-геометрия линию от projectile до выбранного target-а.
    /// </summary>
    internal sealed class ProjectileInterceptionOcclusion2D
    {
        private const float OcclusionDistanceEpsilon = 0.0001f;

        private readonly ContactFilter2D _worldBlockerFilter;
        private readonly RaycastHit2D[] _raycastResults = new RaycastHit2D[1];

        public ProjectileInterceptionOcclusion2D()
        {
            var worldLayer = GameplayPhysicsLayers.GetRequiredMask("World");
            _worldBlockerFilter = default;
            _worldBlockerFilter.SetLayerMask(worldLayer);
            _worldBlockerFilter.useTriggers = false;
        }

        /// <summary>
        /// Points closer together than the tolerance count as unobstructed, which also avoids
        /// dividing by a near-zero distance. The ray stops at the target, so blockers beyond it are
        /// ignored.
        /// </summary>
        public bool IsOccludedByWorld(WorldPosition2D origin, WorldPosition2D target)
        {
            var start = new Vector2(origin.X, origin.Y);
            var end = new Vector2(target.X, target.Y);
            var delta = end - start;
            var distance = delta.magnitude;
            if (distance <= OcclusionDistanceEpsilon)
            {
                return false;
            }

            var direction = delta / distance;
            var hitCount = UnityEngine.Physics2D.Raycast(
                start,
                direction,
                _worldBlockerFilter,
                _raycastResults,
                distance);
            // Clears the reused slot so the buffer does not hold the last hit between calls.
            _raycastResults[0] = default;

            return hitCount > 0;
        }
    }
}
