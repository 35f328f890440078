/*
 * Turns one frame of simulation results into run statistics: damage the player took from enemies,
 * damage enemies received, and enemies defeated by simulation kind. ApplyCurrentFrame first adds
 * the EntityId of every currently bound enemy to a set that lasts as long as the collector. It
 * then sums the player's impacts whose source is in that set, and then reads each enemy's impact
 * frame. The set only grows, so a hit from an enemy bound in an earlier frame still counts after
 * it leaves the bindings. A missing frame, an uninitialized impact frame or a destroyed runtime
 * throws instead of being skipped.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Statistics;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Runtime;

namespace Raid.Composition.Scene
{
    public sealed class RunCombatStatisticsCollector
    {
        private readonly RunCombatStatisticsState _statistics;
        private readonly SceneWorld _sceneWorld;
        private readonly GameplayRuntimeBindings _runtimeBindings;
        /// <summary>
        /// Holds every enemy id seen in any frame so far; it is never cleared, so the player-damage
        /// filter also accepts sources that are no longer bound.
        /// </summary>
        private readonly HashSet<EntityId> _knownEnemyEntityIds = new HashSet<EntityId>();

        public RunCombatStatisticsCollector(
            RunCombatStatisticsState statistics,
            SceneWorld sceneWorld,
            GameplayRuntimeBindings runtimeBindings)
        {
            _statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
            _sceneWorld = sceneWorld ?? throw new ArgumentNullException(nameof(sceneWorld));
            _runtimeBindings = runtimeBindings
                ?? throw new ArgumentNullException(nameof(runtimeBindings));
        }

        /// <summary>
        /// Enemies are remembered before player damage is summed, so an enemy first bound this
        /// frame already counts as a damage source for the player.
        /// </summary>
        public void ApplyCurrentFrame()
        {
            RememberCurrentEnemies();
            RecordPlayerDamageTaken();

            int enemyCount = _runtimeBindings.EnemyCount;
            for (int index = 0; index < enemyCount; index++)
            {
                EnemyRuntime enemyRuntime = _runtimeBindings.Enemies[index];
                if (enemyRuntime == null)
                {
                    throw new InvalidOperationException(
                        "Runtime bindings содержит уничтоженный Enemy Runtime.");
                }

                RecordEnemyFrame(enemyRuntime);
            }
        }

        private void RememberCurrentEnemies()
        {
            int enemyCount = _runtimeBindings.EnemyCount;
            for (int index = 0; index < enemyCount; index++)
            {
                EnemyRuntime enemyRuntime = _runtimeBindings.Enemies[index];
                if (enemyRuntime == null)
                {
                    throw new InvalidOperationException(
                        "Runtime bindings содержит уничтоженный Enemy Runtime.");
                }

                _knownEnemyEntityIds.Add(enemyRuntime.EntityId);
            }
        }

        private void RecordPlayerDamageTaken()
        {
            if (!_sceneWorld.TryGetPlayerSimulationFrame(out CreatureSimulationFrame playerFrame))
            {
                throw new InvalidOperationException(
                    "SceneWorld не содержит authoritative Player frame.");
            }

            CreatureImpactFrame impactFrame = playerFrame.ImpactFrame;
            if (!impactFrame.IsInitialized)
            {
                throw new InvalidOperationException("Player ImpactFrame не инициализирован.");
            }

            float damageTaken = 0f;
            for (int index = 0; index < impactFrame.Count; index++)
            {
                CreatureImpactEvent impact = impactFrame.GetAt(index);
                // Only positive hits from known enemies count. Example: impacts of 5 from a known
                // enemy, 3 from an unknown source and 0 from a known enemy give damageTaken 5.
                if (impact.AppliedDamage <= 0f
                    || !_knownEnemyEntityIds.Contains(impact.SourceEntityId))
                {
                    continue;
                }

                damageTaken += impact.AppliedDamage;
            }

            // Frames with no qualifying hit make no call to the statistics.
            if (damageTaken > 0f)
            {
                _statistics.RecordDamageTaken(damageTaken);
            }
        }

        private void RecordEnemyFrame(EnemyRuntime enemyRuntime)
        {
            if (!_sceneWorld.TryGetEnemySimulationFrame(
                    enemyRuntime.EntityId,
                    out CreatureSimulationFrame enemyFrame))
            {
                throw new InvalidOperationException(
                    $"SceneWorld не содержит authoritative Enemy frame {enemyRuntime.EntityId}.");
            }

            CreatureImpactFrame impactFrame = enemyFrame.ImpactFrame;
            if (!impactFrame.IsInitialized)
            {
                throw new InvalidOperationException("Enemy ImpactFrame не инициализирован.");
            }

            // Starts from periodic damage and then adds every impact whatever its source, unlike
            // the player path. Example: periodic 2 plus impacts of 4 and 6 records 12 dealt.
            float damageDealt = impactFrame.PeriodicDamage;
            // A death from periodic damage or any impact flagged DidDie sets one flag, so each
            // enemy adds at most one defeat per frame.
            bool enemyDied = impactFrame.DidDieFromPeriodicDamage;
            for (int index = 0; index < impactFrame.Count; index++)
            {
                CreatureImpactEvent impact = impactFrame.GetAt(index);
                damageDealt += impact.AppliedDamage;
                if (impact.DidDie)
                {
                    enemyDied = true;
                }
            }

            if (damageDealt > 0f)
            {
                _statistics.RecordDamageDealt(damageDealt);
            }

            if (!enemyDied)
            {
                return;
            }

            // The controller is needed only for the simulation kind, so a missing controller
            // throws only on a frame where the enemy died.
            EnemyRuntimeController2D runtimeController =
                enemyRuntime.RuntimeController;
            if (runtimeController == null)
            {
                throw new InvalidOperationException(
                    "Enemy Runtime не содержит Runtime Controller.");
            }

            _statistics.RecordEnemyDefeated(runtimeController.SimulationKind);
        }
    }
}
