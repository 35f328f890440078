using System;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Enemies.Bomber;
using Raid.Gameplay.Enemies.Controllers;
using Raid.Gameplay.Enemies.Melee;
using Raid.Gameplay.Enemies.Ranged;
using Raid.Gameplay.Enemies.Summoner;
using Raid.Gameplay.Enemies.Thrower;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Enemies.Composition;

/// <summary>
/// Собирает врага сцены: общее существо из EnemyDefinition и контроллер симуляции его вида.
/// </summary>
public abstract class EnemyEntityBuilder
{
    protected EnemyEntityBuilder(EnemyDefinition definition)
    {
        Definition = definition;
    }

    protected EnemyDefinition Definition { get; }

    /// <summary>
    /// Выбирает builder по виду simulation definition.
    /// </summary>
    public static EnemyEntityBuilder Create(
        EnemyDefinition definition,
        EnemySimulationDefinition simulationDefinition)
    {
        switch (simulationDefinition)
        {
            case null:
                throw new ArgumentNullException(nameof(simulationDefinition));
            case EnemyMeleeSimulationDefinition melee:
                return new MeleeEnemyEntityBuilder(definition, melee);
            case EnemyRangedSimulationDefinition ranged:
                return new RangedEnemyEntityBuilder(definition, ranged);
            case EnemyThrowerSimulationDefinition thrower:
                return new ThrowerEnemyEntityBuilder(definition, thrower);
            case EnemyBomberSimulationDefinition bomber:
                // Bomber throws its bomb like a thrower; the runtime applies the explosion and
                // shards from the bomber weapon definition.
                return new ThrowerEnemyEntityBuilder(
                    definition,
                    new EnemyThrowerSimulationDefinition(bomber.Ai, bomber.Weapon.DeliveryDefinition));
            case EnemySummonerSimulationDefinition summoner:
                return new SummonerEnemyEntityBuilder(definition, summoner);
            default:
                throw new ArgumentOutOfRangeException(
                    nameof(simulationDefinition),
                    simulationDefinition.SimulationKind,
                    "Тип enemy simulation не поддерживается.");
        }
    }

    /// <summary>
    /// The controller is created for the id the scene has already reserved.
    /// </summary>
    public EnemyEntity Build(
        EntityId id,
        BodyObservation initialBody,
        CreatureProgressionModifierSources progressionModifierSources)
    {
        return new EnemyEntity(
            id,
            Definition,
            initialBody,
            progressionModifierSources,
            CreateController(id, initialBody));
    }

    protected abstract IEnemySimulationController CreateController(
        EntityId id,
        BodyObservation initialBody);
}
