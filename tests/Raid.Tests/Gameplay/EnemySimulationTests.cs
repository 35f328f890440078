/*
 * Each test spawns one enemy kind into a GameplayTestKit scene whose player stands at the origin.
 * It then keeps feeding that enemy a view of the player and stepping the world until the enemy's
 * frame reaches the state under test. TickUntil holds that loop. The two weapon helpers build the
 * ranged and thrower weapons the kinds share: the bomber wraps the thrower weapon and the summoner
 * wraps a ranged one. The last test instead fires the player's weapon and turns its attack into a
 * lethal hit submitted straight to the world.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Enemies.Bomber;
using Raid.Gameplay.Enemies.Melee;
using Raid.Gameplay.Enemies.Ranged;
using Raid.Gameplay.Enemies.Summoner;
using Raid.Gameplay.Enemies.Thrower;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Explosions;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Weapons;
using Raid.Gameplay.Weapons.EnemyBomber;
using Raid.Gameplay.Weapons.EnemyMelee;
using Raid.Gameplay.Weapons.EnemyRanged;
using Raid.Gameplay.Weapons.EnemySummoner;
using Raid.Gameplay.Weapons.EnemyThrower;
using Xunit;

namespace Raid.Tests.Gameplay
{
    public class EnemySimulationTests
    {
        /// <summary>
        /// Both spawn points sit on the positive x side of the player at the origin, so the enemy
        /// has to face and aim toward negative x. The melee test relies on 0.6 being within reach,
        /// and the ranged tests rely on 4 being in range.
        /// </summary>
        private static readonly WorldPosition2D NearPlayer = new WorldPosition2D(0.6f, 0f);
        private static readonly WorldPosition2D InRange = new WorldPosition2D(4f, 0f);

        /// <summary>
        /// Only the aim commit timing varies between callers. The magazine test relies on the
        /// second shot from this weapon emptying the magazine.
        /// </summary>
        private static EnemyRangedWeaponDefinition RangedWeapon(RangedAimCommitTiming timing) =>
            new EnemyRangedWeaponDefinition(7f, 0.1f, 0.2f, 2, 0.5f, 10f, 0.3f, 0.1f, 0.3f, 12f, 2f, 4f, 0.2f, timing);

        /// <summary>
        /// The bomber test relies on this weapon's first argument, 7, coming back as the outgoing
        /// damage of the bomber's throw.
        /// </summary>
        private static EnemyThrowerWeaponDefinition ThrowerWeapon() =>
            new EnemyThrowerWeaponDefinition(7f, 0.1f, 0.2f, 1, 0.5f, 10f, 0.1f, 0.3f, 12f, 1f, 2f, 3f, 3f, 4f, 0.2f);

        /// <summary>
        /// Returns the first frame that satisfies done, ticking the enemy at most 200 times with
        /// the same position and arc height each time; at the kit's 0.02 step that is four seconds
        /// of simulated time. A later call carries on from the state the previous call left, which
        /// the magazine test uses to wait for its second shot.
        /// </summary>
        private static CreatureSimulationFrame TickUntil(
            GameplayTestKit kit, EntityId enemyId, WorldPosition2D position, Func<CreatureSimulationFrame, bool> done, float arcHeight = 0f)
        {
            CreatureSimulationFrame frame = default;
            for (int i = 0; i < 200; i++)
            {
                frame = kit.TickEnemy(enemyId, position, arcHeight);
                if (done(frame))
                {
                    return frame;
                }
            }

            // Failing here rather than returning the last frame keeps a test from asserting on a
            // frame that never reached the awaited state.
            throw new Xunit.Sdk.XunitException("Кадр с ожидаемым состоянием не наступил.");
        }

        [Fact]
        public void MeleeEnemyClosesInAndSwingsAtThePlayer()
        {
            var kit = new GameplayTestKit();
            var enemyId = kit.SpawnEnemy(
                new EnemyMeleeSimulationDefinition(
                    EnemyMeleeAiDefinition.Default,
                    new EnemyMeleeWeaponDefinition(9f, 0.1f, 0.1f, 0.2f, EnemyMeleeSweepDefinition.Default, 5f, 30f, 0.2f)),
                NearPlayer);

            // Waits for the active damage window, because the assertions read the attack snapshot
            // of that frame.
            var frame = TickUntil(kit, enemyId, NearPlayer, f => f.EnemyMeleeWeaponFrame.IsDamageActive);

            Assert.Equal(kit.PlayerId, frame.EnemyMeleeWeaponFrame.AttackSnapshot.Attack.IntendedTargetId);
            Assert.Equal(9f, frame.EnemyMeleeWeaponFrame.AttackSnapshot.Attack.OutgoingDamage);
            // The enemy at x 0.6 is to the right of the player at x 0, so turning toward the
            // player means facing left.
            Assert.Equal(Raid.Gameplay.Space.HorizontalFacing.Left, frame.MotionIntent.Facing);
        }

        [Fact]
        public void RangedEnemyFiresItsMagazineThenReloads()
        {
            var kit = new GameplayTestKit();
            var enemyId = kit.SpawnEnemy(
                new EnemyRangedSimulationDefinition(EnemyRangedAiDefinition.Default, RangedWeapon(RangedAimCommitTiming.OnPreparationStart)),
                InRange);

            // The aim points from x 4 toward x 0, so its X component is -1 to three decimal
            // places.
            var frame = TickUntil(kit, enemyId, InRange, f => f.EnemyRangedWeaponFrame.HasShot);
            Assert.Equal(-1f, frame.EnemyRangedWeaponFrame.ShotSnapshot.AimDirection.X, 3);
            Assert.Equal(kit.PlayerId, frame.EnemyRangedWeaponFrame.ShotSnapshot.Attack.IntendedTargetId);
            Assert.True(frame.EnemyRangedWeaponFrame.IsBetweenAttacks);

            // This call starts after the first shot, so the next frame with a shot is the second
            // one. That is the shot the test expects to empty the magazine and start the reload.
            frame = TickUntil(kit, enemyId, InRange, f => f.EnemyRangedWeaponFrame.HasShot);
            Assert.True(frame.EnemyRangedWeaponFrame.IsReloading);
            Assert.Equal(0, frame.EnemyRangedWeaponFrame.AmmoInMagazine);
        }

        [Fact]
        public void ThrowerEnemyThrowsAlongTheObservedArc()
        {
            var kit = new GameplayTestKit();
            var enemyId = kit.SpawnEnemy(new EnemyThrowerSimulationDefinition(EnemyRangedAiDefinition.Default, ThrowerWeapon()), InRange);

            // An arc height above zero makes TickEnemy solve a launch with that peak toward the
            // player and pass it as the trajectory observation; at zero the observation stays
            // None.
            var frame = TickUntil(kit, enemyId, InRange, f => f.EnemyThrowerWeaponFrame.HasShot, arcHeight: 2f);

            Assert.True(frame.EnemyThrowerWeaponFrame.HasTrajectoryObservation);
            // The shot's aim is expected to equal the launch direction of the observed arc
            // exactly.
            Assert.Equal(
                frame.EnemyThrowerWeaponFrame.TrajectoryObservation.LaunchDirection,
                frame.EnemyThrowerWeaponFrame.ShotSnapshot.AimDirection);
        }

        [Fact]
        public void BomberEnemyThrowsItsBombLikeAThrower()
        {
            var kit = new GameplayTestKit();
            var burst = new ExplosiveBurstDefinition(6, 0f, 0.2f, 0.1f, 0.3f, 8f, 1f, 5f, ProjectileInterceptionCapabilities.None);
            var enemyId = kit.SpawnEnemy(
                new EnemyBomberSimulationDefinition(
                    EnemyRangedAiDefinition.Default,
                    new EnemyBomberWeaponDefinition(ThrowerWeapon(), 20f, new ExplosiveAreaHitDefinition(2f), burst)),
                InRange);

            // The bomber is read through the thrower weapon frame, the same frame the thrower test
            // waits on.
            var frame = TickUntil(kit, enemyId, InRange, f => f.EnemyThrowerWeaponFrame.HasShot, arcHeight: 2f);

            Assert.Equal(7f, frame.EnemyThrowerWeaponFrame.ShotSnapshot.Attack.OutgoingDamage);
        }

        [Fact]
        public void SummonerEnemyEngagesAndLaunchesAtThePlayer()
        {
            var kit = new GameplayTestKit();
            var enemyId = kit.SpawnEnemy(
                new EnemySummonerSimulationDefinition(
                    new EnemySummonerAiDefinition(6f, 9f, 0.5f, 1f),
                    new EnemySummonerWeaponDefinition(RangedWeapon(RangedAimCommitTiming.OnFire), 6f, 90f, 45f)),
                InRange);

            var frame = TickUntil(kit, enemyId, InRange, f => f.EnemySummonerFrame.HasShot);

            Assert.True(frame.EnemySummonerFrame.IsEngaged);
            // The frame with the launch also shows the engaged summoner holding still, with a
            // target horizontal speed of zero.
            Assert.Equal(0f, frame.MotionIntent.TargetHorizontalSpeed);
        }

        [Fact]
        public void LethalPlayerHitKnocksBackAndDropsRewards()
        {
            var kit = new GameplayTestKit(GameplayTestKit.BloodRangedWeapon());
            var enemyId = kit.SpawnEnemy(
                new EnemyRangedSimulationDefinition(EnemyRangedAiDefinition.Default, RangedWeapon(RangedAimCommitTiming.OnFire)),
                InRange);
            // The first tick presses primary to start the player's shot. Later ticks release it
            // and wait up to ten steps for the shot to leave.
            var shot = kit.Tick(GameplayTestKit.Press(primary: true));
            for (int i = 0; i < 10 && !shot.PlayerRangedWeaponFrame.HasShot; i++)
            {
                shot = kit.Tick(GameplayTestKit.Press());
            }

            var attack = shot.PlayerRangedWeaponFrame.ShotSnapshot.Attack;
            // The lethal payload keeps the shot's id, source, faction and crystal drop, but sets
            // 150 damage and a knockback of 6. The frame then reports that 6 as the first impact's
            // x impulse.
            var lethal = new CreatureAttackPayload(
                attack.AttackId, attack.SourceEntityId, attack.SourceFaction, 150f, 6f,
                hitStunDuration: 0.25f, bloodCrystalDrop: attack.BloodCrystalDrop);
            // The hit direction (1, 0) points along positive x, which is why the impulse asserted
            // below comes out as +6 on x.
            kit.World.SubmitHitObservation(new CreatureHitObservation(lethal, enemyId, new CreatureHitDirection2D(1f, 0f)));
            // The submitted hit is resolved by the following fixed step, so the assertions read a
            // fresh TickEnemy frame.
            var frame = kit.TickEnemy(enemyId, InRange);

            Assert.True(frame.IsDead);
            Assert.Equal(6f, frame.ImpactFrame.GetAt(0).VelocityImpulse.X);
            Assert.True(frame.MotionIntent.HasVelocityOverride);
            var scene = kit.World.SceneSimulationFrame;
            // The single crystal comes from the drop the payload carried. The base experience of 3
            // is the metaExperienceReward the kit gives every enemy it spawns.
            Assert.Equal(1, scene.BloodCrystalSpawnCount);
            Assert.Equal(3, scene.GetMetaExperienceRewardAt(0).BaseExperience);
        }
    }
}
