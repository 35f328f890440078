/*
 * Wraps a shared creature runtime for an enemy and hands movement decisions to an injected
 * simulation controller. Observations pushed in through AcceptObservation are cached in fields. On
 * each fixed tick, those cached observations are passed to the controller together with the
 * runtime's stats, lifecycle, hit reaction and velocity override. A fixed tick first advances the
 * creature runtime using the body's current contacts. It then asks the controller for a motion
 * intent, checks that the intent belongs to this enemy, and stores the applied speed and facing in
 * the immutable EnemyState. FixedTickFrame also turns that intent into a simulation frame through
 * the same controller.
 */
using System;
using Raid.Gameplay.Bodies;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Enemies.Controllers;
using Raid.Gameplay.Motion;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Simulation;
using Raid.Gameplay.Space;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Enemies;

/// <summary>
/// Runtime-обёртка врага вокруг общего состояния существа.
///
/// Класс обеспечивает единый входной контракт и передаёт
/// игровые решения контроллеру симуляции.
/// </summary>
public sealed class EnemyEntity
{
    /// <summary>
    /// Built here with the Enemy faction; effects, impact events, stats, combat state and queued
    /// commands all live in this runtime, and the entity only forwards to it.
    /// </summary>
    private readonly CreatureRuntime _creatureRuntime;
    private readonly IEnemySimulationController _simulationController;
    /// <summary>
    /// Starts as the two-true value and is replaced only by the full observation overload; the
    /// body-only overload keeps whatever was last stored.
    /// </summary>
    private GroundSupportObservation _groundSupportObservation;
    /// <summary>
    /// Meaningful only while _hasBodyBoundsObservation is true; otherwise ClearBoundsObservation
    /// resets both bounds to default.
    /// </summary>
    private BodyBounds2D _ownerBoundsObservation;
    private BodyBounds2D _targetBoundsObservation;
    private bool _hasLineOfSight;
    private bool _hasBodyBoundsObservation;
    private EnemyTargetingObservation _targetingObservation;
    private EnemyTargetingObservation _lineOfFireObservation;
    private Thrower.EnemyThrowerTrajectoryObservation _throwerTrajectoryObservation;
    /// <summary>
    /// Immutable snapshot that is replaced as a whole by WithBody and WithMovement, so State always
    /// returns the last completed replacement.
    /// </summary>
    private EnemyState _state;

    /// <summary>
    /// The starting state has zero requested speed, faces right, and has empty targeting,
    /// line-of-fire, thrower and bounds observations, so a fixed tick before any observation runs
    /// without line of sight or bounds.
    /// </summary>
    internal EnemyEntity(
        EntityId id,
        EnemyDefinition definition,
        BodyObservation initialBody,
        CreatureProgressionModifierSources progressionModifierSources,
        IEnemySimulationController simulationController)
    {
        // Checked explicitly so the exception names this parameter before CreatureRuntime is
        // built.
        if (progressionModifierSources is null)
        {
            throw new ArgumentNullException(nameof(progressionModifierSources));
        }

        _simulationController = simulationController
            ?? throw new ArgumentNullException(nameof(simulationController));
        Definition = definition;
        _creatureRuntime = new CreatureRuntime(
            id,
            CreatureFaction.Enemy,
            definition.Stats,
            progressionModifierSources);
        _state = new EnemyState(
            id,
            CreateBodyState(initialBody),
            0f,
            HorizontalFacing.Right);
        _groundSupportObservation = new GroundSupportObservation(true, true);
        _hasLineOfSight = false;
        _hasBodyBoundsObservation = false;
        _targetingObservation = EnemyTargetingObservation.None;
        _lineOfFireObservation = EnemyTargetingObservation.None;
        _throwerTrajectoryObservation = Thrower.EnemyThrowerTrajectoryObservation.None;
    }

    public EnemyDefinition Definition { get; }

    public EnemyState State => _state;

    /// <summary>
    /// Сторона существа без предположений о его архетипе.
    /// </summary>
    public CreatureFaction Faction => _creatureRuntime.Faction;

    /// <summary>
    /// Эффективные боевые характеристики после нормализации источников.
    /// </summary>
    public CreatureEffectiveStats EffectiveStats => _creatureRuntime.EffectiveStats;

    /// <summary>
    /// Боевое состояние, доступное для последующих расходов и восстановления.
    /// </summary>
    public CreatureCombatState CombatState => _creatureRuntime.CombatState;

