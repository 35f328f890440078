/*
 * Computes one fixed step of the dash state machine from the previous PlayerState, the dash
 * definition and the tick's input. It returns a PlayerDashStep carrying the next PlayerDashState
 * plus this tick's horizontal dash speed. Calculate either hands an ongoing dash to
 * ContinueTimedDash or decides whether a new dash can start; ContinueTimedDash ends the dash
 * through CompleteDash on a wall touch or when the timer runs out. Cooldown starts only when a
 * dash ends, and air dashes refill whenever the body is grounded. The end of every dash sets up an
 * exit speed clamp, requested at once when a wall stops the dash and otherwise kept pending for a
 * later tick that does not start a new dash.
 */
using System;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Player
{
    /// <summary>
    /// Чистый fixed-step калькулятор dash: проверка воздушного лимита, запуск,
    /// фиксированное направление, таймер длительности, cooldown и ограничение
    /// скорости до максимальной после завершения dash.
    /// </summary>
    public static class PlayerDashCalculator
    {
        /// <summary>
        /// MoveX magnitude needed to pick a direction when no explicit intent is given; -0.05 keeps
        /// the current facing while -0.1 turns left.
        /// </summary>
        private const float DirectionInputThreshold = 0.1f;

        /// <summary>
        /// Считает один fixed-step dash. Если длительность не превышает
        /// fixedDeltaTime, dash завершается в тике старта; иначе dash продолжается,
        /// пока не истечет таймер или не будет касания стены.
        /// </summary>
        public static PlayerDashStep Calculate(
            PlayerState state,
            CreatureDashDefinition definition,
            PlayerInputCommand command,
            float fixedDeltaTime,
            float dashDistanceMultiplier = 1f,
            bool isDashStartLocked = false)
        {
            // A zero delta is accepted; the clamp logic below then keeps a pending clamp instead
            // of requesting it.
            EnsureDeltaTime(fixedDeltaTime);
            EnsureNonNegativeFinite(dashDistanceMultiplier, nameof(dashDistanceMultiplier));

            PlayerDashState currentDash = state.Dash;
            bool isGrounded = state.Body.Contacts.IsGrounded;
            // Touching ground refills air dashes to the definition's count on every tick, even
            // mid-dash, because this value is also passed to ContinueTimedDash.
            int airDashesRemaining = isGrounded
                ? definition.AirDashCount
                : currentDash.RemainingAirDashes;

            // An ongoing dash ignores new input, the start lock and cooldown; only a wall or the
            // timer ends it.
            if (currentDash.IsDashing)
            {
                return ContinueTimedDash(
                    state,
                    definition,
                    currentDash,
                    airDashesRemaining,
                    fixedDeltaTime,
                    dashDistanceMultiplier);
            }

            // Cooldown counts down before the start check, so a dash can start on the same tick
            // the cooldown reaches zero: 0.015 left with a 0.02 step becomes 0.
            float cooldownRemaining =
                DecreaseTimer(currentDash.CooldownRemaining, fixedDeltaTime);
            // Direction is resolved even when no dash starts, and it is stored in the returned
            // state.
            HorizontalFacing direction =
                ResolveDirection(in command, state.Facing);
            // On the ground a dash is always available; in the air at least one air dash must
            // remain.
            bool hasDashAvailability = isGrounded || airDashesRemaining > 0;

            // A wall touched in the chosen direction blocks the start, so dashing into a wall does
            // nothing.
            if (isDashStartLocked ||
                !command.DashPressed ||
                cooldownRemaining > 0f ||
                !hasDashAvailability ||
                TouchesWallInDirection(state, direction))
            {
                // A clamp left pending by an earlier dash is requested now if the step has length;
                // with a zero step it stays pending.
                bool clampThisTick =
                    currentDash.ExitSpeedClampPending &&
                    fixedDeltaTime > 0f;
                bool clampPendingAfterTick =
                    currentDash.ExitSpeedClampPending &&
                    !clampThisTick;

                return new PlayerDashStep(
                    new PlayerDashState(
                        isDashing: false,
                        timeRemaining: 0f,
                        cooldownRemaining,
                        airDashesRemaining,
                        direction,
                        clampPendingAfterTick),
                    isActive: false,
                    startedThisTick: false,
                    horizontalSpeed: 0f,
                    direction,
                    exitSpeedClampRequested: clampThisTick);
            }

            // A grounded start costs no air dash. An airborne start with 1 left leaves 0, which
            // blocks further air dashes until landing.
            if (!isGrounded)
                airDashesRemaining--;

            // The start tick already counts as one step of the dash: duration 0.2 with step 0.02
            // leaves a 0.18 window.
            float timedWindow =
                Math.Max(0f, definition.Duration - fixedDeltaTime);
            // A duration no longer than one step gives a one-tick dash: speed is applied now, the
            // state is already not dashing, cooldown starts at full, and the clamp is left pending
            // for a later tick.
            if (timedWindow <= 0f)
            {
                return new PlayerDashStep(
                    new PlayerDashState(
                        isDashing: false,
                        timeRemaining: 0f,
                        definition.Cooldown,
                        airDashesRemaining,
                        direction,
                        exitSpeedClampPending: true),
                    isActive: true,
                    startedThisTick: true,
                    horizontalSpeed: ResolveHorizontalSpeed(
                        definition.Speed * dashDistanceMultiplier,
                        direction),
                    direction,
                    exitSpeedClampRequested: false);
            }

            // Cooldown stays at zero while dashing; it is set to its full value only when the dash
            // completes.
            return new PlayerDashStep(
                new PlayerDashState(
                    isDashing: true,
                    timedWindow,
                    cooldownRemaining: 0f,
                    airDashesRemaining,
                    direction,
                    exitSpeedClampPending: false),
                isActive: true,
                startedThisTick: true,
                horizontalSpeed: ResolveHorizontalSpeed(
                    definition.Speed * dashDistanceMultiplier,
                    direction),
                direction,
                exitSpeedClampRequested: false);
        }

        private static PlayerDashStep ContinueTimedDash(
            PlayerState state,
            CreatureDashDefinition definition,
            PlayerDashState current,
            int remainingAirDashes,
            float fixedDeltaTime,
            float dashDistanceMultiplier)
        {
            HorizontalFacing direction = current.Direction;
            // A wall in the dash direction cuts the dash short, and this tick applies no dash
            // speed.
            if (TouchesWallInDirection(state, direction))
            {
                return CompleteDash(
                    definition,
                    remainingAirDashes,
                    direction,
                    isActiveThisTick: false,
                    fixedDeltaTime,
                    dashDistanceMultiplier);
            }

            // Clamped at zero so that an overshoot still counts as expiry: 0.01 left with a 0.02
            // step gives 0 and completes below.
            float timeRemaining = Math.Max(
                0f,
                current.TimeRemaining - fixedDeltaTime);
            if (timeRemaining > 0f)
            {
                return new PlayerDashStep(
                    new PlayerDashState(
                        isDashing: true,
                        timeRemaining,
                        cooldownRemaining: 0f,
                        remainingAirDashes,
                        direction,
                        exitSpeedClampPending: false),
                    isActive: true,
                    startedThisTick: false,
                    horizontalSpeed: ResolveHorizontalSpeed(
                        definition.Speed * dashDistanceMultiplier,
                        direction),
                    direction,
                    exitSpeedClampRequested: false);
            }

            // Timer expiry still applies dash speed on this final tick and defers the clamp.
            return CompleteDash(
                definition,
                remainingAirDashes,
                direction,
                isActiveThisTick: true,
                fixedDeltaTime,
                dashDistanceMultiplier);
        }

        private static PlayerDashStep CompleteDash(
            CreatureDashDefinition definition,
            int remainingAirDashes,
            HorizontalFacing direction,
            bool isActiveThisTick,
            float fixedDeltaTime,
            float dashDistanceMultiplier)
        {
            // An inactive completion (the wall case) requests the clamp at once when the step has
            // length. An active final tick or a zero step leaves it pending instead.
            bool clampThisTick =
                !isActiveThisTick && fixedDeltaTime > 0f;
            bool clampPendingAfterTick =
                isActiveThisTick || !clampThisTick;

            return new PlayerDashStep(
                new PlayerDashState(
                    isDashing: false,
                    timeRemaining: 0f,
                    definition.Cooldown,
                    remainingAirDashes,
                    direction,
                    exitSpeedClampPending: clampPendingAfterTick),
                isActive: isActiveThisTick,
                startedThisTick: false,
                horizontalSpeed: isActiveThisTick
                    ? ResolveHorizontalSpeed(
                        definition.Speed * dashDistanceMultiplier,
                        direction)
                    : 0f,
                direction,
                exitSpeedClampRequested: clampThisTick);
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Множитель dash должен быть конечным и неотрицательным.");
            }
        }

        private static bool TouchesWallInDirection(
            PlayerState state,
            HorizontalFacing direction) =>
                direction == HorizontalFacing.Left
                    ? state.Body.Contacts.TouchesWallLeft
                    : state.Body.Contacts.TouchesWallRight;

        private static HorizontalFacing ResolveDirection(
            in PlayerInputCommand command,
            HorizontalFacing fallback)
        {
            if (command.HasHorizontalDirectionIntent)
                return command.HorizontalDirectionIntent;

            // Explicit intent wins. Otherwise MoveX past the threshold picks a side, and anything
            // in between keeps the fallback facing.
            if (command.MoveX <= -DirectionInputThreshold)
                return HorizontalFacing.Left;
            if (command.MoveX >= DirectionInputThreshold)
                return HorizontalFacing.Right;
            return fallback;
        }

        /// <summary>
        /// The sign of the speed follows the direction: Speed 12 with multiplier 1.5 gives 18, or
        /// -18 to the left.
        /// </summary>
        private static float ResolveHorizontalSpeed(
            float speed,
            HorizontalFacing direction) =>
                direction == HorizontalFacing.Left ? -speed : speed;

        private static float DecreaseTimer(float timer, float fixedDeltaTime) =>
            Math.Max(0f, timer - fixedDeltaTime);

        private static void EnsureDeltaTime(float fixedDeltaTime)
        {
            if (float.IsNaN(fixedDeltaTime) ||
                float.IsInfinity(fixedDeltaTime) ||
                fixedDeltaTime < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(fixedDeltaTime),
                    "Fixed delta time должен быть конечным и неотрицательным.");
            }
        }
    }
}
