/*
 * Specializes the ranged enemy controller for a thrower whose attacks depend on a trajectory
 * observation supplied by the context. FixedTick caches that trajectory for the tick and then
 * hands off to the base controller. The overridden hooks judge starting, aiming and releasing only
 * from the cached trajectory, which must lie within the weapon's range and projectile lifetime.
 * CreateSimulationFrame reports the thrower weapon frame and attaches the trajectory while a throw
 * is being prepared or has been shot.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Enemies.Controllers;
using Raid.Gameplay.Enemies.Ranged;
using Raid.Gameplay.Motion;
using Raid.Gameplay.Weapons.EnemyRanged;
using Raid.Gameplay.Weapons.EnemyThrower;

namespace Raid.Gameplay.Enemies.Thrower
{
    /// <summary>
    /// Deterministic runtime simulation of a thrower enemy.
    /// </summary>
    public sealed class ThrowerEnemySimulationController : RangedEnemySimulationController
    {
        /// <summary>
        /// The same instance the base controller receives, kept with its thrower type so
        /// CreateSimulationFrame can read an EnemyThrowerWeaponFrame.
        /// </summary>
        private readonly EnemyThrowerWeaponSim _weaponSim;
        /// <summary>
        /// Refreshed at the start of each FixedTick, and set to None when the context has no
        /// trajectory.
        /// </summary>
        private EnemyThrowerTrajectoryObservation _currentTrajectoryObservation;

        /// <summary>
        /// Creates the weapon sim first, which also checks that the definition is initialized
        /// before its RangedDefinition is read for the base constructor.
        /// </summary>
        public ThrowerEnemySimulationController(
            EntityId ownerId,
            WorldPosition2D initialPosition,
            CreatureMovementDefinition movementDefinition,
            EnemyRangedAiDefinition aiDefinition,
            EnemyThrowerWeaponDefinition weaponDefinition)
            : this(
                ownerId,
                initialPosition,
                movementDefinition,
                aiDefinition,
                weaponDefinition,
                CreateWeaponSim(weaponDefinition))
        {
        }

        /// <summary>
        /// Lets one weapon sim instance reach both the base constructor and _weaponSim.
        /// </summary>
        private ThrowerEnemySimulationController(
            EntityId ownerId,
            WorldPosition2D initialPosition,
            CreatureMovementDefinition movementDefinition,
            EnemyRangedAiDefinition aiDefinition,
            EnemyThrowerWeaponDefinition weaponDefinition,
            EnemyThrowerWeaponSim weaponSim)
            : base(ownerId, initialPosition, movementDefinition, aiDefinition, weaponDefinition.RangedDefinition, weaponSim)
        {
            _weaponSim = weaponSim;
            _currentTrajectoryObservation = EnemyThrowerTrajectoryObservation.None;
        }

        /// <summary>
        /// Always true for this subclass, overriding the base answer on whether the target can be
        /// tracked without line of sight.
        /// </summary>
        protected override bool CanTrackTargetWithoutLineOfSight
        {
            get
            {
                return true;
            }
        }

        public override MotionIntent FixedTick(EnemySimulationControllerContext context)
        {
            // Must be stored before base.FixedTick runs, because the hooks below read this field
            // rather than their arguments.
            _currentTrajectoryObservation = context.HasThrowerTrajectory
                ? context.ThrowerTrajectoryObservation
                : EnemyThrowerTrajectoryObservation.None;

            return base.FixedTick(context);
        }

        public override CreatureSimulationFrame CreateSimulationFrame(EnemySimulationFrameContext context)
        {
            EnemyThrowerWeaponFrame weaponFrame = _weaponSim.CurrentFrame;
            // The trajectory is attached only while preparing or after a shot, and only when one
            // exists, so other frames carry none.
            if ((weaponFrame.IsPreparing || weaponFrame.HasShot) && _currentTrajectoryObservation.IsInitialized)
            {
                weaponFrame = weaponFrame.WithTrajectoryObservation(_currentTrajectoryObservation);
            }

            return new CreatureSimulationFrame(
                context.SimulationStepId,
                context.State.Id,
                CreatureFaction.Enemy,
                context.LifecyclePhase,
                CreateAimState(context.State.Facing),
                context.MotionIntent,
                context.State.Body,
                context.EffectiveStats,
                context.CombatState,
                context.HitReactionState,
                context.ImpactFrame,
                weaponFrame,
                context.BodyPlacementRequest);
        }

        /// <summary>
        /// Ignores lineOfFireObservation: a ready weapon, a target and a usable trajectory are
        /// enough.
        /// </summary>
        protected override bool CanStartAttack(
            EnemySimulationControllerContext context,
            EnemyTargetingObservation lineOfFireObservation,
            EnemyRangedWeaponFrame weaponFrame,
            EnemyRangedWeaponEffectiveStats weaponStats)
        {
            return weaponFrame.IsReady
                && HasUsableTrajectory(context, weaponStats);
        }

        /// <summary>
        /// Aims along the cached launch direction and ignores both observation arguments; with no
        /// usable trajectory there is no aim.
        /// </summary>
        protected override bool TryResolveWeaponAimDirection(
            EnemyTargetingObservation targetingObservation,
            EnemyTargetingObservation lineOfFireObservation,
            EnemyRangedWeaponEffectiveStats weaponStats,
            out AimDirection2D aimDirection)
        {
            if (!HasUsableTrajectory(_currentTrajectoryObservation, weaponStats))
            {
                aimDirection = default(AimDirection2D);
                return false;
            }

            aimDirection = _currentTrajectoryObservation.LaunchDirection;
            return true;
        }

        /// <summary>
        /// Release needs the same target and trajectory check as starting an attack, but not weapon
        /// readiness.
        /// </summary>
        protected override bool CanReleaseWeaponAttack(
            EnemySimulationControllerContext context,
            EnemyRangedWeaponEffectiveStats weaponStats)
        {
            return HasUsableTrajectory(context, weaponStats);
        }

        private bool HasUsableTrajectory(
            EnemySimulationControllerContext context,
            EnemyRangedWeaponEffectiveStats weaponStats)
        {
            return context.Target.IsInitialized && HasUsableTrajectory(_currentTrajectoryObservation, weaponStats);
        }

        /// <summary>
        /// Both limits are inclusive. Example: with MaxDistance 10 and ProjectileLifetime 2, a
        /// trajectory at distance 9 with flight time 2.5 is rejected on flight time alone.
        /// </summary>
        private static bool HasUsableTrajectory(
            EnemyThrowerTrajectoryObservation trajectoryObservation,
            EnemyRangedWeaponEffectiveStats weaponStats)
        {
            if (!trajectoryObservation.IsInitialized)
            {
                return false;
            }

            EnemyTargetingObservation targetingObservation = trajectoryObservation.TargetingObservation;
            return targetingObservation.IsInitialized
                && targetingObservation.HasAbsolutePoints
                && targetingObservation.Distance <= weaponStats.MaxDistance
                && trajectoryObservation.FlightTime <= weaponStats.ProjectileLifetime;
        }

        /// <summary>
        /// Throws for an uninitialized definition; otherwise the sim is sized by the definition's
        /// magazine.
        /// </summary>
        private static EnemyThrowerWeaponSim CreateWeaponSim(EnemyThrowerWeaponDefinition weaponDefinition)
        {
            if (!weaponDefinition.IsInitialized)
            {
                throw new ArgumentException("Thrower weapon definition должен быть инициализирован.", "weaponDefinition");
            }

            return new EnemyThrowerWeaponSim(weaponDefinition.MagazineSize);
        }
    }
}
