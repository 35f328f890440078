/*
 * Builds live ranged enemies on top of the shared enemy builder: it keeps the ranged simulation
 * definition and, when the base asks for a controller, creates a ranged controller from the entity
 * id, initial position, base movement and ranged AI and weapon settings.
 */
using System;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Enemies.Controllers;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Observations;

namespace Raid.Gameplay.Enemies.Ranged;

/// <summary>
/// Тонкий live-builder ranged-врага поверх общей композиции с weapon controller-ом.
/// </summary>
public sealed class RangedEnemyEntityBuilder : EnemyEntityBuilder
{
    /// <summary>
    /// AI and weapon parts were checked as initialized by the definition's constructor.
    /// </summary>
    private readonly EnemyRangedSimulationDefinition _simulationDefinition;

    /// <summary>
    /// Создаёт builder ranged-врага.
    /// </summary>
    public RangedEnemyEntityBuilder(EnemyDefinition definition, EnemyRangedSimulationDefinition simulationDefinition)
        : base(definition)
    {
        _simulationDefinition = simulationDefinition ?? throw new ArgumentNullException(nameof(simulationDefinition));
    }

    /// <inheritdoc />
    protected override IEnemySimulationController CreateController(EntityId id, BodyObservation initialBody)
    {
        // Only the body's 2D position is passed on.
        return new RangedEnemySimulationController(
            id,
            initialBody.Position2D,
            Definition.Movement,
            _simulationDefinition.Ai,
            _simulationDefinition.Weapon);
    }
}
