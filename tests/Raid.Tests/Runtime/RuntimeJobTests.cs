/*
 * Exercises the runtime stack that RuntimeTestKit assembles. Each test builds a fresh kit and
 * initializes its WorldRunner. It then drives the runner with pressed input actions or with hit
 * observations submitted to the runner's input sink. Next it advances the kit's fixed step and
 * checks bodies, pool counts or recorded sounds. The tests share the engine collection, so xUnit
 * runs them one after another, because each kit resets the engine's global state.
 */
using System;
using Raid.Application.Audio;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Raid.Tests.Runtime
{
    [Collection(EngineCollection.Name)]
    public class RuntimeJobTests
    {
        [Fact]
        public void FixedTickMovesThePlayerBodyFromItsInput()
        {
            var kit = new RuntimeTestKit();
            // The kit has already built the player by this point. In the enemy and barrel tests,
            // spawns are likewise made before Initialize.
            kit.Runner.Initialize();

            // A move of (-1, 0) is expected to show up as negative x velocity after a single fixed
            // step.
            InputDriver.Press("Player/Move", new Vector2(-1f, 0f));
            kit.FixedTick();

            Assert.True(kit.Player.Rigidbody.linearVelocity.x < 0f);
        }

        [Fact]
        public void ShotSpawnsAProjectileFromThePoolThatExpiresBackIntoIt()
        {
            var kit = new RuntimeTestKit();
            kit.Runner.Initialize();

            InputDriver.Press("Player/Attack");
            // The loop stops as soon as one projectile is active. It runs at most 20 steps, which
            // is 0.4 s of simulated time at 0.02 s per step.
            for (int i = 0; i < 20 && kit.Projectiles.ActiveCount == 0; i++)
            {
                kit.FixedTick();
            }

            // Exactly one projectile must be active, so holding attack over those steps must not
            // have produced a second.
            Assert.Equal(1, kit.Projectiles.ActiveCount);
            InputDriver.Release("Player/Attack");
            // Only the projectile pool is ticked here, not the runner, so the projectile advances
            // on its own until it expires. The cap is 200 steps, or 4 s of simulated time.
            for (int i = 0; i < 200 && kit.Projectiles.ActiveCount > 0; i++)
            {
                kit.Projectiles.FixedTick(RuntimeTestKit.Step);
            }

            Assert.Equal(0, kit.Projectiles.ActiveCount);
            // Available equals owned only if the expired projectile went back to the pool.
            Assert.Equal(kit.Projectiles.OwnedCount, kit.Projectiles.AvailableCount);
        }

        [Fact]
        public void EnemyRuntimeAppliesItsSimulationFrame()
        {
            var kit = new RuntimeTestKit();
            // The enemy sits at x = 3, to the right of the player, who is instantiated at the
            // origin.
            var enemy = kit.SpawnMeleeEnemy(new Vector3(3f, 0f, 0f));
            kit.Runner.Initialize();

            kit.FixedTick();

            // The enemy to the right of the player turns to face it.
            Assert.True(enemy.Anchors.FacingRoot.localScale.x < 0f);
        }

        [Fact]
        public void KillByABloodShotSpawnsBloodCrystalsFromThePool()
        {
            var kit = new RuntimeTestKit();
            var enemy = kit.SpawnMeleeEnemy(new Vector3(3f, 0f, 0f));
            kit.Runner.Initialize();
            InputDriver.Press("Player/Attack");
            // A default frame has no shot, so the loop runs at least once.
            CreatureSimulationFrame shot = default;
            for (int i = 0; i < 20 && !shot.PlayerRangedWeaponFrame.HasShot; i++)
            {
                kit.FixedTick();
                // The frame is reread after every step, so the loop ends on the step that fired.
                kit.World.TryGetPlayerSimulationFrame(out shot);
            }

            // The hit a projectile would submit, with damage enough to kill.
            var attack = shot.PlayerRangedWeaponFrame.ShotSnapshot.Attack;
            // The 500 damage replaces the shot's own damage. The attack id, source, faction and
            // bloodCrystalDrop are kept, so the kill counts as the blood shot's.
            kit.Runner.RuntimeInputs.SubmitHitObservation(new CreatureHitObservation(
                new CreatureAttackPayload(
                    attack.AttackId, attack.SourceEntityId, attack.SourceFaction, 500f, 0f,
                    bloodCrystalDrop: attack.BloodCrystalDrop),
                enemy.EntityId,
                new CreatureHitDirection2D(1f, 0f)));
            // One step is enough, because the kit's FixedTick applies the scene frame to the
            // crystal pool after the runner has processed the hit.
            kit.FixedTick();

            Assert.Equal(1, kit.BloodCrystals.ActiveCount);
        }

        [Fact]
        public void HitBarrelBurnsItsFuseThenDetonatesWithItsSound()
        {
            var kit = new RuntimeTestKit();
            var barrel = kit.PlaceBarrel(new Vector3(5f, 0f, 0f));
            kit.Runner.Initialize();

            // The hit is 5 damage from the player's faction, pushing in +x.
            kit.Runner.RuntimeInputs.SubmitHitObservation(new CreatureHitObservation(
                new CreatureAttackPayload(new CreatureAttackId(Guid.NewGuid()), kit.Player.EntityId, CreatureFaction.Player, 5f, 0f),
                barrel.EntityId,
                new CreatureHitDirection2D(1f, 0f)));
            int steps = 0;
            // Each iteration ticks the kit and also the barrel's own FixedTick. The number of
            // steps taken until detonation measures the fuse.
            for (; steps < 200 && !barrel.HasDetonationStarted; steps++)
            {
                kit.FixedTick();
                barrel.FixedTick(RuntimeTestKit.Step);
            }

            // The default fuse lasts one second.
            Assert.InRange(steps * RuntimeTestKit.Step, 0.9f, 1.1f);
            // The detonation must be the only cue recorded, with nothing played on the hit or
            // during the fuse.
            Assert.Equal(new[] { AudioCueId.ExplosiveBarrelDetonation }, kit.Sounds.Played);
            // The barrel presentation is ticked with the frame delta until it reports that it has
            // completed.
            Engine.RunUntil(() =>
            {
                barrel.Tick(Time.deltaTime);
                return barrel.IsPresentationCompleted;
            });
        }
    }
}
