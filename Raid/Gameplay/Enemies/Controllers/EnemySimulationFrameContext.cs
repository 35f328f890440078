/*
 * Carries the outcome of one fixed enemy step as a single immutable value. The constructor assigns
 * each argument to a get-only property, and nothing changes after construction. A controller reads
 * this value and adds its own weapon frame to build the CreatureSimulationFrame for that step.
 */
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Motion;
using Raid.Gameplay.Simulation;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Enemies.Controllers;

/// <summary>
/// Итог шага врага, из которого контроллер собирает CreatureSimulationFrame со своим weapon frame.
/// </summary>
public readonly struct EnemySimulationFrameContext
{
    /// <summary>
    /// No argument is checked here, so the caller is responsible for consistent values;
    /// BodyPlacementRequest may be passed as default when the step places no body.
    /// </summary>
    public EnemySimulationFrameContext(
        SimulationStepId simulationStepId,
        EnemyState state,
        CreatureLifecyclePhase lifecyclePhase,
        MotionIntent motionIntent,
        CreatureEffectiveStats effectiveStats,
        CreatureCombatState combatState,
        CreatureHitReactionState hitReactionState,
        CreatureImpactFrame impactFrame,
        BodyPlacementRequest bodyPlacementRequest)
    {
        SimulationStepId = simulationStepId;
        State = state;
        LifecyclePhase = lifecyclePhase;
        MotionIntent = motionIntent;
        EffectiveStats = effectiveStats;
        CombatState = combatState;
        HitReactionState = hitReactionState;
        ImpactFrame = impactFrame;
        BodyPlacementRequest = bodyPlacementRequest;
    }

    /// <summary>
    /// Ties the outcome to the fixed step that produced it, so the frame built from it belongs to
    /// that step.
    /// </summary>
    public SimulationStepId SimulationStepId { get; }

    public EnemyState State { get; }

    public CreatureLifecyclePhase LifecyclePhase { get; }

    public MotionIntent MotionIntent { get; }

    public CreatureEffectiveStats EffectiveStats { get; }

    public CreatureCombatState CombatState { get; }

    public CreatureHitReactionState HitReactionState { get; }

    public CreatureImpactFrame ImpactFrame { get; }

    /// <summary>
    /// default when the step asks for no body placement.
    /// </summary>
    public BodyPlacementRequest BodyPlacementRequest { get; }
}
