/*
 * Advances the player's jump state by one fixed step and decides whether to start a jump, cut one
 * short or apply fast fall. It combines contacts and vertical velocity from PlayerState with the
 * stored timers, jump counters and previous grounded flag. It returns a PlayerJumpStep carrying
 * the next PlayerJumpState plus these requests. Landing is found by comparing the current grounded
 * flag with the stored one, so each returned state must be fed into the next call.
 */
using System;
using Raid.Gameplay.Definitions;

namespace Raid.Gameplay.Player
{
    public static class PlayerJumpCalculator
    {
        private const float FastFallInputThreshold = -0.5f;

        public static PlayerJumpStep Calculate(
            PlayerState state,
            CreatureMovementDefinition definition,
            PlayerInputCommand command,
            float fixedDeltaTime)
        {
            // Shorthand with neither lock and airJumpCount 0, so only ground and coyote jumps can
            // fire.
            return Calculate(state, definition, command, fixedDeltaTime, false, false);
        }
        
        public static PlayerJumpStep Calculate(
            PlayerState state,
            CreatureMovementDefinition definition,
            PlayerInputCommand command,
            float fixedDeltaTime,
            bool isJumpLocked,
            bool isJumpStartLocked = false,
            int airJumpCount = 0)
        {
            EnsureDeltaTime(fixedDeltaTime);

            if (airJumpCount < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(airJumpCount),
                    "Количество воздушных прыжков не может быть отрицательным.");
            }

            PlayerJumpState current = state.Jump;
            bool isGrounded = state.Body.Contacts.IsGrounded;
            float verticalVelocity = state.Body.LinearVelocity2D.Y;

            // Only a transition from airborne to grounded resets the jump counters. While the
            // player stays grounded after jumping, the consumed flag is kept, so no second ground
            // jump fires before the body leaves the floor.
            bool landed = isGrounded && !current.WasGrounded;
            bool consumedGroundJumpSinceGround =
                !landed && current.HasConsumedGroundJump;
            int consumedAirJumps = landed
                ? 0
                : current.ConsumedAirJumpCount;

            // The coyote timer is refilled while grounded with the ground jump unused and decays
            // afterwards. For example, CoyoteTime 0.1 with a step of 0.02 gives 0.08 on the first
            // airborne step and about five steps of grace.
            float coyoteTimer = ResolveCoyoteTime(
                current,
                definition,
                isGrounded,
                consumedGroundJumpSinceGround,
                fixedDeltaTime);
            float bufferTimer = DecreaseTimer(
                current.JumpBufferTimeRemaining,
                fixedDeltaTime);

            if (!isJumpLocked && !isJumpStartLocked && command.JumpPressed)
            {
                bufferTimer = definition.JumpBufferTime;
            }

            // The locks only block using and refilling the buffer. A buffer that is already
            // running keeps decaying and can still fire a jump if a lock lifts before it reaches
            // 0.
            bool hasBufferedJump = !isJumpLocked &&
                                   !isJumpStartLocked &&
                                   (command.JumpPressed || bufferTimer > 0f);
            bool canUseGroundJump = !consumedGroundJumpSinceGround &&
                                    (isGrounded || coyoteTimer > 0f);
            // Air jumps are only considered when no ground or coyote jump is available, so the
            // ground jump is always spent first.
            bool canUseAirJump = !isGrounded &&
                                 !canUseGroundJump &&
                                 consumedAirJumps < airJumpCount;
            bool useGroundJump = hasBufferedJump && canUseGroundJump;
            bool useAirJump = hasBufferedJump && !useGroundJump && canUseAirJump;
            bool jumpRequested = useGroundJump || useAirJump;

            bool canCutJump = current.CanCutJump;

            if (landed && !jumpRequested)
            {
                canCutJump = false;
            }

            if (jumpRequested)
            {
                if (useGroundJump)
                {
                    consumedGroundJumpSinceGround = true;
                }
                else
                {
                    consumedAirJumps += 1;
                }

                // Starting a jump zeroes both timers so the same press or coyote window cannot
                // fire again, and it arms the jump cut.
                coyoteTimer = 0f;
                bufferTimer = 0f;
                canCutJump = true;
            }

            float resultingVerticalVelocity = jumpRequested
                ? definition.JumpSpeed
                : verticalVelocity;

            // This uses the post-jump velocity. With a positive JumpSpeed, a press that is not
            // held on the same step asks for a cut right away.
            bool jumpCutRequested = !isJumpLocked &&
                                    canCutJump &&
                                    !command.JumpHeld &&
                                    resultingVerticalVelocity > 0f;

            // A lock, an applied cut, a velocity that is not rising or a ceiling contact disarms
            // the cut until the next jump starts, so each jump is cut at most once.
            if (isJumpLocked)
            {
                canCutJump = false;
            }
            else if (jumpCutRequested)
            {
                canCutJump = false;
            }
            else if (resultingVerticalVelocity <= 0f ||
                     state.Body.Contacts.TouchesCeiling)
            {
                canCutJump = false;
            }

            // Fast fall needs MoveY at or below -0.5 while airborne, not rising and not starting a
            // jump. For example, MoveY -0.7 qualifies and -0.3 does not.
            bool fastFallRequested = !isJumpLocked &&
                                     !isGrounded &&
                                     !jumpRequested &&
                                     resultingVerticalVelocity <= 0f &&
                                     command.MoveY <= FastFallInputThreshold;

            float additionalFallAcceleration = fastFallRequested
                ? definition.FastFallAcceleration
                : 0f;

            float maximumFallSpeed = fastFallRequested
                ? definition.MaximumFastFallSpeed
                : definition.MaximumFallSpeed;

            PlayerJumpState nextState = new PlayerJumpState(
                coyoteTimer,
                bufferTimer,
                canCutJump,
                consumedGroundJumpSinceGround,
                isGrounded,
                consumedAirJumps);

            return new PlayerJumpStep(
                nextState,
                jumpRequested,
                jumpCutRequested,
                additionalFallAcceleration,
                maximumFallSpeed);
        }

        private static float ResolveCoyoteTime(
            PlayerJumpState current,
            CreatureMovementDefinition definition,
            bool isGrounded,
            bool hasConsumedGroundJump,
            float fixedDeltaTime)
        {
            if (isGrounded && !hasConsumedGroundJump)
            {
                return definition.CoyoteTime;
            }

            return DecreaseTimer(current.CoyoteTimeRemaining, fixedDeltaTime);
        }

        private static float DecreaseTimer(float timer, float fixedDeltaTime)
        {
            return Math.Max(0f, timer - fixedDeltaTime);
        }

        private static void EnsureDeltaTime(float fixedDeltaTime)
        {
            if (float.IsNaN(fixedDeltaTime) || float.IsInfinity(fixedDeltaTime) ||
                fixedDeltaTime < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(fixedDeltaTime),
                    "Fixed delta time должен быть конечным и неотрицательным.");
            }
        }
    }
}
