using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Enemies.Thrower;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Space;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Enemies.Controllers;

/// <summary>
/// Неизменяемый вход контроллера врага на одном фиксированном шаге: состояние тела, цель,
/// наблюдения и итог creature runtime этого шага. Optional observations are passed as None and
/// reported through the Has* flags.
/// </summary>
public readonly struct EnemySimulationControllerContext
{
    /// <summary>
    /// Body bounds are accepted as EnemyEntity hands them on; the controllers read targeting and
    /// line-of-fire observations instead.
    /// </summary>
    public EnemySimulationControllerContext(
        float fixedDeltaTime,
        EnemyState state,
        EnemyTargetSnapshot target,
        GroundSupportObservation groundSupport,
        bool hasLineOfSight,
        bool hasBodyBoundsObservation,
        BodyBounds2D ownerBounds,
        BodyBounds2D targetBounds,
        EnemyTargetingObservation targetingObservation,
        EnemyTargetingObservation lineOfFireObservation,
        EnemyThrowerTrajectoryObservation throwerTrajectoryObservation,
        CreatureEffectiveStats effectiveStats,
        CreatureLifecyclePhase lifecyclePhase,
        CreatureHitReactionState hitReactionState,
        bool hasVelocityOverride,
        LinearVelocity2D velocityOverride)
    {
        FixedDeltaTime = fixedDeltaTime;
        State = state;
        Target = target;
        GroundSupport = groundSupport;
        HasLineOfSight = hasLineOfSight;
        TargetingObservation = targetingObservation;
        LineOfFireObservation = lineOfFireObservation;
        ThrowerTrajectoryObservation = throwerTrajectoryObservation;
        EffectiveStats = effectiveStats;
        LifecyclePhase = lifecyclePhase;
        HitReactionState = hitReactionState;
        HasVelocityOverride = hasVelocityOverride;
        VelocityOverride = velocityOverride;
    }

    public float FixedDeltaTime { get; }

    public EnemyState State { get; }

    public EnemyTargetSnapshot Target { get; }

    public GroundSupportObservation GroundSupport { get; }

    public bool HasLineOfSight { get; }

    public EnemyTargetingObservation TargetingObservation { get; }

    public EnemyTargetingObservation LineOfFireObservation { get; }

    public EnemyThrowerTrajectoryObservation ThrowerTrajectoryObservation { get; }

    public CreatureEffectiveStats EffectiveStats { get; }

    public CreatureLifecyclePhase LifecyclePhase { get; }

    public CreatureHitReactionState HitReactionState { get; }

    public bool HasVelocityOverride { get; }

    /// <summary>
    /// Meaningful only while HasVelocityOverride is true.
    /// </summary>
    public LinearVelocity2D VelocityOverride { get; }

    public bool HasTargetingObservation => TargetingObservation.IsInitialized;

    public bool HasLineOfFire => LineOfFireObservation.IsInitialized;

    public bool HasThrowerTrajectory => ThrowerTrajectoryObservation.IsInitialized;

    public bool HasHitReaction => HitReactionState.IsActive;
}