    /// <summary>
    /// Нейтральный жизненный цикл существа без смерти или presentation.
    /// </summary>
    public CreatureLifecyclePhase LifecyclePhase => _creatureRuntime.LifecyclePhase;

    /// <summary>
    /// Короткая боевая реакция без раздельных режимов удара и контакта.
    /// </summary>
    public CreatureHitReactionState HitReactionState => _creatureRuntime.HitReactionState;

    /// <summary>
    /// Неизменяемый поток HP-событий, подготовленный общим ядром существа.
    /// </summary>
    public CreatureImpactFrame ImpactFrame => _creatureRuntime.ImpactFrame;

    /// <summary>
    /// Active-внешние источники боевого прогресса без предположений о системах.
    /// </summary>
    public CreatureProgressionModifierSources ProgressionModifierSources =>
        _creatureRuntime.ProgressionModifierSources;

    /// <summary>
    /// Количество остаточных временных эффектов существа.
    /// </summary>
    public int ActiveEffectCount => _creatureRuntime.ActiveEffectCount;

    /// <summary>
    /// Количество HP-событий, доступных на текущей границе среза.
    /// </summary>
    public int ImpactEventCount => _creatureRuntime.ImpactEventCount;

    /// <summary>
    /// Проверяет один остаточный эффект без раскрытия внутреннего хранилища.
    /// </summary>
    public bool ContainsEffect(CreatureEffectId id)
    {
        return _creatureRuntime.ContainsEffect(id);
    }

    /// <summary>
    /// Возвращает неизменяемый снимок остатка по индексу.
    /// </summary>
    public CreatureEffectInstance GetEffectAt(int index)
    {
        return _creatureRuntime.GetEffectAt(index);
    }

    /// <summary>
    /// Возвращает неизменяемый кадр времени HP-события по индексу.
    /// </summary>
    public CreatureImpactEvent GetImpactEventAt(int index)
    {
        return _creatureRuntime.GetImpactEventAt(index);
    }

    /// <summary>
    /// Replaces the body and every cached observation in one call; an uninitialized (default)
    /// observation throws before any field changes.
    /// </summary>
    public void AcceptObservation(EnemyRuntimeObservation observation)
    {
        if (!observation.IsInitialized)
        {
            throw new ArgumentException(
                "Runtime observation должен быть инициализирован.",
                nameof(observation));
        }

        // WithBody keeps the requested speed and facing written by the last fixed tick.
        _state = _state.WithBody(CreateBodyState(observation.Body));
        _groundSupportObservation = observation.GroundSupport;
        _hasLineOfSight = observation.HasLineOfSight;
        _targetingObservation = observation.TargetingObservation;
        _lineOfFireObservation = observation.LineOfFireObservation;
        _throwerTrajectoryObservation = observation.ThrowerTrajectoryObservation;
        // Bounds and their flag travel together; when the observation has none, earlier bounds are
        // cleared rather than kept.
        if (observation.HasBodyBoundsObservation)
        {
            _ownerBoundsObservation = observation.OwnerBounds;
            _targetBoundsObservation = observation.TargetBounds;
            _hasBodyBoundsObservation = true;
        }
        else
        {
            ClearBoundsObservation();
        }
    }

    /// <summary>
    /// Body-only update: line of sight, targeting, line of fire, thrower trajectory and bounds are
    /// all reset to empty, while ground support keeps its previous value.
    /// </summary>
    public void AcceptObservation(BodyObservation body)
    {
        _state = _state.WithBody(CreateBodyState(body));
        _hasLineOfSight = false;
        _targetingObservation = EnemyTargetingObservation.None;
        _lineOfFireObservation = EnemyTargetingObservation.None;
        _throwerTrajectoryObservation = Thrower.EnemyThrowerTrajectoryObservation.None;
        ClearBoundsObservation();
    }

    /// <summary>
    /// Only validates the delta; no state changes on the variable-rate tick.
    /// </summary>
    public void Tick(float deltaTime)
    {
        EnsureDeltaTime(deltaTime, nameof(deltaTime));
    }

    /// <summary>
    /// Runs the fixed step with no target snapshot and returns the intent without building a frame.
    /// </summary>
    public MotionIntent FixedTick(float fixedDeltaTime)
    {
        return FixedTickCore(fixedDeltaTime, EnemyTargetSnapshot.None);
    }

