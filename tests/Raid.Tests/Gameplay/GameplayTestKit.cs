using System;
using System.Collections.Generic;
using System.Linq;
using Raid.Core.Space;
using Raid.Gameplay.Bodies;
using Raid.Gameplay.BloodCrystals;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Enemies;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Enemies.Thrower;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Player;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Space;
using Raid.Gameplay.Stats;
using Raid.Gameplay.Weapons;
using Raid.Gameplay.Weapons.PlayerRanged;

namespace Raid.Tests.Gameplay
{
    /// <summary>
    /// Scripted input source: every read returns the command set by the test.
    /// </summary>
    internal sealed class ScriptedInput : IPlayerInputSource
    {
        public PlayerInputCommand Command { get; set; }

        public PlayerInputCommand Read() => Command;
    }

    /// <summary>
    /// Builds a scene with a player and drives it the way WorldRunner does: observe bodies, submit
    /// hits, FixedTick, read frames.
    /// </summary>
    internal sealed class GameplayTestKit
    {
        public const float Step = 0.02f;

        public static readonly CreatureEffectDefinition BloodEffect = new CreatureEffectDefinition(
            new CreatureEffectId(new Guid("0b5e1b8e-3f0e-4c55-9c3a-1f2e3d4c5b6a")),
            60f,
            CreatureEffectStackingPolicy.AddStacksAndRefresh,
            100);

        public GameplayTestKit(PlayerRangedWeaponDefinition? rangedWeapon = null, WorldPosition2D? playerPosition = null)
        {
            PlayerPosition = playerPosition ?? new WorldPosition2D(0f, 0f);
            PlayerId = World.CreatePlayer(Player(rangedWeapon ?? PlayerRangedWeaponDefinition.Default), Grounded(PlayerPosition), Input);
        }

        public SceneWorld World { get; } = new SceneWorld();
        public ScriptedInput Input { get; } = new ScriptedInput();
        public EntityId PlayerId { get; }
        public WorldPosition2D PlayerPosition { get; }

        /// <summary>
        /// The player and the enemy the kits put in their scenes.
        /// </summary>
        public static PlayerDefinition Player(PlayerRangedWeaponDefinition rangedWeapon) =>
            new PlayerDefinition(new CreatureMovementDefinition(8f, 60f, 60f, 30f, 30f, 12f), CreatureStatsDefinition.PlayerDefault, rangedWeapon);

        public static EnemyDefinition Enemy() =>
            new EnemyDefinition(
                new CreatureMovementDefinition(4f, 40f, 40f, 20f, 20f, 10f),
                CreatureStatsDefinition.EnemyDefault,
                EnemyContactAttackDefinition.Default,
                metaExperienceReward: 3);

        public static BodyObservation Grounded(WorldPosition2D position) =>
            new BodyObservation(position, new LinearVelocity2D(0f, 0f), new BodyContacts2D(true, false, false, false));

        /// <summary>
        /// A ranged weapon that pays health per shot and grants Blood from its crystals.
        /// </summary>
        public static PlayerRangedWeaponDefinition BloodRangedWeapon(float healthCost = 0f) =>
            new PlayerRangedWeaponDefinition(
                10f, healthCost, 1f, 0.1f, 0.4f, 8f, 0.35f, 0.15f, 1f, 10f, 1.5f, 6f, 0.25f,
                RangedAimCommitTiming.OnFire,
                new BloodCrystalProfileDefinition(
                    new BloodCrystalTypeId("blood"), 5f, 10f, 0f, 1f, 2f, 3f, 0.5f,
                    0.2f, 10f, 100f, 20f, 0f, 0f, 5f, 0.2f,
                    new BloodCrystalEffectGrantDefinition(BloodEffect, 1)));

        public static PlayerInputCommand Press(bool primary = false, bool laser = false, float moveX = 0f, bool jump = false, bool dash = false) =>
            new PlayerInputCommand(moveX, 0f, jump, jump, dash, primary, primary, false, laser, laser, false);

        /// <summary>
        /// One fixed step with the player standing where the kit put it.
        /// </summary>
        public CreatureSimulationFrame Tick(PlayerInputCommand command)
        {
            Input.Command = command;
            World.AcceptPlayerObservation(PlayerId, Grounded(PlayerPosition));
            World.FixedTick(Step);
            World.TryGetPlayerSimulationFrame(out var frame);
            return frame;
        }

        /// <summary>
        /// Spawns an enemy of the given kind through the builder the spawner uses.
        /// </summary>
        public EntityId SpawnEnemy(EnemySimulationDefinition simulation, WorldPosition2D position)
        {
            return World.CreateEnemy(EnemyEntityBuilder.Create(Enemy(), simulation), Grounded(position));
        }

        /// <summary>
        /// Feeds the enemy what its probes would see of the player (sight, line of fire, arc) and
        /// runs one fixed step.
        /// </summary>
        public CreatureSimulationFrame TickEnemy(EntityId enemyId, WorldPosition2D enemyPosition, float arcHeight = 0f)
        {
            var targeting = new EnemyTargetingObservation(enemyPosition, PlayerPosition);
            var trajectory = EnemyThrowerTrajectoryObservation.None;
            if (arcHeight > 0f && ProjectileBallistics2D.TrySolveLaunchWithArcHeight(
                    enemyPosition, PlayerPosition, 12f, arcHeight, out var solution))
            {
                trajectory = new EnemyThrowerTrajectoryObservation(targeting, solution, arcHeight);
            }

            World.AcceptEnemyObservation(enemyId, new EnemyRuntimeObservation(
                Grounded(enemyPosition),
                new BodyBounds2D(enemyPosition, 1f, 1f),
                new BodyBounds2D(PlayerPosition, 1f, 1f),
                new GroundSupportObservation(true, true),
                true,
                targeting,
                targeting,
                trajectory));
            Tick(Input.Command);
            World.TryGetEnemySimulationFrame(enemyId, out var frame);
            return frame;
        }

        public int BloodStacks()
        {
            var effects = new List<CreatureEffectInstanceSnapshot>();
            World.TryFillPlayerActiveEffectSnapshotBuffer(effects);
            return effects.Where(effect => effect.EffectId == BloodEffect.Id).Sum(effect => effect.StackCount);
        }
    }
}
