/*
 * Builds summoner enemy entities by giving the base builder a controller made from the stored
 * simulation definition's AI and weapon parts.
 */
using System;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Enemies.Controllers;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Observations;

namespace Raid.Gameplay.Enemies.Summoner
{
    public sealed class SummonerEnemyEntityBuilder : EnemyEntityBuilder
    {
        private readonly EnemySummonerSimulationDefinition _simulationDefinition;

        public SummonerEnemyEntityBuilder(
            EnemyDefinition definition,
            EnemySummonerSimulationDefinition simulationDefinition)
            : base(definition)
        {
            // A null definition fails here at construction rather than later in CreateController.
            _simulationDefinition = simulationDefinition
                ?? throw new ArgumentNullException("simulationDefinition");
        }

        /// <summary>
        /// Each call returns a new controller, so every entity gets its own AI state and weapon
        /// cycle. initialBody is not used, because the controller needs no starting position.
        /// </summary>
        protected override IEnemySimulationController CreateController(EntityId id, BodyObservation initialBody)
        {
            return new SummonerEnemySimulationController(
                id,
                _simulationDefinition.Ai,
                _simulationDefinition.Weapon);
        }
    }
}
