/*
 * Decides whether one body can see another by testing up to four straight segments against a
 * blocker layer mask that ignores triggers. HasLineOfSight picks sample x positions near the
 * facing edges of both bounds and two heights on each. IsLineClear then casts the segments one by
 * one until one of them is clear. Which colliders block sight is set entirely by the mask passed
 * to the constructor.
 */
using System;
using UnityEngine;
using LayerMask = UnityEngine.LayerMask;
using Raid.Gameplay.Observations;

namespace Raid.Gameplay.Unity.Physics
{
    /// <summary>
    /// Локальный probe видимости, который исключает корневое тело, hitbox и discovery-датчики.
    /// </summary>
    public sealed class EnemyLineOfSightProbe2D
    {
        /// <summary>
        /// Samples sit at 90% of the half-width from each centre toward the other body, just inside
        /// each facing edge.
        /// </summary>
        private const float HorizontalSampleInsetRatio = 0.9f;
        /// <summary>
        /// Top and bottom samples lie 35% of the half-height above and below each centre.
        /// </summary>
        private const float VerticalSampleOffsetRatio = 0.35f;
        private const float DirectionEpsilon = 0.0001f;

        private readonly ContactFilter2D _blockerFilter;

        // Одна проверка видимости выполняет не более четырёх отрезков, последовательно переиспользуя этот буфер.
        // Вызывателю передаётся только bool-результат, а mutable scratch storage остаётся внутренней деталью query.
        private readonly RaycastHit2D[] _raycastResults = new RaycastHit2D[1];

        public EnemyLineOfSightProbe2D(LayerMask blockerLayers)
        {
            if (blockerLayers.value == 0)
            {
                throw new ArgumentException(
                    "Маска препятствий LOS не должна быть пустой.",
                    nameof(blockerLayers));
            }

            _blockerFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = blockerLayers,
                useTriggers = false
            };
        }

        public bool HasLineOfSight(BodyBounds2D ownerBounds, BodyBounds2D targetBounds)
        {
            EnsureBounds(ownerBounds, nameof(ownerBounds));
            EnsureBounds(targetBounds, nameof(targetBounds));

            float horizontalDirection = targetBounds.Center.X - ownerBounds.Center.X;

            // При совпадающих по горизонтали центрах проверяются сами центры; иначе используются
            // обращённые друг к другу края тел с небольшим отступом внутрь.
            float ownerOriginX;
            float targetPointX;
            // Example: owner centre x 0 with half-width 1, target centre x 5 with half-width 0.5.
            // Then sign is +1, ownerOriginX is 0.9 and targetPointX is 5 - 0.45 = 4.55.
            if (MathF.Abs(horizontalDirection) <= DirectionEpsilon)
            {
                ownerOriginX = ownerBounds.Center.X;
                targetPointX = targetBounds.Center.X;
            }
            else
            {
                float sign = horizontalDirection < 0f ? -1f : 1f;
                ownerOriginX = ownerBounds.Center.X + sign * ownerBounds.HalfWidth *
                               HorizontalSampleInsetRatio;
                targetPointX = targetBounds.Center.X - sign * targetBounds.HalfWidth *
                               HorizontalSampleInsetRatio;
            }

            float ownerSampleOffset = ownerBounds.HalfHeight * VerticalSampleOffsetRatio;
            float targetSampleOffset = targetBounds.HalfHeight * VerticalSampleOffsetRatio;
            Vector2 ownerTop = new Vector2(ownerOriginX, ownerBounds.Center.Y + ownerSampleOffset);
            Vector2 ownerBottom = new Vector2(ownerOriginX, ownerBounds.Center.Y - ownerSampleOffset);
            Vector2 targetTop = new Vector2(targetPointX, targetBounds.Center.Y + targetSampleOffset);
            Vector2 targetBottom = new Vector2(targetPointX, targetBounds.Center.Y - targetSampleOffset);

            // Видимость есть, если свободен хотя бы один из четырёх отрезков.
            return IsLineClear(ownerTop, targetTop) ||
                   IsLineClear(ownerTop, targetBottom) ||
                   IsLineClear(ownerBottom, targetTop) ||
                   IsLineClear(ownerBottom, targetBottom);
        }

        /// <summary>
        /// A segment no longer than the epsilon counts as clear without a cast. Otherwise a single
        /// result slot is enough, because any hit within the segment's length makes it blocked.
        /// </summary>
        private bool IsLineClear(Vector2 origin, Vector2 target)
        {
            Vector2 delta = target - origin;
            float distance = delta.magnitude;
            if (distance <= DirectionEpsilon)
            {
                return true;
            }

            Vector2 direction = delta / distance;
            int hitCount = Physics2D.Raycast(
                origin,
                direction,
                _blockerFilter,
                _raycastResults,
                distance);

            // Очищаем только слот, записанный этим вызовом, чтобы не держать временные ссылки на Collider2D.
            _raycastResults[0] = default;
            return hitCount == 0;
        }

        /// <summary>
        /// Rejects bounds that are not initialized before any sample point is built from them.
        /// </summary>
        private static void EnsureBounds(BodyBounds2D bounds, string parameterName)
        {
            if (!bounds.IsInitialized)
            {
                throw new ArgumentException(
                    "Границы тела должны быть инициализированы.",
                    parameterName);
            }
        }
    }
}
