/*
 * Checks rules the runtime keeps around its inputs and pools. A hit on an unknown entity faults
 * the WorldRunner, and the runner then refuses every later step. The input buffer hands each fixed
 * step only the hits submitted before that step was prepared, and nothing after it is closed. A
 * player interception destroys only enemy projectiles marked destructible.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Projectiles;
using Xunit;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Tests.Runtime
{
    [Collection(EngineCollection.Name)]
    public class RuntimeRuleTests
    {
        /// <summary>
        /// Builds a 5-damage hit pushing in +x with a fresh attack id on each call. Only the
        /// source, faction and target vary.
        /// </summary>
        private static CreatureHitObservation Hit(EntityId source, CreatureFaction faction, EntityId target) =>
            new CreatureHitObservation(
                new CreatureAttackPayload(new CreatureAttackId(Guid.NewGuid()), source, faction, 5f, 0f),
                target,
                new CreatureHitDirection2D(1f, 0f));

        [Fact]
        public void RejectedHitFaultsTheRunnerAndItRefusesFurtherSteps()
        {
            var kit = new RuntimeTestKit();
            kit.Runner.Initialize();
            // Entity 999 is not in the world, which holds only the player.
            kit.Runner.RuntimeInputs.SubmitHitObservation(Hit(kit.Player.EntityId, CreatureFaction.Player, new EntityId(999u)));

            // The first step throws with the rejection reason in its message.
            var rejected = Assert.Throws<InvalidOperationException>(() => kit.Runner.FixedTick(RuntimeTestKit.Step));
            // The second step throws again with a different message, so the fault persists and the
            // runner does not resume.
            var refused = Assert.Throws<InvalidOperationException>(() => kit.Runner.FixedTick(RuntimeTestKit.Step));

            Assert.Contains("EntityNotFound", rejected.Message);
            Assert.Contains("аварийно", refused.Message);
        }

        [Fact]
        public void InputBufferHandsEachStepWhatCameBeforeItAndNothingAfterClose()
        {
            // The buffer is tested on its own, without a runner.
            var buffer = new GameplayRuntimeInputBuffer();
            var first = Hit(new EntityId(1u), CreatureFaction.Player, new EntityId(2u));
            var duringStep = Hit(new EntityId(1u), CreatureFaction.Player, new EntityId(3u));

            buffer.SubmitHitObservation(first);
            buffer.PrepareFixedTick();
            // This hit arrives after PrepareFixedTick, so it must wait for the next step rather
            // than join the prepared one.
            buffer.SubmitHitObservation(duringStep);
            Assert.Equal(1, buffer.PreparedHitObservationCount);
            Assert.Equal(first.TargetEntityId, buffer.GetPreparedHitObservationAt(0).TargetEntityId);
            buffer.CompleteFixedTick();
            // The next step gets only the late hit; the first one is not handed over again.
            buffer.PrepareFixedTick();
            Assert.Equal(1, buffer.PreparedHitObservationCount);
            Assert.Equal(duringStep.TargetEntityId, buffer.GetPreparedHitObservationAt(0).TargetEntityId);
            buffer.CompleteFixedTick();

            // Once the buffer is closed, new submissions are dropped, so the next prepare holds no
            // hits.
            buffer.Close();
            buffer.SubmitHitObservation(first);
            buffer.PrepareFixedTick();
            Assert.Equal(0, buffer.PreparedHitObservationCount);
        }

        [Fact]
        public void PlayerInterceptionDestroysOnlyDestructibleEnemyProjectiles()
        {
            var kit = new RuntimeTestKit();
            // Rents the kit's bullet at (2, 0), aimed left. Only the faction and interception
            // capabilities vary, so all three projectiles share position and motion.
            ProjectileRuntime2D Launch(CreatureFaction faction, ProjectileInterceptionCapabilities capabilities) =>
                kit.Projectiles.Rent(kit.Bullet, new ProjectileLaunchData2D(
                    new CreatureAttackPayload(new CreatureAttackId(Guid.NewGuid()), new EntityId(7u), faction, 5f, 0f),
                    new WorldPosition2D(2f, 0f), AimDirection2D.Left, 0.1f, 0.3f, 1f, 5f, 10f, capabilities));
            // This is the only projectile that is both enemy and destructible.
            var destructible = Launch(CreatureFaction.Enemy, ProjectileInterceptionCapabilities.Destructible | ProjectileInterceptionCapabilities.Reflectable);
            // An enemy projectile that is reflectable but not destructible.
            Launch(CreatureFaction.Enemy, ProjectileInterceptionCapabilities.Reflectable);
            // Destructible but of the player's own faction.
            Launch(CreatureFaction.Player, ProjectileInterceptionCapabilities.Destructible);

            int destroyed = kit.Projectiles.DestroyProjectilesIntersectingBox(
                new WorldPosition2D(0f, 0f), new WorldPosition2D(2f, 0f), 2f, 2f, CreatureFaction.Player);

            // Exactly one is destroyed, and it is the first. The other two stay active in the
            // pool.
            Assert.Equal(1, destroyed);
            Assert.False(destructible.IsActive);
            Assert.Equal(2, kit.Projectiles.ActiveCount);
        }
    }
}
