/*
 * Each test builds a fresh kit scene, presses one input through Tick and reads the player's frame.
 * Some tests keep ticking with released input to follow a phase until it ends. The expected
 * numbers come from the kit's player movement definition, whose first value 8 sets run speed and
 * last value 12 the jump speed, and from the Blood ranged weapon the kit can equip.
 */
using Raid.Gameplay.Space;
using Raid.Gameplay.Weapons.PlayerLaser;
using Xunit;

namespace Raid.Tests.Gameplay
{
    public class PlayerSimulationTests
    {
        [Fact]
        public void MoveInputTurnsIntoTargetSpeedAndFacing()
        {
            var kit = new GameplayTestKit();

            var frame = kit.Tick(GameplayTestKit.Press(moveX: -1f));

            // A move input of -1 times the movement speed of 8 gives -8, and the negative input
            // turns the facing left.
            Assert.Equal(-8f, frame.MotionIntent.TargetHorizontalSpeed);
            Assert.Equal(HorizontalFacing.Left, frame.MotionIntent.Facing);
        }

        [Fact]
        public void GroundedJumpPressRequestsJumpAtDefinitionSpeed()
        {
            var kit = new GameplayTestKit();

            var frame = kit.Tick(GameplayTestKit.Press(jump: true));

            Assert.True(frame.MotionIntent.JumpRequested);
            Assert.Equal(12f, frame.MotionIntent.JumpSpeed);
        }

        [Fact]
        public void DashPressStartsDashAtDashSpeedAndThenCoolsDown()
        {
            var kit = new GameplayTestKit();

            var frame = kit.Tick(GameplayTestKit.Press(moveX: 1f, dash: true));

            Assert.True(frame.MotionIntent.IsDashActive);
            // During the dash the target speed is expected to exceed the normal run speed of 8.
            Assert.True(frame.MotionIntent.TargetHorizontalSpeed > 8f);
            // The loop allows up to 30 steps, 0.6 seconds, for the dash to end. The press right
            // after it checks that the dash cannot restart while cooling down.
            for (int i = 0; i < 30 && frame.MotionIntent.IsDashActive; i++)
            {
                frame = kit.Tick(GameplayTestKit.Press());
            }

            Assert.False(frame.MotionIntent.IsDashActive);
            Assert.False(kit.Tick(GameplayTestKit.Press(dash: true)).MotionIntent.IsDashActive);
        }

        [Fact]
        public void RangedShotPaysHealthOnCommitFiresAfterPreparationAndStartsRecovery()
        {
            var kit = new GameplayTestKit(GameplayTestKit.BloodRangedWeapon(healthCost: 10f));

            var frame = kit.Tick(GameplayTestKit.Press(primary: true));
            Assert.True(frame.PlayerRangedWeaponFrame.HasCommittedAttack);
            // The health cost of 10 is paid on the commit frame, taking health from 100 to 90
            // before the shot exists.
            Assert.Equal(90f, frame.CombatState.CurrentHealth);

            for (int i = 0; i < 10 && !frame.PlayerRangedWeaponFrame.HasShot; i++)
            {
                frame = kit.Tick(GameplayTestKit.Press());
            }

            var shot = frame.PlayerRangedWeaponFrame.ShotSnapshot;
            Assert.True(shot.IsInitialized);
            Assert.Equal(kit.PlayerId, shot.Attack.SourceEntityId);
            Assert.True(shot.Attack.HasBloodCrystalDrop);
            Assert.True(frame.PlayerCombatFrame.WeaponRecovery.IsActive);
            // Weapon recovery keeps a new commit from happening even with primary pressed again.
            Assert.False(kit.Tick(GameplayTestKit.Press(primary: true)).PlayerRangedWeaponFrame.HasCommittedAttack);
        }

        [Fact]
        public void LaserBeamSlowsTimeAndPaysBloodBeforeHealth()
        {
            var kit = new GameplayTestKit(GameplayTestKit.BloodRangedWeapon());
            // The five Blood stacks are queued as a command. The empty tick that follows puts them
            // in place before the laser is pressed.
            kit.World.EnqueueCreatureCommand(
                kit.PlayerId,
                Raid.Gameplay.Creatures.CreatureCommand.ApplyEffect(GameplayTestKit.BloodEffect, 5));
            kit.Tick(GameplayTestKit.Press());

            var frame = kit.Tick(GameplayTestKit.Press(laser: true));
            Assert.Equal(PlayerLaserWeaponPhase.Preparing, frame.PlayerLaserWeaponFrame.Phase);
            Assert.True(frame.PlayerLaserWeaponFrame.BlocksMobility);
            // While the laser is preparing, gameplay time runs at 0.4 of normal speed.
            Assert.Equal(0.4f, frame.PlayerLaserWeaponFrame.GameplayTimeScaleMultiplier);
            for (int i = 0; i < 30 && !frame.PlayerLaserWeaponFrame.HasDamageTick; i++)
            {
                frame = kit.Tick(GameplayTestKit.Press(laser: true));
            }

            Assert.True(frame.PlayerLaserWeaponFrame.IsBeamActive);
            Assert.Equal(50f, frame.PlayerLaserWeaponFrame.DamageTick.Attack.OutgoingDamage);
            Assert.Equal(10f, frame.PlayerLaserWeaponFrame.Geometry.Length);
            // The start and the first tick each take one Blood stack, which covers their full cost.
            Assert.Equal(100f, frame.CombatState.CurrentHealth);
            // Five stacks, less one for the start and one for the first tick, leaves three.
            Assert.Equal(3, kit.BloodStacks());
        }
    }
}
