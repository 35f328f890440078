/*
 * Supplies the melee-specific step of enemy construction. The base builder's CreateController
 * receives the new entity's id and first body observation. This override combines those with the
 * enemy definition's movement settings and the stored AI and weapon definitions to create the
 * controller.
 */
using System;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Enemies.Controllers;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Observations;

namespace Raid.Gameplay.Enemies.Melee
{
    /// <summary>
    /// Builds enemies whose controller is a MeleeEnemySimulationController built from the melee
    /// definition.
    /// </summary>
    public sealed class MeleeEnemyEntityBuilder : EnemyEntityBuilder
    {
        private readonly EnemyMeleeSimulationDefinition _simulationDefinition;

        public MeleeEnemyEntityBuilder(
            EnemyDefinition definition,
            EnemyMeleeSimulationDefinition simulationDefinition)
            : base(definition)
        {
            // A null simulation definition fails when the builder is created, instead of surfacing
            // inside CreateController on the first build.
            _simulationDefinition = simulationDefinition
                ?? throw new ArgumentNullException(nameof(simulationDefinition));
        }

        protected override IEnemySimulationController CreateController(
            EntityId id,
            BodyObservation initialBody)
        {
            return new MeleeEnemySimulationController(
                id,
                initialBody.Position2D,
                Definition.Movement,
                _simulationDefinition.Ai,
                _simulationDefinition.Weapon);
        }
    }
}