    /// <summary>
    /// Same step as FixedTick but with a target, and the result is wrapped in a frame whose state
    /// already includes the speed and facing applied in this step.
    /// </summary>
    internal CreatureSimulationFrame FixedTickFrame(
        float fixedDeltaTime,
        SimulationStepId simulationStepId,
        EnemyTargetSnapshot target)
    {
        var motionIntent = FixedTickCore(fixedDeltaTime, target);
        return CreateSimulationFrame(simulationStepId, motionIntent);
    }

    /// <summary>
    /// Snapshots the current state and runtime views into a frame context, with the last value left
    /// as default. It can also be called on its own with an intent from elsewhere.
    /// </summary>
    internal CreatureSimulationFrame CreateSimulationFrame(
        SimulationStepId simulationStepId,
        MotionIntent motionIntent)
    {
        var frameContext = new EnemySimulationFrameContext(
            simulationStepId,
            _state,
            _creatureRuntime.LifecyclePhase,
            motionIntent,
            _creatureRuntime.EffectiveStats,
            _creatureRuntime.CombatState,
            _creatureRuntime.HitReactionState,
            _creatureRuntime.ImpactFrame,
            default);

        return _simulationController.CreateSimulationFrame(frameContext);
    }

    internal void PrepareFixedTick()
    {
        _creatureRuntime.PrepareFixedTick();
    }

    internal void EnqueueCreatureCommand(CreatureCommand command)
    {
        _creatureRuntime.Enqueue(command);
    }

    private MotionIntent FixedTickCore(
        float fixedDeltaTime,
        EnemyTargetSnapshot target)
    {
        // Validation comes before any mutation, so a bad delta leaves both the runtime and _state
        // untouched.
        EnsureDeltaTime(fixedDeltaTime, nameof(fixedDeltaTime));

        // The runtime ticks first, so the context below reads post-tick stats, lifecycle, hit
        // reaction and velocity override.
        _creatureRuntime.FixedTick(fixedDeltaTime, _state.Body.Contacts);
        var controllerContext = new EnemySimulationControllerContext(
            fixedDeltaTime,
            _state,
            target,
            _groundSupportObservation,
            _hasLineOfSight,
            _hasBodyBoundsObservation,
            _ownerBoundsObservation,
            _targetBoundsObservation,
            _targetingObservation,
            _lineOfFireObservation,
            _throwerTrajectoryObservation,
            _creatureRuntime.EffectiveStats,
            _creatureRuntime.LifecyclePhase,
            _creatureRuntime.HitReactionState,
            _creatureRuntime.HasVelocityOverride,
            _creatureRuntime.VelocityOverride);
        var motionIntent = _simulationController.FixedTick(controllerContext);
        // An intent for another entity throws; by then the runtime has already ticked, but _state
        // is still unchanged.
        if (motionIntent.EntityId != _state.Id)
        {
            throw new InvalidOperationException(
                "Enemy simulation controller вернул MotionIntent другой сущности.");
        }
        // Stored speed is zeroed unless the creature is Alive with no velocity override and no
        // active hit reaction; for example, an intent speed of 3 during a hit reaction stores 0.
        // The intent's facing is stored in every case.
        var appliedSpeed = _creatureRuntime.LifecyclePhase == CreatureLifecyclePhase.Alive &&
            !_creatureRuntime.HasVelocityOverride &&
            !_creatureRuntime.HitReactionState.IsActive
            ? motionIntent.TargetHorizontalSpeed
            : 0f;
        _state = _state.WithMovement(appliedSpeed, motionIntent.Facing);

        // The caller gets the controller's unmodified intent, so its speed can differ from
        // State.RequestedHorizontalSpeed.
        return motionIntent;
    }

    private void ClearBoundsObservation()
    {
        _ownerBoundsObservation = default;
        _targetBoundsObservation = default;
        _hasBodyBoundsObservation = false;
    }

    /// <summary>
    /// Copies position, velocity and contacts from the observation as they are.
    /// </summary>
    private static BodyState CreateBodyState(BodyObservation observation)
    {
        return new BodyState(
            observation.Position2D,
            observation.LinearVelocity2D,
            observation.Contacts);
    }

    /// <summary>
    /// Zero passes; NaN, either infinity or any negative value such as -0.01 throws.
    /// </summary>
    private static void EnsureDeltaTime(float deltaTime, string parameterName)
    {
        if (float.IsNaN(deltaTime) ||
            float.IsInfinity(deltaTime) ||
            deltaTime < 0f)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                deltaTime,
                "Delta time должен быть конечным и неотрицательным.");
        }
    }
}
