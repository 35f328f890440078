/*
 * Abstract contract for the per-kind enemy controllers that EnemyRuntime drives. SimulationKind is
 * matched against the simulation definition and selects which observation capture runs. Bind
 * receives the owner, inputs and projectile pools, ApplySimulationFrame runs every frame once
 * bound, and ResetForReuse runs on despawn. The two capture methods default to returning false
 * with None.
 */
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Enemies.Thrower;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using UnityEngine;

namespace Raid.Gameplay.Unity.Runtime
{
    public abstract class EnemyRuntimeController2D : MonoBehaviour
    {
        public abstract EnemySimulationKind SimulationKind { get; }

        public abstract bool IsBound { get; }

        public abstract void ValidateConfiguration(EnemyRuntime ownerRuntime);

        public abstract void Bind(
            EnemyRuntime ownerRuntime,
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ProjectilePoolRuntime2D projectiles,
            ExplosiveProjectilePoolRuntime2D explosives,
            HomingProjectilePoolRuntime2D homingProjectiles,
            EnemySimulationDefinition simulationDefinition);

        public abstract void ApplySimulationFrame(
            CreatureSimulationFrame frame);

        public abstract void ResetForReuse();

        /// <summary>
        /// Default for controllers without a line of fire: reports None and false. EnemyRuntime
        /// calls this for Ranged controllers only.
        /// </summary>
        public virtual bool TryCaptureLineOfFire(
            BodyBounds2D targetBounds,
            out global::Raid.Gameplay.Enemies.EnemyTargetingObservation targetingObservation)
        {
            targetingObservation = global::Raid.Gameplay.Enemies.EnemyTargetingObservation.None;
            return false;
        }

        /// <summary>
        /// Default for controllers without a thrown trajectory: reports None and false.
        /// EnemyRuntime calls this for Thrower and Bomber controllers.
        /// </summary>
        public virtual bool TryCaptureThrowerTrajectory(
            global::Raid.Gameplay.Enemies.EnemyTargetingObservation targetingObservation,
            out global::Raid.Gameplay.Enemies.Thrower.EnemyThrowerTrajectoryObservation
                trajectoryObservation)
        {
            trajectoryObservation = global::Raid.Gameplay.Enemies.Thrower.EnemyThrowerTrajectoryObservation.None;
            return false;
        }
    }
}
