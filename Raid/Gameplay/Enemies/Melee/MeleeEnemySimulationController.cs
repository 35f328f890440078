/*
 * Drives one ground melee enemy each fixed step by combining the melee AI, a weapon simulation it
 * owns and the ground movement calculator. After checking the entity id, FixedTick takes one of
 * three paths. A creature that is not alive resets the weapon and brakes. During a hit reaction
 * the weapon advances but cannot start or request an attack. Otherwise the AI chooses movement,
 * facing and the attack request, then the weapon ticks and ground movement is calculated. The AI
 * state and weapon simulation persist between ticks and belong to one entity, and
 * CreateSimulationFrame reports the weapon frame left by the latest FixedTick.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Enemies.Controllers;
using Raid.Gameplay.Enemies.Movement;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Motion;
using Raid.Gameplay.Space;
using Raid.Gameplay.Weapons.EnemyMelee;

namespace Raid.Gameplay.Enemies.Melee
{
    /// <summary>
    /// Контроллер наземного врага ближнего боя: melee AI выбирает движение и момент атаки,
    /// оружие ведёт взмах, а тело держит направление взмаха до его конца.
    /// </summary>
    public sealed class MeleeEnemySimulationController : IEnemySimulationController
    {
        private readonly EntityId _ownerId;
        private readonly CreatureMovementDefinition _movementDefinition;
        private readonly EnemyMeleeAiDefinition _aiDefinition;
        private readonly EnemyMeleeWeaponDefinition _weaponDefinition;
        /// <summary>
        /// Owned by this controller; its current frame and committed facing carry swing progress
        /// from one tick to the next.
        /// </summary>
        private readonly EnemyMeleeWeaponSim _weaponSim = new EnemyMeleeWeaponSim();
        /// <summary>
        /// Replaced only by an AI step, so it is left untouched while the creature is dead or
        /// reacting to a hit, and the AI resumes from that state.
        /// </summary>
        private EnemyMeleeAiState _aiState;

        public MeleeEnemySimulationController(
            EntityId ownerId,
            WorldPosition2D initialPosition,
            CreatureMovementDefinition movementDefinition,
            EnemyMeleeAiDefinition aiDefinition,
            EnemyMeleeWeaponDefinition weaponDefinition)
        {
            if (!ownerId.IsInitialized)
                throw new ArgumentException("Идентификатор владельца должен быть инициализирован.", nameof(ownerId));
            if (!movementDefinition.IsInitialized)
                throw new ArgumentException("Movement definition должен быть инициализирован.", nameof(movementDefinition));
            if (!weaponDefinition.IsInitialized)
                throw new ArgumentException("Weapon definition должен быть инициализирован.", nameof(weaponDefinition));

            _ownerId = ownerId;
            _movementDefinition = movementDefinition;
            _aiDefinition = aiDefinition;
            _weaponDefinition = weaponDefinition;
            // The AI checks its own definition and seeds patrol randomness from the owner id.
            _aiState = EnemyMeleeAi.CreateInitialState(aiDefinition, initialPosition, ownerId.Value);
        }

        public MotionIntent FixedTick(EnemySimulationControllerContext context)
        {
            // The AI and weapon state here belong to one entity, so a context for any other id is
            // treated as an error rather than simulated.
            if (context.State.Id != _ownerId)
            {
                throw new InvalidOperationException(
                    "Melee enemy controller получил состояние другой сущности.");
            }

            // A creature that is not alive drops its swing and gets no AI decision.
            if (context.LifecyclePhase != CreatureLifecyclePhase.Alive)
            {
                _weaponSim.Reset();
                // Facing comes straight from the state, because after Reset there is no committed
                // swing for ResolveFacing to honour.
                return CreateUncontrolledMotionIntent(context, context.State.Facing);
            }

            // Resolved on every tick from the current effective stats, so stat changes alter the
            // attack radius and sweep at once.
            EnemyMeleeWeaponEffectiveStats stats =
                EnemyMeleeWeaponStatsResolver.Resolve(_weaponDefinition, context.EffectiveStats);
            // None is passed when the context has no observation, so the AI, the reach check and
            // the weapon always receive a value.
            EnemyTargetingObservation targetingObservation = context.HasTargetingObservation
                ? context.TargetingObservation
                : EnemyTargetingObservation.None;

            // During a hit reaction the AI pauses and a swing already under way plays out.
            if (context.HasHitReaction)
            {
                // Passing false for both start and request lets an ongoing swing advance, but no
                // new swing can begin during the reaction.
                TickWeapon(context, targetingObservation, context.State.Facing, false, false, stats);
                // ResolveFacing keeps the body turned toward a committed swing while the AI is
                // paused.
                return CreateUncontrolledMotionIntent(context, ResolveFacing(context.State.Facing));
            }

            bool isWeaponReady = _weaponSim.CurrentFrame.IsReady;
            // The attack radius comes from the resolved stats and the preferred distance percent
            // from the AI definition, so the AI positions itself relative to the current reach.
            EnemyMeleeAiStep aiStep = EnemyMeleeAi.FixedTick(
                _aiDefinition,
                _aiState,
                new EnemyMeleeAiContext(
                    context.FixedDeltaTime,
                    context.State.Body.Position2D,
                    context.State.Body.Contacts.IsGrounded,
                    context.State.Body.LinearVelocity2D.X,
                    context.State.Facing,
                    context.Target,
                    context.HasLineOfSight,
                    targetingObservation,
                    stats.AttackRadius,
                    _aiDefinition.PreferredDistancePercent));
            // Stored immediately so the next tick continues from this step's state.
            _aiState = aiStep.State;

            // The reach test and the swing direction use the AI's chosen facing, not the body's
            // current facing.
            HorizontalFacing aiFacing = aiStep.ControlIntent.Facing;
            // The readiness is read before the tick, so one step cannot both end and start a swing.
            bool canStartAttack = isWeaponReady
                && context.Target.IsInitialized
                && EnemyMeleeSweepCalculator.CanReachTarget(targetingObservation, aiFacing, stats.Sweep);
            // canStartAttack says whether a swing may begin now, and AttackRequested says whether
            // the AI wants one; the weapon simulation receives both separately.
            TickWeapon(
                context,
                targetingObservation,
                aiFacing,
                canStartAttack,
                aiStep.ControlIntent.AttackRequested,
                stats);

            // Both the weapon's current movement multiplier and the stat speed multiplier are
            // passed in. ResolveFacing gives a committed swing's direction priority over the AI's
            // choice.
            return EnemyGroundMovementCalculator.Calculate(
                context.State,
                _movementDefinition,
                aiStep.ControlIntent.MoveX,
                ResolveFacing(aiFacing),
                context.GroundSupport,
                _weaponSim.CurrentMovementMultiplier,
                context.EffectiveStats.MovementSpeedMultiplier);
        }

        public CreatureSimulationFrame CreateSimulationFrame(EnemySimulationFrameContext context)
        {
            // Aim is built only from the motion intent's facing, and the weapon frame is the one
            // produced by the latest FixedTick.
            return new CreatureSimulationFrame(
                context.SimulationStepId,
                context.State.Id,
                CreatureFaction.Enemy,
                context.LifecyclePhase,
                AimState2D.FromFacing(context.MotionIntent.Facing),
                context.MotionIntent,
                context.State.Body,
                context.EffectiveStats,
                context.CombatState,
                context.HitReactionState,
                context.ImpactFrame,
                _weaponSim.CurrentFrame,
                context.BodyPlacementRequest);
        }

        private void TickWeapon(
            EnemySimulationControllerContext context,
            EnemyTargetingObservation targetingObservation,
            HorizontalFacing facing,
            bool canStartAttack,
            bool attackRequested,
            EnemyMeleeWeaponEffectiveStats stats)
        {
            // The swing starts from the observed origin point when one is known.
            WorldPosition2D attackOrigin = targetingObservation.IsInitialized && targetingObservation.HasAbsolutePoints
                ? targetingObservation.OriginPoint
                : context.State.Body.Position2D;
            // When the context has no initialized target, default is passed as the target id.
            _weaponSim.FixedTick(
                context.FixedDeltaTime,
                _ownerId,
                context.Target.IsInitialized ? context.Target.EntityId : default,
                attackOrigin,
                facing,
                canStartAttack,
                attackRequested,
                stats);
        }

        /// <summary>
        /// A committed swing keeps the body turned its way.
        /// </summary>
        private HorizontalFacing ResolveFacing(HorizontalFacing fallback)
        {
            return _weaponSim.TryGetCommittedFacing(out HorizontalFacing facing) ? facing : fallback;
        }

        /// <summary>
        /// During a hit reaction the body keeps its horizontal speed; otherwise it brakes to a stop.
        /// </summary>
        private MotionIntent CreateUncontrolledMotionIntent(
            EnemySimulationControllerContext context,
            HorizontalFacing facing)
        {
            // Example: during a hit reaction with velocity X 3, the intent keeps 3 with
            // acceleration 0; otherwise it targets speed 0 at the movement definition's ground
            // acceleration.
            var intent = new MotionIntent(
                _ownerId,
                context.HasHitReaction ? context.State.Body.LinearVelocity2D.X : 0f,
                context.HasHitReaction ? 0f : _movementDefinition.GroundAcceleration,
                false,
                0f,
                facing);
            // The second argument is true only while the hit reaction is active and has a
            // trajectory.
            return context.HasVelocityOverride
                ? intent.WithVelocityOverride(
                    context.VelocityOverride,
                    context.HitReactionState.IsActive && context.HitReactionState.HasTrajectory)
                : intent;
        }
    }
}
