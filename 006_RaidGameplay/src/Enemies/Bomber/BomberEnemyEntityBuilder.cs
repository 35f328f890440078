using System;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Enemies.Controllers;
using Raid.Gameplay.Enemies.Thrower;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Observations;

namespace Raid.Gameplay.Enemies.Bomber
{
    /// <summary>
    /// Bomber throws its bomb like a thrower; the delivery profile drives the controller, while the
    /// explosion and shards are applied by the runtime from the bomber weapon definition.
    /// </summary>
    public sealed class BomberEnemyEntityBuilder : EnemyEntityBuilder
    {
        private readonly EnemyBomberSimulationDefinition _simulationDefinition;

        public BomberEnemyEntityBuilder(
            EnemyDefinition definition,
            EnemyBomberSimulationDefinition simulationDefinition)
            : base(definition)
        {
            _simulationDefinition = simulationDefinition
                ?? throw new ArgumentNullException(nameof(simulationDefinition));
        }

        protected override IEnemySimulationController CreateController(
            EntityId id,
            BodyObservation initialBody)
        {
            return new ThrowerEnemySimulationController(
                id,
                initialBody.Position2D,
                Definition.Movement,
                _simulationDefinition.Ai,
                _simulationDefinition.Weapon.DeliveryDefinition);
        }
    }
}
