/*
 * Turns the melee weapon frames that the simulation produces for one enemy into weapon sprite
 * poses and hit observations. Bind must run first: it checks the owner and configuration, stores
 * the owner, input sink and bindings, and builds the target contact filter and the occlusion
 * probe, and every frame entry point throws until it has run. ApplySimulationFrame checks that the
 * frame belongs to this enemy and hands its weapon part to ApplyFrame. ApplyFrame poses the visual
 * and tracks the current attack id, and while damage is active it overlaps a capsule and reports
 * each new valid target once per attack. ResetForReuse drops every binding so the component can
 * later be bound to another enemy.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Weapons.EnemyMelee;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Weapons.EnemyMelee
{
    [DisallowMultipleComponent]
    public sealed class EnemyMeleeWeaponRuntime2D : EnemyRuntimeController2D
    {
        /// <summary>
        /// Each overlap query holds at most eight colliders, and a query that fills the buffer is
        /// rejected in SubmitOverlapObservation rather than silently losing hits.
        /// </summary>
        private const int OverlapBufferCapacity = 8;

        [SerializeField]
        private EnemyMeleeWeaponVisual2D _visual;

        [SerializeField]
        private bool _drawGizmos = true;

        private readonly Collider2D[] _overlapResults =
            new Collider2D[OverlapBufferCapacity];

        /// <summary>
        /// Holds the targets already reported for the current attack id, so a damage window
        /// spanning several frames reports each target once; it is cleared when the attack id
        /// changes or the attack ends.
        /// </summary>
        private readonly HashSet<EntityId> _hitTargetIds = new HashSet<EntityId>();

        private EnemyRuntime _ownerRuntime;
        private IGameplayRuntimeInputSink _runtimeInputs;
        private GameplayRuntimeBindings _runtimeBindings;
        private CombatTargetColliderResolver2D _colliderResolver;
        private ContactFilter2D _targetContactFilter;
        private EnemyLineOfSightProbe2D _occlusionProbe;
        private ContactFilter2D _playerContactFilter;
        /// <summary>
        /// _hasCurrentAttack, not a default id, marks whether an attack is tracked, so the first
        /// committed attack always starts with a fresh hit set.
        /// </summary>
        private CreatureAttackId _currentAttackId;
        /// <summary>
        /// The last applied weapon frame is kept only for gizmo drawing, and ClearFrame sets it
        /// back to None.
        /// </summary>
        private EnemyMeleeWeaponFrame _lastFrame;
        private bool _hasCurrentAttack;
        private bool _isBound;

        public EnemyMeleeWeaponVisual2D Visual => _visual;
        public override bool IsBound => _isBound;

        public override EnemySimulationKind SimulationKind => EnemySimulationKind.Melee;

        /// <summary>
        /// Throws on the first broken rule: the runtime must sit on or under the owner's weapon
        /// mount, must reference a visual that passes its own checks, and must be enabled.
        /// </summary>
        public override void ValidateConfiguration(EnemyRuntime ownerRuntime)
        {
            if (ownerRuntime == null) throw new ArgumentNullException(nameof(ownerRuntime));
            CreatureAnchors2D anchors = ownerRuntime.Anchors;
            if (anchors == null) throw new InvalidOperationException("EnemyRuntime не содержит CreatureAnchors2D.");
            Transform weaponMount = anchors.WeaponMount;
            if (weaponMount == null) throw new InvalidOperationException("CreatureAnchors2D не содержит Weapon Mount.");
            if (transform != weaponMount && !transform.IsChildOf(weaponMount))
                throw new InvalidOperationException("Enemy Melee Weapon Runtime должен находиться внутри Weapon Mount.");
            if (_visual == null) throw new InvalidOperationException("Enemy Melee Weapon Runtime не содержит ссылку на weapon visual.");
            _visual.ValidateConfiguration(this);
            if (!enabled) throw new InvalidOperationException("Enemy Melee Weapon Runtime должен быть включён на prefab врага.");
        }

        /// <summary>
        /// Binding an already bound runtime throws, so ResetForReuse must run between two enemies;
        /// the owner must already be initialized and the definition must be of melee kind.
        /// </summary>
        public override void Bind(
        EnemyRuntime ownerRuntime,
        IGameplayRuntimeInputSink runtimeInputs,
        GameplayRuntimeBindings runtimeBindings,
        ProjectilePoolRuntime2D projectiles,
        ExplosiveProjectilePoolRuntime2D explosives,
        HomingProjectilePoolRuntime2D homingProjectiles,
        EnemySimulationDefinition simulationDefinition)
        {
            if (_isBound) throw new InvalidOperationException("Enemy Melee Weapon Runtime уже связан с активным врагом.");
            if (ownerRuntime == null) throw new ArgumentNullException(nameof(ownerRuntime));
            if (!ownerRuntime.IsInitialized) throw new InvalidOperationException("EnemyRuntime должен быть инициализирован до binding оружия.");
            if (runtimeInputs == null) throw new ArgumentNullException(nameof(runtimeInputs));
            if (runtimeBindings == null) throw new ArgumentNullException(nameof(runtimeBindings));
            if (projectiles == null) throw new ArgumentNullException(nameof(projectiles));
            if (simulationDefinition == null) throw new ArgumentNullException(nameof(simulationDefinition));
            if (simulationDefinition.SimulationKind != EnemySimulationKind.Melee)
                throw new ArgumentException("Enemy Melee Weapon Runtime требует melee simulation definition.", nameof(simulationDefinition));
            // Configuration is checked again here so that a bound runtime always has a valid mount
            // and visual.
            ValidateConfiguration(ownerRuntime);

            // Colliders on the Player and DamageableObject layers are hit candidates, while World
            // and OneWayPlatform colliders are what block line of sight.
            LayerMask targetLayerMask = GameplayPhysicsLayers.GetRequiredMask(
                "Player",
                "DamageableObject");
            ContactFilter2D targetContactFilter = new ContactFilter2D();
            targetContactFilter.SetLayerMask(targetLayerMask);
            // Trigger colliders never count as hits.
            targetContactFilter.useTriggers = false;
            LayerMask occlusionLayerMask = GameplayPhysicsLayers.GetRequiredMask(
        "World",
        "OneWayPlatform");

            // Resets the visual to its rest pose and drops any tracked attack before the new owner
            // is stored.
            ClearFrame();
            _ownerRuntime = ownerRuntime;
            _runtimeInputs = runtimeInputs;
            _runtimeBindings = runtimeBindings;
            _occlusionProbe = new EnemyLineOfSightProbe2D(
        occlusionLayerMask);
            _colliderResolver = new CombatTargetColliderResolver2D(runtimeBindings);
            _targetContactFilter = targetContactFilter;
            _isBound = true;
        }

        /// <summary>
        /// Frames for another entity or a non-enemy faction throw, and a frame without a melee
        /// weapon part resets the weapon instead of keeping the previous pose.
        /// </summary>
        public override void ApplySimulationFrame(
        CreatureSimulationFrame frame)
        {
            EnsureBound();
            if (!frame.IsInitialized)
                throw new ArgumentException(
            "Simulation frame должен быть инициализирован.",
            nameof(frame));

            if (frame.EntityId != _ownerRuntime.EntityId ||
            frame.Faction != CreatureFaction.Enemy)
            {
                throw new InvalidOperationException(
            "Simulation frame относится к другой сущности или фракции.");
            }

            if (!frame.HasEnemyMeleeWeaponFrame)
            {
                ClearFrame();
                return;
            }

            ApplyFrame(frame.EnemyMeleeWeaponFrame);
        }

        public void ApplyFrame(EnemyMeleeWeaponFrame frame)
        {
            EnsureBound();
            if (!frame.IsInitialized) throw new ArgumentException("Weapon frame должен быть инициализирован.", nameof(frame));

            // Stored before the attack checks, so gizmos still show this frame even if a later
            // check throws.
            _lastFrame = frame;
            _visual.ApplyFrame(frame);

            // A frame with no committed attack ends the tracked attack, so the next committed
            // attack starts with an empty hit set.
            if (!frame.HasCommittedAttack)
            {
                ClearAttackState();
                return;
            }

            EnemyMeleeAttackSnapshot attackSnapshot = frame.AttackSnapshot;
            EnsureAttackBelongsToOwner(attackSnapshot);
            // Only a changed attack id clears the hit set, so consecutive frames of one attack
            // share it: a target hit in the first damage frame is skipped in the second.
            BeginAttackIfNeeded(attackSnapshot.Attack.AttackId);

            // Frames outside the damage window only pose the visual and keep the tracked attack.
            if (!frame.IsDamageActive)
                return;

            SubmitOverlapObservation(attackSnapshot, frame.DamageGeometry);
        }

        public void ClearFrame()
        {
            _lastFrame = EnemyMeleeWeaponFrame.None;
            _visual?.ResetToReady();
            ClearAttackState();
        }

        /// <summary>
        /// Leaves the component unbound, so any frame call throws until Bind runs again.
        /// </summary>
        public override void ResetForReuse()
        {
            ClearFrame();
            // Drops collider references left from earlier queries.
            Array.Clear(_overlapResults, 0, _overlapResults.Length);

            _ownerRuntime = null;
            _runtimeInputs = null;
            _runtimeBindings = null;
            _colliderResolver = null;
            _occlusionProbe = null;
            _targetContactFilter = default;
            _isBound = false;
        }

        /// <summary>
        /// Queries a capsule whose long side is Length and whose short side is Thickness, rotated
        /// by AngleDegrees around Center. It submits one hit observation per collider that passes
        /// every filter, and the buffer is cleared afterwards even when a check throws.
        /// </summary>
        private void SubmitOverlapObservation(EnemyMeleeAttackSnapshot attackSnapshot, EnemyMeleeDamageGeometry damageGeometry)
        {
            Vector2 overlapCenter = new Vector2(damageGeometry.Center.X, damageGeometry.Center.Y);
            Vector2 overlapSize = new Vector2(damageGeometry.Length, damageGeometry.Thickness);
            int resultCount = UnityEngine.Physics2D.OverlapCapsule(overlapCenter, overlapSize, CapsuleDirection2D.Horizontal, damageGeometry.AngleDegrees, _targetContactFilter, _overlapResults);
            // This count bounds the cleanup in finally. The result count is not trusted to stay
            // inside the array.
            int clearedCount = Math.Min(resultCount, _overlapResults.Length);

            try
            {
                // Unity stops filling at the array length, so a full buffer may hide further
                // colliders; this is treated as an error rather than as a partial result.
                if (resultCount >= _overlapResults.Length)
                    throw new InvalidOperationException("Enemy melee overlap buffer полностью заполнен.");

                for (int index = 0; index < resultCount; index++)
                {
                    Collider2D collider = _overlapResults[index];
                    // Colliders that resolve to no combat target are skipped.
                    if (!_colliderResolver.TryResolve(collider, out ICombatTargetRuntime2D targetRuntime))
                        continue;

                    EntityId targetId = targetRuntime.EntityId;
                    // The owner's own colliders never produce a hit on it.
                    if (targetId == attackSnapshot.Attack.SourceEntityId)
                        continue;
                    // Skips any target that CreatureFactionRelations says the source faction may
                    // not damage.
                    if (!CreatureFactionRelations.CanDamage(attackSnapshot.Attack.SourceFaction, targetRuntime.Faction))
                        continue;
                    // Neutral prop типизирован только строгой сигнатурой intended target: без точного снимка игрока в AttackPayload допускаются объекты.
                    if (targetRuntime.Faction != CreatureFaction.Neutral && targetId != attackSnapshot.Attack.IntendedTargetId)
                        continue;
                    // Several colliders of one target resolve to the same id, and this check keeps
                    // the report to one per attack.
                    if (_hitTargetIds.Contains(targetId))
                        continue;
                    // The line-of-sight probe runs last, and only for targets that passed every
                    // other filter.
                    if (!HasUnoccludedTarget(targetRuntime))
                        continue;

                    CreatureHitObservation hitObservation = new CreatureHitObservation(attackSnapshot.Attack, targetId, attackSnapshot.HitDirection);
                    _runtimeInputs.SubmitHitObservation(hitObservation);
                    // Recorded only after the submit returns, so a submit that throws leaves the
                    // target eligible for a later frame.
                    _hitTargetIds.Add(targetId);
                }
            }
            finally
            {
                // Clears only the slots the query could have filled, capped at the buffer length.
                Array.Clear(_overlapResults, 0, clearedCount);
            }
        }

        /// <summary>
        /// An uninitialized target counts as blocked; otherwise the owner's and the target's bounds
        /// go to the probe built with the World and OneWayPlatform mask.
        /// </summary>
        private bool HasUnoccludedTarget(
        ICombatTargetRuntime2D targetRuntime)
        {
            if (targetRuntime == null)
            {
                throw new ArgumentNullException(nameof(targetRuntime));
            }

            if (!targetRuntime.IsInitialized)
            {
                return false;
            }

            return _occlusionProbe.HasLineOfSight(
                _ownerRuntime.CaptureBoundsObservation(),
                targetRuntime.CaptureBoundsObservation());
        }

        private void BeginAttackIfNeeded(CreatureAttackId attackId)
        {
            // Repeated calls with the tracked id change nothing.
            if (_hasCurrentAttack && _currentAttackId == attackId) return;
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

        /// <summary>
        /// Throws unless the attack comes from this enemy as an Enemy-faction source and aims at
        /// the currently bound player. Because of this, a non-neutral hit can only land on the
        /// player, and a frame is rejected when no player is bound.
        /// </summary>
        private void EnsureAttackBelongsToOwner(EnemyMeleeAttackSnapshot attackSnapshot)
        {
            CreatureAttackPayload attack = attackSnapshot.Attack;
            if (attack.SourceEntityId != _ownerRuntime.EntityId || attack.SourceFaction != CreatureFaction.Enemy)
                throw new InvalidOperationException("Enemy melee frame относится к другому владельцу или фракции.");
            if (!_runtimeBindings.HasPlayer || attack.IntendedTargetId != _runtimeBindings.Player.EntityId)
                throw new InvalidOperationException("Enemy melee frame содержит неожиданную intended target.");
        }

        /// <summary>
        /// Checks the flag and every reference that the frame path dereferences.
        /// </summary>
        private void EnsureBound()
        {
            if (!_isBound ||
                _ownerRuntime == null ||
                _runtimeInputs == null ||
                _runtimeBindings == null ||
                _colliderResolver == null ||
                _occlusionProbe == null)
            {
                throw new InvalidOperationException(
            "Enemy Melee Weapon Runtime ещё не связан с активным врагом.");
            }
        }

        /// <summary>
        /// Disabling resets the pose and the tracked attack but keeps the bindings.
        /// </summary>
        private void OnDisable()
        {
            ClearFrame();
        }

        /// <summary>
        /// Draws the sweep's start and end rays for any committed attack, and draws the damage
        /// capsule only while damage is active.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (!_drawGizmos || !_lastFrame.IsInitialized) return;

            if (_lastFrame.HasCommittedAttack)
                DrawSweepBounds(_lastFrame.AttackSnapshot);

            if (!_lastFrame.IsDamageActive)
                return;

            DrawCapsule(_lastFrame.DamageGeometry);
        }

        private void DrawSweepBounds(EnemyMeleeAttackSnapshot snapshot)
        {
            // Rays start at the damage geometry's attack origin when damage is active, and at this
            // transform's position otherwise.
            Vector3 origin = _lastFrame.IsDamageActive
                ? new Vector3(_lastFrame.DamageGeometry.AttackOrigin.X, _lastFrame.DamageGeometry.AttackOrigin.Y)
                : transform.position;
            DrawSweepRay(origin, snapshot.Facing, snapshot.Sweep.SweepStartAngleDegrees, snapshot.Sweep.AttackRadius);
            DrawSweepRay(origin, snapshot.Facing, snapshot.Sweep.SweepEndAngleDegrees, snapshot.Sweep.AttackRadius);
        }

        private static void DrawSweepRay(Vector3 origin, Raid.Gameplay.Space.HorizontalFacing facing, float angleDegrees, float radius)
        {
            // Facing turns the sweep angle into a world direction, and the ray's length is the
            // attack radius.
            EnemyMeleeSweepCalculator.ResolveWorldDirection(facing, angleDegrees, out float x, out float y);
            Vector3 direction = new Vector3(x, y, 0f);
            Vector3 end = origin + direction * radius;
            Gizmos.DrawLine(origin, end);
        }

        /// <summary>
        /// Outlines the same capsule the overlap uses: Length 3 and Thickness 1 give a radius of
        /// 0.5 and caps 1 unit to either side of the center along the angle.
        /// </summary>
        private static void DrawCapsule(EnemyMeleeDamageGeometry geometry)
        {
            Vector3 center = new Vector3(geometry.Center.X, geometry.Center.Y, 0f);
            float angleRadians = geometry.AngleDegrees * Mathf.Deg2Rad;
            Vector3 longAxis = new Vector3(Mathf.Cos(angleRadians), Mathf.Sin(angleRadians), 0f);
            // This axis is perpendicular to the long axis and gives the capsule's two straight
            // edges.
            Vector3 thicknessAxis = new Vector3(-longAxis.y, longAxis.x, 0f);
            float radius = geometry.Thickness * 0.5f;
            // A capsule no longer than its thickness collapses to a single circle, because both
            // caps meet at the center.
            float segmentHalfLength = Mathf.Max(0f, (geometry.Length - geometry.Thickness) * 0.5f);
            Vector3 firstCap = center - longAxis * segmentHalfLength;
            Vector3 secondCap = center + longAxis * segmentHalfLength;

            Gizmos.DrawWireSphere(firstCap, radius);
            Gizmos.DrawWireSphere(secondCap, radius);
            Vector3 thicknessOffset = thicknessAxis * radius;
            Gizmos.DrawLine(firstCap + thicknessOffset, secondCap + thicknessOffset);
            Gizmos.DrawLine(firstCap - thicknessOffset, secondCap - thicknessOffset);
        }
    }
}
