/*
 * Pairs a thrower simulation definition with the builder that consumes it. The definition tags
 * itself with the Thrower kind through its base constructor, and it rejects AI or weapon
 * definitions that are not initialized. The builder keeps that definition and overrides the base
 * controller factory. The override creates a thrower controller from the entity id, the initial
 * position, the enemy definition's movement settings, and the stored AI and weapon definitions.
 */
using System;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Enemies.Controllers;
using Raid.Gameplay.Enemies.Ranged;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Weapons.EnemyThrower;

namespace Raid.Gameplay.Enemies.Thrower;

public sealed class EnemyThrowerSimulationDefinition : EnemySimulationDefinition
{
    public EnemyThrowerSimulationDefinition(
        EnemyRangedAiDefinition ai,
        EnemyThrowerWeaponDefinition weapon)
        : base(EnemySimulationKind.Thrower)
    {
        // Uninitialized AI or weapon definitions throw, so the Ai and Weapon properties always
        // hold initialized values.
        if (!ai.IsInitialized)
        {
            throw new ArgumentException(
                "Thrower AI definition должен быть инициализирован.",
                nameof(ai));
        }

        if (!weapon.IsInitialized)
        {
            throw new ArgumentException(
                "Thrower weapon definition должен быть инициализирован.",
                nameof(weapon));
        }

        Ai = ai;
        Weapon = weapon;
    }

    public EnemyRangedAiDefinition Ai { get; }

    public EnemyThrowerWeaponDefinition Weapon { get; }
}

public sealed class ThrowerEnemyEntityBuilder : EnemyEntityBuilder
{
    private readonly EnemyThrowerSimulationDefinition _simulationDefinition;

    public ThrowerEnemyEntityBuilder(
        EnemyDefinition definition,
        EnemyThrowerSimulationDefinition simulationDefinition)
        : base(definition)
    {
        // A null definition throws here, so CreateController can read it without checks.
        _simulationDefinition = simulationDefinition
            ?? throw new ArgumentNullException(nameof(simulationDefinition));
    }

    /// <summary>
    /// From the initial body, only its position reaches the controller; its velocity and contacts
    /// are not passed.
    /// </summary>
    protected override IEnemySimulationController CreateController(
        EntityId id,
        BodyObservation initialBody)
    {
        return new ThrowerEnemySimulationController(
            id,
            initialBody.Position2D,
            Definition.Movement,
            _simulationDefinition.Ai,
            _simulationDefinition.Weapon);
    }
}
