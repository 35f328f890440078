/*
 * Decides whether a ranged enemy has a clear shot at a chosen player by sweeping a
 * projectile-sized capsule from its spawn point toward up to three aim points on the target.
 * TryFindLineOfFire tries the target's centre first, then a point above it, then one below.
 * TryCandidate casts once per point through CapsuleCastWithGrowth, takes the nearest hit, and
 * accepts the point only if CreatureColliderResolver2D maps that collider to the intended player.
 * The first accepted point comes back as an EnemyTargetingObservation. The cast buffer is shared
 * scratch that can grow and is cleared after each candidate.
 */
using System;
using UnityEngine;
using LayerMask = UnityEngine.LayerMask;
using Raid.Core.Space;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Enemies;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Unity.Combat;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Physics
{
    /// <summary>
    /// Локально проверяет линию огня дальней атаки side-scroller-врага.
    /// Класс не моделирует полёт и не управляет cooldown.
    /// </summary>
    public sealed class EnemyRangedLineOfFireProbe2D
    {
        /// <summary>
        /// The top and bottom aim points lie 65% of the target's half-height above and below its
        /// centre.
        /// </summary>
        private const float VerticalCandidateOffsetRatio = 0.65f;
        private const float DirectionEpsilon = 0.0001f;
        private const int InitialCastBufferCapacity = 8;

        private readonly float _projectileRadius;
        private readonly float _projectileLength;
        private readonly float _projectileSpawnOffset;
        private readonly ContactFilter2D _contactFilter;
        private readonly CreatureColliderResolver2D _colliderResolver;

        // CapsuleCast записывает результаты в это scratch-хранилище.
        private RaycastHit2D[] _castResults =
            new RaycastHit2D[InitialCastBufferCapacity];

        /// <summary>
        /// Создаёт probe с размерами прокси projectile: длина вдоль направления выстрела, высота равна диаметру.
        /// Ближайшее попадание в любой collider, кроме выбранной цели-игрока, блокирует выстрел.
        /// </summary>
        public EnemyRangedLineOfFireProbe2D(
            float projectileRadius,
            float projectileLength,
            float projectileSpawnOffset,
            LayerMask collisionLayers,
            CreatureColliderResolver2D colliderResolver)
        {
            // Radius must be positive, length at least twice the radius, and spawn offset
            // non-negative; NaN and infinities fail each check. Example: a radius of 0.1 needs a
            // length of at least 0.2.
            EnsurePositiveFinite(projectileRadius, nameof(projectileRadius));
            EnsureProjectileLength(projectileLength, projectileRadius);
            EnsureNonNegativeFinite(projectileSpawnOffset, nameof(projectileSpawnOffset));

            if (collisionLayers.value == 0)
            {
                throw new ArgumentException(
                    "Маска LineOfFire не должна быть пустой.",
                    nameof(collisionLayers));
            }

            _colliderResolver = colliderResolver ??
                                throw new ArgumentNullException(nameof(colliderResolver));
            _projectileRadius = projectileRadius;
            _projectileLength = projectileLength;
            _projectileSpawnOffset = projectileSpawnOffset;

            // Trigger colliders are ignored, so they can neither block the shot nor count as the
            // target.
            _contactFilter = new ContactFilter2D();
            _contactFilter.SetLayerMask(collisionLayers);
            _contactFilter.useTriggers = false;
        }

        public bool TryFindLineOfFire(
            WorldPosition2D attackOrigin,
            BodyBounds2D targetBounds,
            EntityId intendedTargetId,
            out EnemyTargetingObservation targetingObservation)
        {
            if (!targetBounds.IsInitialized)
            {
                throw new ArgumentException(
                    "Границы цели должны быть инициализированы.",
                    nameof(targetBounds));
            }

            if (!intendedTargetId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор цели должен быть инициализирован.",
                    nameof(intendedTargetId));
            }

            targetingObservation = EnemyTargetingObservation.None;
            WorldPosition2D center = targetBounds.Center;
            float verticalOffset = targetBounds.HalfHeight * VerticalCandidateOffsetRatio;

            // Центр является предпочтительной точкой прицеливания. Соседние точки не расширяют hitbox:
            // они позволяют обойти локальное препятствие, если его высота не перекрывает всю цель.
            WorldPosition2D topCandidate = new WorldPosition2D(center.X, center.Y + verticalOffset);
            WorldPosition2D bottomCandidate = new WorldPosition2D(center.X, center.Y - verticalOffset);

            // Candidates are tried centre, top, then bottom, stopping at the first success. Each
            // failing attempt resets the out value to None, so a false result always comes with
            // None.
            return TryCandidate(
                       attackOrigin,
                       center,
                       intendedTargetId,
                       out targetingObservation) ||
                   TryCandidate(
                       attackOrigin,
                       topCandidate,
                       intendedTargetId,
                       out targetingObservation) ||
                   TryCandidate(
                       attackOrigin,
                       bottomCandidate,
                       intendedTargetId,
                       out targetingObservation);
        }

        private bool TryCandidate(
            WorldPosition2D attackOrigin,
            WorldPosition2D targetPoint,
            EntityId intendedTargetId,
            out EnemyTargetingObservation targetingObservation)
        {
            targetingObservation = EnemyTargetingObservation.None;

            Vector2 unityAttackOrigin = new Vector2(attackOrigin.X, attackOrigin.Y);
            Vector2 unityTargetPoint = new Vector2(targetPoint.X, targetPoint.Y);
            Vector2 centerDelta = unityTargetPoint - unityAttackOrigin;
            float centerDistance = centerDelta.magnitude;
            // A target point on top of the attack origin has no direction and is rejected.
            if (centerDistance <= DirectionEpsilon)
            {
                return false;
            }

            Vector2 centerDirection = centerDelta / centerDistance;
            // The projectile appears _projectileSpawnOffset along the aim line. Example: origin
            // (0, 0), target (3, 4) and offset 1 give direction (0.6, 0.8), muzzle point (0.6,
            // 0.8) and a remaining distance of 4.
            Vector2 muzzleOrigin = unityAttackOrigin +
                                   centerDirection * _projectileSpawnOffset;
            Vector2 remainingDelta = unityTargetPoint - muzzleOrigin;
            float remainingDistance = remainingDelta.magnitude;
            // Rejects a spawn point that lands within the epsilon of the target point.
            if (remainingDistance <= DirectionEpsilon)
            {
                return false;
            }

            // Каст начинается от точки вылета projectile; поворот прокси совпадает
            // с направлением от точки атаки к цели.
            Vector2 castDirection = remainingDelta / remainingDistance;
            // The capsule's long axis is rotated to the origin-to-target angle. With
            // CapsuleDirection2D.Horizontal, size.x is the length and size.y the diameter.
            // Example: direction (0.6, 0.8) gives about 53.13 degrees.
            float castAngleDegrees =
                Mathf.Atan2(centerDirection.y, centerDirection.x) *
                Mathf.Rad2Deg;
            Vector2 capsuleSize = new Vector2(
                _projectileLength,
                _projectileRadius * 2f);

            int hitCount = CapsuleCastWithGrowth(
                muzzleOrigin,
                capsuleSize,
                castAngleDegrees,
                castDirection,
                remainingDistance);

            // Clearing is bounded by the returned count, which CapsuleCastWithGrowth keeps below
            // the buffer length.
            int clearCount = Math.Min(hitCount, _castResults.Length);
            try
            {
                int nearestHitIndex = FindNearestHitIndex(hitCount);
                if (nearestHitIndex < 0)
                {
                    return false;
                }

                Collider2D nearestCollider = _castResults[nearestHitIndex].collider;
                // A nearest collider that the resolver cannot map to a creature blocks the shot.
                if (!_colliderResolver.TryResolve(
                        nearestCollider,
                        out EntityId hitCreatureId,
                        out CreatureFaction faction))
                {
                    return false;
                }

                // Выстрел допустим, только если ближайшее попадание приходится на выбранную цель-игрока.
                if (faction != CreatureFaction.Player || hitCreatureId != intendedTargetId)
                {
                    return false;
                }

                // The observation keeps the unshifted attack origin and the chosen aim point, not
                // the muzzle point.
                targetingObservation = new EnemyTargetingObservation(
                    attackOrigin,
                    targetPoint);
                return true;
            }
            finally
            {
                // Очистка предотвращает удержание ссылок на Collider2D после проверки.
                Array.Clear(_castResults, 0, clearCount);
            }
        }

        /// <summary>
        /// Увеличивает scratch-хранилище и повторяет query, пока результаты не перестанут заполнять его целиком.
        /// </summary>
        private int CapsuleCastWithGrowth(
            Vector2 origin,
            Vector2 capsuleSize,
            float angleDegrees,
            Vector2 direction,
            float distance)
        {
            // Loops until a cast returns fewer hits than there are slots, doubling the buffer each
            // time (8, 16, 32 and so on). Checked arithmetic throws instead of wrapping if
            // doubling overflows int. Each retry repeats the full cast.
            while (true)
            {
                int hitCount = Physics2D.CapsuleCast(
                    origin,
                    capsuleSize,
                    CapsuleDirection2D.Horizontal,
                    angleDegrees,
                    direction,
                    _contactFilter,
                    _castResults,
                    distance);

                // Полностью заполненный массив означает, что часть контактов могла быть отброшена.
                if (hitCount < _castResults.Length)
                {
                    return hitCount;
                }

                int grownCapacity = checked(_castResults.Length * 2);
                Array.Resize(ref _castResults, grownCapacity);
            }
        }

        /// <summary>
        /// Ищет ближайшее попадание, не полагаясь на порядок результатов; общие RaycastHit-данные не меняются.
        /// </summary>
        private int FindNearestHitIndex(int resultCount)
        {
            // Hits with a null collider are skipped. Because the test is strictly less, equal
            // distances keep the earlier index. Returns -1 when no hit qualifies.
            int nearestHitIndex = -1;
            float nearestDistance = float.PositiveInfinity;
            for (int index = 0; index < resultCount; index++)
            {
                RaycastHit2D hit = _castResults[index];
                if (hit.collider == null || hit.distance >= nearestDistance)
                {
                    continue;
                }

                nearestDistance = hit.distance;
                nearestHitIndex = index;
            }

            return nearestHitIndex;
        }

        private static void EnsureProjectileLength(
            float projectileLength,
            float projectileRadius)
        {
            EnsurePositiveFinite(projectileLength, nameof(projectileLength));
            if (projectileLength < projectileRadius * 2f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(projectileLength),
                    projectileLength,
                    "Длина projectile не может быть меньше его диаметра.");
            }
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value <= 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и положительным.");
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
