/*
 * Turns each player simulation frame that carries a dash-attack frame into enemy hit observations
 * and, at most once per attack id, one thrown explosive gift. ApplySimulationFrame checks that the
 * frame belongs to the bound player and resets per-attack state when the attack id changes. It
 * then probes enemies twice: an overlap box at the current body bounds, and a box cast along this
 * physics step's displacement. Both probes feed TrySubmitHitObservation, which drops self,
 * non-damageable and already-hit targets before submitting. Bind needs an initialized owner and
 * explosive pool; ResetForReuse clears every reference and the bound flag so Bind can run again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Explosions;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Player;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Runtime
{
    // Dash-only direct-contact источник урона Игрока.
    // Runtime не принимает решения о наносимом уроне: он только формирует
    // CreatureHitObservation для ядра.
    [DisallowMultipleComponent]
    public sealed class PlayerDashAttackRuntime2D : PlayerRuntimeController2D
    {
        /// <summary>
        /// Fixed buffers for the non-allocating physics queries. A result count that reaches the
        /// capacity is treated as possible truncation and throws, so hits are never silently
        /// dropped.
        /// </summary>
        private const int OverlapBufferCapacity = 32;
        private const int CastBufferCapacity = 32;
        /// <summary>
        /// Displacements at or below this length count as no movement. This skips the sweep and
        /// keeps the direction division away from a near-zero length.
        /// </summary>
        private const float MinimumSweepDistance = 0.0001f;
        /// <summary>
        /// Tolerance used when checking that Physics2D gravity is purely vertical and points down.
        /// </summary>
        private const float GravityEpsilon = 0.0001f;

        [Header("Explosive Gift")]
        [SerializeField] private ExplosiveProjectileRuntime2D _explosiveGiftPrefab;
        /// <summary>
        /// Number of gift instances placed in the explosive pool during Bind.
        /// </summary>
        [SerializeField] [Min(0)] private int _explosiveGiftPrewarmCount = 2;
        [SerializeField] [Min(0.001f)] private float _explosiveGiftProjectileRadius = 0.08f;
        [SerializeField] [Min(0.001f)] private float _explosiveGiftProjectileLength = 0.65f;
        [SerializeField] [Min(0.001f)] private float _explosiveGiftThrowSpeed = 2f;
        /// <summary>
        /// Vertical part of the throw direction; the horizontal part is a unit value pointing
        /// behind the dash. For example, 0.6 on a rightward dash gives (-1, 0.6).
        /// </summary>
        [SerializeField] [Range(0f, 1f)] private float _explosiveGiftUpwardDirection = 0.6f;
        /// <summary>
        /// Extra gap beyond the body's half-width at which the gift appears behind the player.
        /// </summary>
        [SerializeField] [Min(0f)] private float _explosiveGiftSpawnBackwardOffset = 0.1f;

        private readonly Collider2D[] _overlapResults = new Collider2D[OverlapBufferCapacity];
        private readonly RaycastHit2D[] _castResults = new RaycastHit2D[CastBufferCapacity];
        /// <summary>
        /// Entities already hit under the current attack id. The set is cleared on a new id or when
        /// a frame has no dash attack, so each target is hit at most once per attack.
        /// </summary>
        private readonly HashSet<EntityId> _hitTargetIds = new HashSet<EntityId>();

        private PlayerRuntime _ownerRuntime;
        private IGameplayRuntimeInputSink _runtimeInputs;
        private CombatTargetColliderResolver2D _colliderResolver;
        private ContactFilter2D _targetContactFilter;
        private CreatureAttackId _currentAttackId;
        /// <summary>
        /// Guards the id comparison in BeginAttackIfNeeded, so the default value left by
        /// ClearAttackState is never taken for a live attack.
        /// </summary>
        private bool _hasCurrentAttack;
        private ExplosiveProjectilePoolRuntime2D _explosives;
        /// <summary>
        /// Set once a gift has been rented for the current attack id and reset together with the
        /// attack state, which limits each attack to one gift.
        /// </summary>
        private bool _hasSpawnedExplosiveGift;
        private bool _isBound;

        public override bool IsBound => _isBound;

        /// <summary>
        /// Requires the component to sit on the owner's own GameObject and be enabled, then checks
        /// the gift settings. It runs from the owner's ValidateRuntimeModules and again from Bind.
        /// </summary>
        public override void ValidateConfiguration(PlayerRuntime ownerRuntime)
        {
            if (ownerRuntime == null)
                throw new ArgumentNullException(nameof(ownerRuntime));
            if (gameObject != ownerRuntime.gameObject)
                throw new InvalidOperationException(
                    "Dash Attack Runtime должен находиться на корневом GameObject Player Runtime.");
            if (!enabled)
                throw new InvalidOperationException(
                    "Dash Attack Runtime должен быть включён на prefab игрока.");

            ValidateExplosiveGiftConfiguration();
        }

        public override void Bind(
            PlayerRuntime ownerRuntime,
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ProjectilePoolRuntime2D projectiles,
            HomingProjectilePoolRuntime2D homingProjectiles,
            ExplosiveProjectilePoolRuntime2D explosives)
        {
            // Every argument and setting is checked, and the prewarm runs, before any field is
            // assigned. A throw anywhere before the assignments leaves IsBound false and all
            // references null.
            if (_isBound)
                throw new InvalidOperationException("Dash Attack Runtime уже связан.");
            if (ownerRuntime == null)
                throw new ArgumentNullException(nameof(ownerRuntime));
            if (!ownerRuntime.IsInitialized)
                throw new InvalidOperationException("Player Runtime должен быть инициализирован до binding.");
            if (runtimeInputs == null)
                throw new ArgumentNullException(nameof(runtimeInputs));
            if (runtimeBindings == null)
                throw new ArgumentNullException(nameof(runtimeBindings));

            ValidateConfiguration(ownerRuntime);

            // Both probes share this filter: Enemy layer only, and trigger colliders excluded.
            LayerMask enemyMask = GameplayPhysicsLayers.GetRequiredMask("Enemy");
            ContactFilter2D contactFilter = new ContactFilter2D();
            contactFilter.SetLayerMask(enemyMask);
            contactFilter.useTriggers = false;

            // The two-argument and three-argument owner overloads pass null here, so binding this
            // controller through them throws.
            if (explosives == null)
                throw new ArgumentNullException(nameof(explosives));
            if (!explosives.IsInitialized)
                throw new InvalidOperationException(
                    "Explosive pool должен быть инициализирован до Dash Runtime.");

            // Prewarms before the pool reference is stored; if this throws, the component stays
            // unbound.
            explosives.Prewarm(_explosiveGiftPrefab, _explosiveGiftPrewarmCount);

            _explosives = explosives;
            _ownerRuntime = ownerRuntime;
            _runtimeInputs = runtimeInputs;
            _colliderResolver =
                new CombatTargetColliderResolver2D(runtimeBindings);
            _targetContactFilter = contactFilter;
            _isBound = true;
        }

        public override void ApplySimulationFrame(
            CreatureSimulationFrame frame)
        {
            EnsureBound();

            if (!frame.IsInitialized)
                throw new ArgumentException(
                    "Simulation frame должен быть инициализирован.",
                    nameof(frame));
            // Rejects frames for another entity or for a non-player faction, because hits are
            // attributed through the owner's bounds and body.
            if (frame.EntityId != _ownerRuntime.EntityId
                || frame.Faction != CreatureFaction.Player)
                throw new InvalidOperationException(
                    "Simulation frame относится к другой сущности.");

            // A frame without dash-attack data ends the current attack. The next dash attack then
            // starts with an empty hit set and a fresh gift allowance, even if its id repeats.
            if (!frame.HasPlayerDashAttackFrame)
            {
                ClearAttackState();
                return;
            }
            // Dash-attack data while the dash is inactive is an inconsistent frame.
            if (!frame.MotionIntent.IsDashActive)
                throw new InvalidOperationException(
                    "Dash attack frame присутствует при неактивном dash.");

            PlayerDashAttackFrame dashFrame = frame.PlayerDashAttackFrame;
            // Must run before spawning or probing, so that the gift flag and the hit set refer to
            // this attack id.
            BeginAttackIfNeeded(dashFrame.Attack.AttackId);

            // Captured once per frame and shared by the gift spawn and both probes.
            BodyBounds2D bodyBounds = _ownerRuntime.CaptureBoundsObservation();
            // The gift does not depend on contact attack: it can spawn on a frame that then
            // returns before probing.
            if (dashFrame.HasExplosiveGift)
                SpawnExplosiveGiftIfNeeded(dashFrame, bodyBounds);

            if (!dashFrame.HasContactAttack)
                return;

            // The overlap catches enemies already inside the body; the sweep catches those along
            // the path to the next step. A target seen by both is submitted once because of the
            // hit set.
            SubmitCurrentOverlapObservations(dashFrame, bodyBounds);
            SubmitSweepObservations(dashFrame, bodyBounds);
        }

        public override void ResetForReuse()
        {
            ClearAttackState();
            Array.Clear(_overlapResults, 0, _overlapResults.Length);
            Array.Clear(_castResults, 0, _castResults.Length);
            _ownerRuntime = null;
            _runtimeInputs = null;
            _colliderResolver = null;
            _targetContactFilter = default;
            _explosives = null;
            _hasSpawnedExplosiveGift = false;
            _isBound = false;
        }

        private void SubmitCurrentOverlapObservations(
            PlayerDashAttackFrame dashFrame,
            BodyBounds2D bodyBounds)
        {
            Vector2 center = new Vector2(
                bodyBounds.Center.X,
                bodyBounds.Center.Y);
            Vector2 size = new Vector2(
                bodyBounds.Width,
                bodyBounds.Height);
            int count = Physics2D.OverlapBox(
                center,
                size,
                0f,
                _targetContactFilter,
                _overlapResults);
            // Only the slots the query wrote are cleared, releasing their collider references. The
            // finally block clears them even when the overflow check throws.
            int resultsToClear = Math.Min(count, _overlapResults.Length);

            try
            {
                // A full buffer means colliders may have been left out, so the frame fails instead
                // of skipping hits.
                if (count >= _overlapResults.Length)
                    throw new InvalidOperationException(
                        "Dash attack overlap buffer полностью заполнен. "
                        + "Увеличьте лимит или сократите число коллайдеров "
                        + "в одной области.");

                for (int i = 0; i < count; i++)
                    TrySubmitHitObservation(dashFrame, _overlapResults[i]);
            }
            finally
            {
                Array.Clear(_overlapResults, 0, resultsToClear);
            }
        }

        private void SubmitSweepObservations(
            PlayerDashAttackFrame dashFrame,
            BodyBounds2D bodyBounds)
        {
            Rigidbody2D body = _ownerRuntime.Rigidbody;
            if (body == null)
                throw new InvalidOperationException(
                    "Player Runtime не содержит Rigidbody2D.");

            // The sweep covers one fixed step at the velocity the body has when the frame is
            // applied. For example, velocity (12, 0) with a step of 0.02 gives (0.24, 0), so the
            // box is cast 0.24 units to the right.
            Vector2 displacement = body.linearVelocity * Time.fixedDeltaTime;
            float distance = displacement.magnitude;
            if (distance <= MinimumSweepDistance)
                return;

            // Unit direction. The division is safe because distance is above MinimumSweepDistance
            // here.
            Vector2 direction = displacement / distance;
            Vector2 center = new Vector2(
                bodyBounds.Center.X,
                bodyBounds.Center.Y);
            Vector2 size = new Vector2(
                bodyBounds.Width,
                bodyBounds.Height);
            int count = Physics2D.BoxCast(
                center,
                size,
                0f,
                direction,
                _targetContactFilter,
                _castResults,
                distance);
            // Same bounded clearing and overflow rule as the overlap probe.
            int resultsToClear = Math.Min(count, _castResults.Length);

            try
            {
                if (count >= _castResults.Length)
                    throw new InvalidOperationException(
                        "Dash attack cast buffer полностью заполнен. "
                        + "Увеличьте лимит или сократите число "
                        + "коллайдеров на пути dash.");

                for (int i = 0; i < count; i++)
                {
                    RaycastHit2D hit = _castResults[i];
                    TrySubmitHitObservation(dashFrame, hit.collider);
                }
            }
            finally
            {
                Array.Clear(_castResults, 0, resultsToClear);
            }
        }

        /// <summary>
        /// Filters in order: null collider, collider that does not resolve to a combat target, the
        /// attack's own source, a faction that cannot be damaged, a target already hit. The target
        /// id is recorded only after the sink accepts the observation, so a throwing submit leaves
        /// it eligible on a later frame.
        /// </summary>
        private void TrySubmitHitObservation(
            PlayerDashAttackFrame dashFrame,
            Collider2D collider)
        {
            if (collider == null)
                return;
            if (!_colliderResolver.TryResolve(
                    collider,
                    out ICombatTargetRuntime2D target))
                return;

            EntityId targetEntityId = target.EntityId;
            if (targetEntityId == dashFrame.Attack.SourceEntityId)
                return;
            if (!CreatureFactionRelations.CanDamage(
                    dashFrame.Attack.SourceFaction,
                    target.Faction))
                return;

            // overlap и sweep могут видеть один и тот же коллайдер
            // в течение одного attack id.
            if (_hitTargetIds.Contains(targetEntityId))
                return;

            CreatureHitObservation observation =
                new CreatureHitObservation(
                    dashFrame.Attack,
                    targetEntityId,
                    dashFrame.HitDirection);
            _runtimeInputs.SubmitHitObservation(observation);
            _hitTargetIds.Add(targetEntityId);
        }

        private void ValidateExplosiveGiftConfiguration()
        {
            if (_explosiveGiftPrefab == null)
                throw new InvalidOperationException(
                    "Dash Attack Runtime не содержит explosive gift prefab.");
            // A valid scene means the reference points at a scene instance; a prefab asset
            // reference has no valid scene.
            if (_explosiveGiftPrefab.gameObject.scene.IsValid())
                throw new InvalidOperationException(
                    "Explosive gift prefab должен ссылаться на prefab asset.");
            if (_explosiveGiftPrewarmCount < 0)
                throw new InvalidOperationException(
                    "Explosive gift prewarm count не может быть отрицательным.");
            if (!IsPositiveFinite(_explosiveGiftProjectileRadius))
                throw new InvalidOperationException(
                    "Explosive gift projectile radius должен быть положительным.");
            // The length must cover at least the diameter. For example, radius 0.08 needs a length
            // of 0.16 or more; the default 0.65 passes.
            if (!IsPositiveFinite(_explosiveGiftProjectileLength)
                || _explosiveGiftProjectileLength
                    < _explosiveGiftProjectileRadius * 2f)
                throw new InvalidOperationException(
                    "Explosive gift projectile length должен быть не меньше "
                    + "диаметра.");
            if (!IsPositiveFinite(_explosiveGiftThrowSpeed))
                throw new InvalidOperationException(
                    "Explosive gift throw speed должен быть положительным.");
            // The Range and Min attributes only limit inspector input, so the same bounds are
            // checked again at runtime.
            if (!IsNonNegativeFinite(_explosiveGiftUpwardDirection)
                || _explosiveGiftUpwardDirection > 1f)
                throw new InvalidOperationException(
                    "Explosive gift upward direction должен находиться в [0, 1].");
            if (!IsNonNegativeFinite(_explosiveGiftSpawnBackwardOffset))
                throw new InvalidOperationException(
                    "Explosive gift spawn offset должен быть неотрицательным.");

            // Delegates the prefab's own settings check, so a misconfigured prefab fails at
            // validation rather than at the first throw.
            _explosiveGiftPrefab.ValidateConfiguration();
        }

        private void SpawnExplosiveGiftIfNeeded(
            PlayerDashAttackFrame dashFrame,
            BodyBounds2D bodyBounds)
        {
            if (_hasSpawnedExplosiveGift)
                return;

            PlayerDashExplosiveGiftSnapshot gift = dashFrame.ExplosiveGift;
            // Any facing other than Left is treated as right.
            float horizontalSign = dashFrame.Direction == Space.HorizontalFacing.Left
                ? -1f
                : 1f;
            float backwardDirection = -horizontalSign;
            // Places the gift just outside the trailing edge of the body, at the center height.
            // For example, facing right with center X 5, width 1 and offset 0.1 gives 5 - (0.5 +
            // 0.1) = 4.4.
            float spawnX = bodyBounds.Center.X
                + backwardDirection
                    * (bodyBounds.Width * 0.5f
                       + _explosiveGiftSpawnBackwardOffset);
            WorldPosition2D position = new WorldPosition2D(
                spawnX,
                bodyBounds.Center.Y);
            // The ballistic arc uses the magnitude of the scene's Physics2D gravity, so the gift
            // falls at the same rate as the physics world.
            ProjectileMotion2D motion =
                ProjectileMotion2D.CreateBallistic(
                    new AimDirection2D(
                        backwardDirection,
                        _explosiveGiftUpwardDirection),
                    _explosiveGiftThrowSpeed,
                    ResolveVerticalPhysicsGravity());
            ExplosiveProjectileLaunchData2D launch =
                new ExplosiveProjectileLaunchData2D(
                    gift.AreaAttack,
                    position,
                    motion,
                    _explosiveGiftProjectileRadius,
                    _explosiveGiftProjectileLength,
                    gift.FuseDuration,
                    gift.AreaDefinition);
            _explosives.Rent(_explosiveGiftPrefab, in launch);
            // Set only after Rent returns. If Rent throws, the flag stays false and a later frame
            // of the same attack tries again.
            _hasSpawnedExplosiveGift = true;
        }

        /// <summary>
        /// Returns the downward gravity magnitude; for example, (0, -9.81) gives 9.81. It throws
        /// for any horizontal part beyond the tolerance, and for zero or upward gravity.
        /// </summary>
        private static float ResolveVerticalPhysicsGravity()
        {
            Vector2 gravity = Physics2D.gravity;
            if (Mathf.Abs(gravity.x) > GravityEpsilon)
                throw new InvalidOperationException(
                    "Explosive gift требует вертикальный Physics2D gravity.");
            if (gravity.y >= -GravityEpsilon)
                throw new InvalidOperationException(
                    "Explosive gift требует gravity, направленную вниз.");

            return -gravity.y;
        }

        /// <summary>
        /// NaN and infinities are rejected explicitly, because a plain comparison alone would
        /// accept positive infinity.
        /// </summary>
        private static bool IsPositiveFinite(float value)
        {
            return !float.IsNaN(value)
                && !float.IsInfinity(value)
                && value > 0f;
        }

        private static bool IsNonNegativeFinite(float value)
        {
            return !float.IsNaN(value)
                && !float.IsInfinity(value)
                && value >= 0f;
        }

        /// <summary>
        /// Consecutive frames with the same id keep the hit set and gift flag. A different id
        /// resets both, so each new dash attack can hit the same targets and throw a gift again.
        /// </summary>
        private void BeginAttackIfNeeded(CreatureAttackId attackId)
        {
            if (!attackId.IsInitialized)
                throw new ArgumentException(
                    "Dash Attack Id должен быть инициализирован.",
                    nameof(attackId));

            if (_hasCurrentAttack && _currentAttackId == attackId)
                return;

            _currentAttackId = attackId;
            _hasCurrentAttack = true;
            _hitTargetIds.Clear();
            _hasSpawnedExplosiveGift = false;
        }

        /// <summary>
        /// Used when a frame has no dash attack and on reuse. Afterwards any attack id is treated
        /// as new.
        /// </summary>
        private void ClearAttackState()
        {
            _currentAttackId = default;
            _hasCurrentAttack = false;
            _hasSpawnedExplosiveGift = false;
            _hitTargetIds.Clear();
        }

        /// <summary>
        /// Checks the flag and each reference, so a half-reset component cannot process frames.
        /// </summary>
        private void EnsureBound()
        {
            if (!_isBound
                || _ownerRuntime == null
                || _runtimeInputs == null
                || _colliderResolver == null
                || _explosives == null)
                throw new InvalidOperationException(
                    "Dash Attack Runtime не связан с активным Player Runtime.");
        }
    }
}
