/*
 * Runs a stationary summoner enemy on each fixed tick. It feeds the owner's position and target
 * into EnemySummonerAi, works out an aim direction, and drives an EnemyRangedWeaponSim whose frame
 * then sets the facing. The controller belongs to one entity and keeps its AI state and weapon
 * cycle between ticks, so every FixedTick must receive that entity's state, and
 * CreateSimulationFrame reports what the latest tick left behind. While the creature is not alive,
 * the weapon cycle and AI state are reset on every tick. The motion intent never asks to move; any
 * velocity comes only from an override supplied by the context.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Enemies.Controllers;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Motion;
using Raid.Gameplay.Space;
using Raid.Gameplay.Weapons.EnemyRanged;
using Raid.Gameplay.Weapons.EnemySummoner;

namespace Raid.Gameplay.Enemies.Summoner
{
    /// <summary>
    /// Deterministic controller for a stationary summoner enemy.
    /// </summary>
    public sealed class SummonerEnemySimulationController : IEnemySimulationController
    {
        /// <summary>
        /// A targeting observation no longer than this, or a target offset whose length is within
        /// it, is too close to give an aim direction.
        /// </summary>
        private const float MinimumAimDistance = 0.000001f;
        /// <summary>
        /// An aim X within this distance of zero, such as a target straight above, keeps the
        /// previous facing instead of flipping on noise.
        /// </summary>
        private const float AimHorizontalDeadZone = 0.0001f;

        private readonly EntityId _ownerId;
        private readonly EnemySummonerAiDefinition _aiDefinition;
        private readonly EnemySummonerWeaponDefinition _weaponDefinition;
        /// <summary>
        /// Each controller owns its weapon cycle; it is reset whenever the creature is not in the
        /// Alive phase.
        /// </summary>
        private readonly IEnemyRangedWeaponCycle _weaponSim;
        /// <summary>
        /// Replaced by the result of each AI tick; CreateSimulationFrame reads it for the
        /// engagement flag and the radius.
        /// </summary>
        private EnemySummonerAiState _aiState;

        public SummonerEnemySimulationController(
            EntityId ownerId,
            EnemySummonerAiDefinition aiDefinition,
            EnemySummonerWeaponDefinition weaponDefinition)
        {
            if (!ownerId.IsInitialized)
            {
                throw new ArgumentException("Идентификатор владельца должен быть инициализирован.", "ownerId");
            }

            if (!aiDefinition.IsInitialized)
            {
                throw new ArgumentException("Summoner AI definition должен быть инициализирован.", "aiDefinition");
            }

            if (!weaponDefinition.IsInitialized)
            {
                throw new ArgumentException("Summoner weapon definition должен быть инициализирован.", "weaponDefinition");
            }

            _ownerId = ownerId;
            _aiDefinition = aiDefinition;
            _weaponDefinition = weaponDefinition;
            // Built from the delivery definition's magazine size and aim commit timing. Per-tick
            // stats are resolved separately in FixedTick.
            _weaponSim = new EnemyRangedWeaponSim(
                weaponDefinition.DeliveryDefinition.MagazineSize,
                weaponDefinition.DeliveryDefinition.AimCommitTiming);
            _aiState = EnemySummonerAi.CreateInitialState(aiDefinition);
        }

        public MotionIntent FixedTick(EnemySimulationControllerContext context)
        {
            // Throws if the context belongs to another entity, since this controller's AI and
            // weapon state belong to one entity.
            EnsureOwner(context.State.Id);

            // Outside the Alive phase nothing is ticked, and the weapon and AI restart from
            // scratch. If the phase returns to Alive, the summoner starts disengaged at its base
            // radius with a fresh weapon cycle.
            if (context.LifecyclePhase != CreatureLifecyclePhase.Alive)
            {
                _weaponSim.Reset();
                _aiState = EnemySummonerAi.CreateInitialState(_aiDefinition);
                return CreateStationaryIntent(context, context.State.Facing);
            }

            // Weapon stats are resolved every tick from the delivery definition and the creature's
            // current effective stats, so stat changes apply on the next tick.
            EnemyRangedWeaponEffectiveStats baseWeaponStats = EnemyRangedWeaponStatsResolver.Resolve(
                _weaponDefinition.DeliveryDefinition,
                context.EffectiveStats);

            // The AI runs before the weapon, so this tick's engagement decides the attack request.
            EnemySummonerAiStep aiStep = EnemySummonerAi.FixedTick(
                _aiDefinition,
                _aiState,
                new EnemySummonerAiContext(
                    context.FixedDeltaTime,
                    context.State.Body.Position2D,
                    context.Target));
            _aiState = aiStep.State;

            AimDirection2D aimDirection;
            bool hasAimDirection = TryResolveAimDirection(context, out aimDirection);
            // This frame is taken before the weapon tick, and only its readiness is used, to gate
            // starting a new attack.
            EnemyRangedWeaponFrame weaponFrame = _weaponSim.CurrentFrame;
            // Starting an attack needs every condition: no hit reaction, a ready weapon, an
            // engaged AI, a target and an aim direction.
            bool canStartAttack = !context.HasHitReaction
                && weaponFrame.IsReady
                && aiStep.AttackRequested
                && context.Target.IsInitialized
                && hasAimDirection;
            // Releasing leaves out the hit-reaction and readiness checks, so those two only block
            // a new start.
            bool canReleaseAttack = aiStep.AttackRequested
                && context.Target.IsInitialized
                && hasAimDirection;

            TickWeapon(
                context,
                baseWeaponStats,
                aimDirection,
                hasAimDirection,
                canStartAttack,
                aiStep.AttackRequested,
                canReleaseAttack);

            // Read after the weapon tick, so an attack or shot that began this tick already turns
            // the summoner.
            EnemyRangedWeaponFrame postFireFrame = _weaponSim.CurrentFrame;
            // The live aim only counts while engaged. Otherwise default is passed, and with no
            // snapshot the current facing is kept.
            HorizontalFacing facing = ResolveFacing(
                postFireFrame,
                aiStep.State.IsEngaged && hasAimDirection
                    ? aimDirection
                    : default(AimDirection2D),
                context.State.Facing);

            return CreateStationaryIntent(context, facing);
        }

        /// <summary>
        /// Reports the weapon frame, the AI's engagement and the aggro radius as the
        /// summoner-specific payload. Aim comes from a weapon snapshot or, if there is none, from
        /// the facing chosen by the last FixedTick's motion intent.
        /// </summary>
        public CreatureSimulationFrame CreateSimulationFrame(EnemySimulationFrameContext context)
        {
            EnemySummonerFrame summonerFrame = new EnemySummonerFrame(
                _weaponSim.CurrentFrame,
                _aiState.IsEngaged,
                _aiState.CurrentAggroRadius);

            return new CreatureSimulationFrame(
                context.SimulationStepId,
                context.State.Id,
                CreatureFaction.Enemy,
                context.LifecyclePhase,
                CreateAimState(context.MotionIntent.Facing),
                context.MotionIntent,
                context.State.Body,
                context.EffectiveStats,
                context.CombatState,
                context.HitReactionState,
                context.ImpactFrame,
                summonerFrame,
                context.BodyPlacementRequest);
        }

        private void TickWeapon(
            EnemySimulationControllerContext context,
            EnemyRangedWeaponEffectiveStats weaponStats,
            AimDirection2D aimDirection,
            bool hasAimDirection,
            bool canStartAttack,
            bool attackRequested,
            bool canReleaseAttack)
        {
            // The weapon gets a target id only when there is both a target and an aim; otherwise
            // it gets the default id.
            EntityId targetEntityId = context.Target.IsInitialized && hasAimDirection
                ? context.Target.EntityId
                : default(EntityId);

            // Shots start from the observation's origin point when it has absolute points, and
            // from the body position otherwise.
            WorldPosition2D originPoint = context.HasTargetingObservation
                && context.TargetingObservation.HasAbsolutePoints
                ? context.TargetingObservation.OriginPoint
                : context.State.Body.Position2D;

            EnemyRangedWeaponTickContext weaponContext = new EnemyRangedWeaponTickContext(
                context.FixedDeltaTime,
                _ownerId,
                originPoint,
                targetEntityId,
                aimDirection,
                canStartAttack,
                attackRequested,
                canReleaseAttack,
                weaponStats);

            _weaponSim.FixedTick(weaponContext);
        }

        /// <summary>
        /// Prefers the targeting observation's deltas, and otherwise falls back to the raw offset
        /// from the body to the target snapshot. Returns false with a default direction when there
        /// is no target or the offset is within MinimumAimDistance.
        /// </summary>
        private static bool TryResolveAimDirection(
            EnemySimulationControllerContext context,
            out AimDirection2D aimDirection)
        {
            if (context.HasTargetingObservation
                && context.TargetingObservation.IsInitialized
                && context.TargetingObservation.HasAbsolutePoints
                && context.TargetingObservation.Distance > MinimumAimDistance)
            {
                aimDirection = new AimDirection2D(
                    context.TargetingObservation.HorizontalDelta,
                    context.TargetingObservation.VerticalDelta);
                return true;
            }

            if (!context.Target.IsInitialized)
            {
                aimDirection = default(AimDirection2D);
                return false;
            }

            float deltaX = context.Target.Position.X - context.State.Body.Position2D.X;
            float deltaY = context.Target.Position.Y - context.State.Body.Position2D.Y;
            double distanceSquared = (double)deltaX * (double)deltaX
                + (double)deltaY * (double)deltaY;
            // Compared as squares in double. An offset of 0.0000005 units squares to 2.5e-13,
            // which is below the 1e-12 threshold, so no direction is produced.
            if (distanceSquared <= (double)MinimumAimDistance * MinimumAimDistance)
            {
                aimDirection = default(AimDirection2D);
                return false;
            }

            aimDirection = new AimDirection2D(deltaX, deltaY);
            return true;
        }

        /// <summary>
        /// An attack snapshot outranks a shot snapshot, as in ResolveFacing; with neither, the aim
        /// follows the fallback facing.
        /// </summary>
        private AimState2D CreateAimState(HorizontalFacing fallbackFacing)
        {
            EnemyRangedWeaponFrame frame = _weaponSim.CurrentFrame;
            if (frame.HasAttackSnapshot)
            {
                AimDirection2D aimDirection = frame.AttackSnapshot.AimDirection;
                return new AimState2D(
                    aimDirection,
                    ResolveAimFacing(aimDirection, fallbackFacing));
            }

            if (frame.HasShot)
            {
                AimDirection2D aimDirection = frame.ShotSnapshot.AimDirection;
                return new AimState2D(
                    aimDirection,
                    ResolveAimFacing(aimDirection, fallbackFacing));
            }

            return AimState2D.FromFacing(fallbackFacing);
        }

        /// <summary>
        /// Asks for no movement. While alive, a missing override is replaced by an explicit zero
        /// velocity, so the body is held in place. When not alive, the intent carries an override
        /// only if the context supplies one.
        /// </summary>
        private MotionIntent CreateStationaryIntent(
            EnemySimulationControllerContext context,
            HorizontalFacing facing)
        {
            var intent = new MotionIntent(_ownerId, 0f, 0f, false, 0f, facing);
            if (context.LifecyclePhase != CreatureLifecyclePhase.Alive)
            {
                return context.HasVelocityOverride
                    ? intent.WithVelocityOverride(context.VelocityOverride, true)
                    : intent;
            }

            return context.HasVelocityOverride
                ? intent.WithVelocityOverride(context.VelocityOverride, true)
                : intent.WithVelocityOverride(new LinearVelocity2D(0f, 0f), true);
        }

        /// <summary>
        /// Priority goes to the attack snapshot, then the shot snapshot, then the live aim. An
        /// uninitialized live direction falls back to the current facing.
        /// </summary>
        private static HorizontalFacing ResolveFacing(
            EnemyRangedWeaponFrame frame,
            AimDirection2D liveDirection,
            HorizontalFacing fallback)
        {
            if (frame.HasAttackSnapshot)
            {
                return ResolveAimFacing(frame.AttackSnapshot.AimDirection, fallback);
            }

            if (frame.HasShot)
            {
                return ResolveAimFacing(frame.ShotSnapshot.AimDirection, fallback);
            }

            if (!liveDirection.IsInitialized)
            {
                return fallback;
            }

            return ResolveAimFacing(liveDirection, fallback);
        }

        /// <summary>
        /// Example: an X of -0.5 faces left, 0.5 faces right, and 0.00005 keeps the fallback
        /// because it lies inside the dead zone.
        /// </summary>
        private static HorizontalFacing ResolveAimFacing(
            AimDirection2D direction,
            HorizontalFacing fallback)
        {
            if (direction.X < -AimHorizontalDeadZone)
            {
                return HorizontalFacing.Left;
            }

            if (direction.X > AimHorizontalDeadZone)
            {
                return HorizontalFacing.Right;
            }

            return fallback;
        }

        private void EnsureOwner(EntityId entityId)
        {
            if (entityId != _ownerId)
            {
                throw new InvalidOperationException("Summoner controller получил состояние другой сущности.");
            }
        }
    }
}
