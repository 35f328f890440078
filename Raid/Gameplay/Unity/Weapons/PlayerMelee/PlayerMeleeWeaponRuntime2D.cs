/*
 * Turns the player's per-frame melee weapon data into world effects. It updates the visual,
 * reports enemies and damageable objects inside the active damage box as hit observations, and
 * asks the projectile pools to destroy projectiles crossing that box for the player faction. Bind
 * must succeed before frame or presentation calls, since EnsureBound throws otherwise;
 * ResetForReuse undoes Bind so the component can serve another player. Within one attack id each
 * target is reported at most once across frames, and targets hidden behind World colliders from
 * the attack origin are skipped.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Input;
using Raid.Gameplay.Space;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Unity.Weapons.GroundBlades;
using Raid.Gameplay.Weapons.PlayerMelee;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Weapons.PlayerMelee
{
    [DisallowMultipleComponent]
    public sealed class PlayerMeleeWeaponRuntime2D : PlayerRuntimeController2D
    {
        /// <summary>
        /// A query that fills the overlap buffer is treated as an error, because a full buffer
        /// cannot show whether colliders were dropped.
        /// </summary>
        private const int OverlapBufferCapacity = 32;
        /// <summary>
        /// Minimum origin-to-target distance for an occlusion ray; closer targets count as
        /// unoccluded.
        /// </summary>
        private const float OcclusionDirectionEpsilon = 0.0001f;

        [SerializeField]
        private PlayerGroundBladesWeaponVisual2D _visual;

        [SerializeField]
        private bool _drawGizmos = true;

        /// <summary>
        /// Buffers reused across frames to avoid allocation; both are cleared after each use so
        /// they keep no references to colliders.
        /// </summary>
        private readonly Collider2D[] _overlapResults = new Collider2D[OverlapBufferCapacity];
        private readonly RaycastHit2D[] _worldRaycastResults = new RaycastHit2D[1];
        /// <summary>
        /// Targets already hit by the current attack id; emptied when a new attack begins or the
        /// attack state is cleared.
        /// </summary>
        private readonly HashSet<EntityId> _hitTargetIds = new();

        private GameplayRuntimeBindings _runtimeBindings;
        private ProjectilePoolRuntime2D _projectiles;
        private HomingProjectilePoolRuntime2D _homingProjectiles;
        private CombatTargetColliderResolver2D _colliderResolver;
        private ContactFilter2D _enemyContactFilter;
        private ContactFilter2D _worldBlockerFilter;
        private PlayerRuntime _ownerRuntime;
        private IGameplayRuntimeInputSink _runtimeInputs;
        private CreatureAttackId _currentAttackId;
        /// <summary>
        /// Last applied frame; only OnDrawGizmos reads it.
        /// </summary>
        private PlayerMeleeWeaponFrame _lastFrame;
        private bool _hasCurrentAttack;
        private ContactFilter2D _targetContactFilter;
        private bool _isBound;

        public PlayerGroundBladesWeaponVisual2D Visual => _visual;
        public override bool IsBound => _isBound;

        /// <summary>
        /// Checks the prefab layout. The owner needs anchors with a weapon mount, this object must
        /// be a strict descendant of that mount, and the visual must exist below this object. The
        /// component must also be enabled.
        /// </summary>
        public override void ValidateConfiguration(PlayerRuntime ownerRuntime)
        {
            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            CreatureAnchors2D anchors = ownerRuntime.Anchors;
            if (anchors == null)
            {
                throw new InvalidOperationException("PlayerRuntime не содержит CreatureAnchors2D.");
            }

            Transform weaponMount = anchors.WeaponMount;
            if (weaponMount == null)
            {
                throw new InvalidOperationException("CreatureAnchors2D не содержит Weapon Mount.");
            }

            if (transform == weaponMount || !transform.IsChildOf(weaponMount))
            {
                throw new InvalidOperationException("Ground Blades Runtime должен находиться на отдельном дочернем GameObject внутри Weapon Mount.");
            }

            if (_visual == null)
            {
                throw new InvalidOperationException("Ground Blades Runtime не содержит ссылку на visual.");
            }

            _visual.ValidateConfiguration(this);

            if (!enabled)
            {
                throw new InvalidOperationException("Ground Blades Runtime должен быть включён на prefab игрока.");
            }
        }

        /// <summary>
        /// Throws when unbound; otherwise lets the visual pin its cached world position after the
        /// frame's movement.
        /// </summary>
        public override void LateTickPresentation()
        {
            EnsureBound();
            _visual.LateTick();
        }

        /// <summary>
        /// All validation runs before any field is assigned, so a failed call leaves the component
        /// unbound. The homing pool may be null; every other dependency is required.
        /// </summary>
        public override void Bind(
            PlayerRuntime ownerRuntime,
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ProjectilePoolRuntime2D projectiles,
            HomingProjectilePoolRuntime2D homingProjectiles)
        {
            if (_isBound)
            {
                throw new InvalidOperationException("Ground Blades Runtime уже связан с активным игроком.");
            }

            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            if (!ownerRuntime.IsInitialized)
            {
                throw new InvalidOperationException("PlayerRuntime должен быть инициализирован до binding оружия.");
            }

            if (runtimeInputs == null)
            {
                throw new ArgumentNullException(nameof(runtimeInputs));
            }

            if (runtimeBindings == null)
            {
                throw new ArgumentNullException(nameof(runtimeBindings));
            }

            if (projectiles == null)
            {
                throw new ArgumentNullException(nameof(projectiles));
            }

            ValidateConfiguration(ownerRuntime);

            // Targets are colliders on the Enemy and DamageableObject layers; trigger colliders
            // are excluded from both the target query and the World blocker query.
            var targetContactFilter = new ContactFilter2D();
            targetContactFilter.SetLayerMask(GameplayPhysicsLayers.GetRequiredMask(
                "Enemy",
                "DamageableObject"));
            targetContactFilter.useTriggers = false;

            _colliderResolver = new CombatTargetColliderResolver2D(runtimeBindings);
            _targetContactFilter = targetContactFilter;

            var worldBlockerFilter = new ContactFilter2D();
            worldBlockerFilter.SetLayerMask(GameplayPhysicsLayers.GetRequiredMask("World"));
            worldBlockerFilter.useTriggers = false;

            // Drops any leftover frame and hit record before the new owner is stored.
            ClearFrame();
            _ownerRuntime = ownerRuntime;
            _runtimeInputs = runtimeInputs;
            _runtimeBindings = runtimeBindings;
            _projectiles = projectiles;
            _homingProjectiles = homingProjectiles;
            _worldBlockerFilter = worldBlockerFilter;
            _isBound = true;
        }

        /// <summary>
        /// Rejects frames for another entity or a non-player faction; a frame without melee data
        /// hides the visual and clears the attack state.
        /// </summary>
        public override void ApplySimulationFrame(CreatureSimulationFrame frame)
        {
            EnsureBound();

            if (!frame.IsInitialized)
            {
                throw new ArgumentException("Simulation frame должен быть инициализирован.", nameof(frame));
            }

            if (frame.EntityId != _ownerRuntime.EntityId || frame.Faction != CreatureFaction.Player)
            {
                throw new InvalidOperationException("Simulation frame относится к другой сущности или фракции.");
            }

            if (!frame.HasPlayerMeleeWeaponFrame)
            {
                ClearFrame();
                return;
            }

            ApplyFrame(frame.PlayerMeleeWeaponFrame);
        }

        /// <summary>
        /// Ownership is checked before the visual shows anything. BeginAttackIfNeeded resets the
        /// hit set for a new attack id before this frame's overlaps are tested against it. Frames
        /// without a committed attack still reach the visual, which hides when damage is inactive,
        /// and then drop the attack state.
        /// </summary>
        public void ApplyFrame(PlayerMeleeWeaponFrame frame)
        {
            EnsureBound();

            if (!frame.IsInitialized)
            {
                throw new ArgumentException("Weapon frame должен быть инициализирован.", nameof(frame));
            }

            // Stored before any early return so the gizmos reflect every applied frame.
            _lastFrame = frame;

            if (!frame.HasCommittedAttack)
            {
                _visual.ApplyFrame(frame);
                ClearAttackState();
                return;
            }

            PlayerMeleeAttackSnapshot attackSnapshot = frame.AttackSnapshot;
            EnsureAttackBelongsToOwner(attackSnapshot);

            _visual.ApplyFrame(frame);
            BeginAttackIfNeeded(attackSnapshot.Attack.AttackId);

            // Before damage becomes active the attack id is already tracked, so hits recorded
            // later stay attached to this attack across frames.
            if (!frame.IsDamageActive)
            {
                return;
            }

            PlayerMeleeDamageGeometry damageGeometry = frame.DamageGeometry;
            SubmitOverlapObservations(attackSnapshot, damageGeometry);
            DestroyIntersectingProjectiles(attackSnapshot, damageGeometry);
        }

        public void ClearFrame()
        {
            _lastFrame = PlayerMeleeWeaponFrame.None;
            _visual?.HideImmediate();
            ClearAttackState();
        }

        /// <summary>
        /// Returns the component to an unbound state, with filters reset to default, so Bind can be
        /// called again.
        /// </summary>
        public override void ResetForReuse()
        {
            ClearFrame();
            Array.Clear(_overlapResults, 0, _overlapResults.Length);
            Array.Clear(_worldRaycastResults, 0, _worldRaycastResults.Length);

            _ownerRuntime = null;
            _runtimeInputs = null;
            _colliderResolver = null;
            _projectiles = null;
            _homingProjectiles = null;
            _runtimeBindings = null;
            _worldBlockerFilter = default;
            _targetContactFilter = default;
            _isBound = false;
        }

        /// <summary>
        /// The standard pool is required; the homing pool is optional and skipped when absent.
        /// </summary>
        private void DestroyIntersectingProjectiles(
            PlayerMeleeAttackSnapshot attackSnapshot,
            PlayerMeleeDamageGeometry damageGeometry)
        {
            _projectiles.DestroyProjectilesIntersectingBox(
                attackSnapshot.Origin,
                damageGeometry.Center,
                damageGeometry.Width,
                damageGeometry.Height,
                CreatureFaction.Player);

            if (_homingProjectiles == null)
            {
                return;
            }

            _homingProjectiles.DestroyProjectilesIntersectingBox(
                attackSnapshot.Origin,
                damageGeometry.Center,
                damageGeometry.Width,
                damageGeometry.Height,
                CreatureFaction.Player);
        }

        /// <summary>
        /// Each collider in the damage box is resolved to a combat target. It is skipped if
        /// unresolvable, the attacker itself, not damageable by the attacker's faction, already hit
        /// by this attack, or occluded by World geometry. Each remaining target produces one hit
        /// observation and is recorded, so several colliders of one target still yield a single
        /// hit.
        /// </summary>
        private void SubmitOverlapObservations(
            PlayerMeleeAttackSnapshot attackSnapshot,
            PlayerMeleeDamageGeometry damageGeometry)
        {
            var worldCenter = new Vector2(damageGeometry.Center.X, damageGeometry.Center.Y);
            var worldSize = new Vector2(damageGeometry.Width, damageGeometry.Height);
            int count = Physics2D.OverlapBox(worldCenter, worldSize, 0f, _targetContactFilter, _overlapResults);
            // Computed before the try so the finally clears exactly the slots the query wrote,
            // even when the full-buffer check throws.
            int cleanupCount = Math.Min(count, _overlapResults.Length);

            try
            {
                // Reaching exactly the capacity counts as overflow, because further colliders may
                // have been dropped.
                if (count >= _overlapResults.Length)
                {
                    throw new InvalidOperationException("Ground Blades overlap buffer полностью заполнен. Увеличьте лимит или сократите число коллайдеров в одной области.");
                }

                for (int i = 0; i < count; i++)
                {
                    Collider2D collider2D = _overlapResults[i];
                    if (!_colliderResolver.TryResolve(collider2D, out ICombatTargetRuntime2D targetRuntime))
                    {
                        continue;
                    }

                    EntityId targetId = targetRuntime.EntityId;

                    if (targetId == attackSnapshot.Attack.SourceEntityId)
                    {
                        continue;
                    }

                    if (!CreatureFactionRelations.CanDamage(attackSnapshot.Attack.SourceFaction, targetRuntime.Faction))
                    {
                        continue;
                    }

                    if (_hitTargetIds.Contains(targetId))
                    {
                        continue;
                    }

                    if (IsOccludedByWorld(attackSnapshot, targetRuntime))
                    {
                        continue;
                    }

                    var hit = new CreatureHitObservation(
                        attackSnapshot.Attack,
                        targetId,
                        attackSnapshot.HitDirection);

                    _runtimeInputs.SubmitHitObservation(hit);
                    // Recorded after submission, so the target is skipped if found again later in
                    // this query or in later frames of the same attack.
                    _hitTargetIds.Add(targetId);
                }
            }
            finally
            {
                Array.Clear(_overlapResults, 0, cleanupCount);
            }
        }

        /// <summary>
        /// Casts one ray against World colliders from the attack origin to the center of the
        /// target's bounds, over exactly that distance. Example: origin (0,0) and center (3,4) give
        /// direction (0.6,0.8) and length 5, and any World hit within 5 units occludes.
        /// </summary>
        private bool IsOccludedByWorld(
            PlayerMeleeAttackSnapshot attackSnapshot,
            ICombatTargetRuntime2D targetRuntime)
        {
            if (targetRuntime == null)
            {
                throw new ArgumentNullException(nameof(targetRuntime));
            }

            if (!targetRuntime.IsInitialized)
            {
                throw new InvalidOperationException("Combat target должен быть инициализирован до проверки перекрытия миром.");
            }

            Raid.Gameplay.Observations.BodyBounds2D targetBounds = targetRuntime.CaptureBoundsObservation();
            var origin = new Vector2(attackSnapshot.Origin.X, attackSnapshot.Origin.Y);
            var targetBoundsCenter = new Vector2(targetBounds.Center.X, targetBounds.Center.Y);
            Vector2 rayDirection = targetBoundsCenter - origin;
            float distance = rayDirection.magnitude;

            if (distance <= OcclusionDirectionEpsilon)
            {
                return false;
            }

            rayDirection /= distance;

            int count = Physics2D.Raycast(origin, rayDirection, _worldBlockerFilter, _worldRaycastResults, distance);
            // Clears the slot so the buffer does not retain the hit's collider.
            _worldRaycastResults[0] = default;
            return count > 0;
        }

        /// <summary>
        /// Continuing the same attack id keeps earlier hits; a new id starts with an empty hit set.
        /// </summary>
        private void BeginAttackIfNeeded(CreatureAttackId attackId)
        {
            if (_hasCurrentAttack && _currentAttackId == attackId)
            {
                return;
            }

            _currentAttackId = attackId;
            _hasCurrentAttack = true;
            _hitTargetIds.Clear();
        }

        private void ClearAttackState()
        {
            _currentAttackId = default;
            _hasCurrentAttack = false;
            _hitTargetIds.Clear();
        }

        private void EnsureAttackBelongsToOwner(PlayerMeleeAttackSnapshot attackSnapshot)
        {
            CreatureAttackPayload attack = attackSnapshot.Attack;
            if (attack.SourceEntityId != _ownerRuntime.EntityId || attack.SourceFaction != CreatureFaction.Player)
            {
                throw new InvalidOperationException("Weapon frame относится к другому владельцу или фракции.");
            }
        }

        /// <summary>
        /// Checks every dependency Bind sets except the optional homing pool.
        /// </summary>
        private void EnsureBound()
        {
            if (!_isBound || _ownerRuntime == null || _runtimeInputs == null || _runtimeBindings == null || _projectiles == null || _colliderResolver == null)
            {
                throw new InvalidOperationException("Ground Blades Runtime ещё не связан с активным игроком.");
            }
        }

        /// <summary>
        /// Disabling hides the visual and drops the frame and the hit record, so neither carries
        /// over to reactivation.
        /// </summary>
        private void OnDisable()
        {
            ClearFrame();
        }

        /// <summary>
        /// Draws in world space: the origin marker with a line to the full attack box and that
        /// box's outline, plus the damage box filled and outlined while damage is active. The
        /// finally restores gizmo color and matrix even on the early return.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (!_drawGizmos || !_lastFrame.IsInitialized || !_lastFrame.HasAttackSnapshot)
            {
                return;
            }

            Color oldColor = Gizmos.color;
            Matrix4x4 oldMatrix = Gizmos.matrix;
            try
            {
                Gizmos.matrix = Matrix4x4.identity;

                PlayerMeleeAttackSnapshot attackSnapshot = _lastFrame.AttackSnapshot;
                var rootAttackBox = new Vector3(attackSnapshot.FullCenter.X, attackSnapshot.FullCenter.Y, 0f);
                var rootAttackSize = new Vector3(attackSnapshot.Width, attackSnapshot.Height, 0.01f);
                var originPoint = new Vector3(attackSnapshot.Origin.X, attackSnapshot.Origin.Y, 0f);

                Gizmos.color = Color.cyan;
                Gizmos.DrawWireSphere(originPoint, 0.08f);
                Gizmos.DrawLine(originPoint, rootAttackBox);

                Gizmos.color = new Color(1f, 0.75f, 0.1f, 1f);
                Gizmos.DrawWireCube(rootAttackBox, rootAttackSize);

                if (!_lastFrame.IsDamageActive)
                {
                    return;
                }

                PlayerMeleeDamageGeometry damageGeometry = _lastFrame.DamageGeometry;
                var damageBox = new Vector3(damageGeometry.Center.X, damageGeometry.Center.Y, 0f);
                var damageSize = new Vector3(damageGeometry.Width, damageGeometry.Height, 0.01f);

                Gizmos.color = new Color(1f, 0.1f, 0.1f, 0.20f);
                Gizmos.DrawCube(damageBox, damageSize);

                Gizmos.color = new Color(1f, 0.1f, 0.1f, 1f);
                Gizmos.DrawWireCube(damageBox, damageSize);
            }
            finally
            {
                Gizmos.color = oldColor;
                Gizmos.matrix = oldMatrix;
            }
        }
    }
}
