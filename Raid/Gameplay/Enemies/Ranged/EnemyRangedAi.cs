/*
 * Runs a ranged enemy's AI as a pure function of its inputs. Each fixed tick takes an immutable
 * definition, the previous state and a per-tick context, and returns a step that holds the next
 * state plus a control intent made of a horizontal input, a boolean flag and a facing. Outside
 * combat the modes cycle HomeIdle → Patrolling → PatrolIdle → ReturningHome → HomeIdle. Engaged
 * interrupts any of them when a trackable target is inside the aggro radius and the vertical
 * limit. Engaged falls back to ReturningHome when the target is missing, leaves the disengage
 * radius, or stays untracked past the grace timer. Random choices come from a xorshift generator
 * whose 32-bit state is stored in the AI state, so the same seed and the same inputs give the same
 * behaviour.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Enemies.Ranged
{
    public static class EnemyRangedAi
    {
        /// <summary>
        /// Horizontal deltas at or below this magnitude keep the current facing, so a target almost
        /// straight above or below does not flip the enemy.
        /// </summary>
        private const float FacingDeadZone = 0.0001f;
        /// <summary>
        /// Minimum absolute horizontal speed that counts as progress toward home; anything slower
        /// lets the return timer run down.
        /// </summary>
        private const float ReturnProgressSpeedThreshold = 0.05f;
        /// <summary>
        /// Serves both as the timer expiry threshold and as the positional tolerance in
        /// patrol-direction, stop and move-sign tests.
        /// </summary>
        private const float TimerEpsilon = 0.0001f;
        /// <summary>
        /// Replaces a zero seed or state, because a xorshift state of zero would stay zero forever.
        /// </summary>
        private const uint DefaultRandomState = 0xA341316Cu;

        /// <summary>
        /// The returned state already has its random state advanced once, by the draw for the first
        /// home idle duration; the patrol target starts at home X and the lost-sight timer starts
        /// at zero.
        /// </summary>
        public static EnemyRangedAiState CreateInitialState(
            EnemyRangedAiDefinition definition,
            WorldPosition2D homePosition,
            uint randomSeed)
        {
            EnsureDefinition(definition);
            uint randomState = NormalizeRandomState(randomSeed);
            float idleRemaining = NextRange(
                ref randomState,
                definition.MinimumHomeIdleDuration,
                definition.MaximumHomeIdleDuration);

            return new EnemyRangedAiState(
                homePosition,
                EnemyRangedAiMode.HomeIdle,
                homePosition.X,
                idleRemaining,
                0.0f,
                randomState);
        }

        /// <summary>
        /// Throws ArgumentException if any input is uninitialized. An Engaged state is handled
        /// first. Otherwise target acquisition is checked before the mode dispatch, so spotting a
        /// target preempts every passive mode, including a return already under way.
        /// </summary>
        public static EnemyRangedAiStep FixedTick(
            EnemyRangedAiDefinition definition,
            EnemyRangedAiState state,
            EnemyRangedAiContext context)
        {
            EnsureDefinition(definition);
            EnsureState(state);
            EnsureContext(context);

            if (state.Mode == EnemyRangedAiMode.Engaged)
                return TickEngaged(definition, state, context);

            if (CanAcquireTarget(definition, context))
            {
                // Entering Engaged fills the lost-sight timer with the full grace duration and
                // keeps PatrolTargetX. The new state is ticked at once, so the same frame already
                // returns a combat intent.
                EnemyRangedAiState engagedState = CreateState(
                    state,
                    EnemyRangedAiMode.Engaged,
                    state.PatrolTargetX,
                    0.0f,
                    definition.LostSightGraceDuration,
                    state.RandomState);
                return TickEngaged(definition, engagedState, context);
            }

            switch (state.Mode)
            {
                case EnemyRangedAiMode.HomeIdle:
                    return TickHomeIdle(definition, state, context);
                case EnemyRangedAiMode.Patrolling:
                    return TickPatrolling(definition, state, context);
                case EnemyRangedAiMode.PatrolIdle:
                    return TickPatrolIdle(definition, state, context);
                case EnemyRangedAiMode.ReturningHome:
                    return TickReturningHome(definition, state, context);
                default:
                    throw new InvalidOperationException("Режим ranged AI '" + state.Mode + "' не поддерживается.");
            }
        }

        /// <summary>
        /// When the countdown reaches the epsilon, the patrol starts on the same tick. For example,
        /// remaining 0.01 and dt 0.02 clamp to 0, and StartPatrol runs.
        /// </summary>
        private static EnemyRangedAiStep TickHomeIdle(
            EnemyRangedAiDefinition definition,
            EnemyRangedAiState state,
            EnemyRangedAiContext context)
        {
            float remaining = AdvanceTimer(state.StateTimerRemaining, context.FixedDeltaTime);
            if (remaining > TimerEpsilon)
                return CreateStoppedStep(CreateState(state, EnemyRangedAiMode.HomeIdle, state.HomePosition.X, remaining, 0.0f, state.RandomState), context.CurrentFacing);

            return StartPatrol(definition, state, context);
        }

        /// <summary>
        /// Uses two random draws: the lowest bit of the first picks the direction, and the second
        /// picks the distance. For example, home X 10, distance 3, left gives target X 7. The
        /// travel timeout lets a blocked patrol give up and go home.
        /// </summary>
        private static EnemyRangedAiStep StartPatrol(
            EnemyRangedAiDefinition definition,
            EnemyRangedAiState state,
            EnemyRangedAiContext context)
        {
            uint randomState = state.RandomState;
            bool patrolRight = (NextRandom(ref randomState) & 1u) != 0u;
            float distance = NextRange(
                ref randomState,
                definition.MinimumPatrolDistance,
                definition.MaximumPatrolDistance);
            float direction = patrolRight ? 1.0f : -1.0f;
            float targetX = state.HomePosition.X + direction * distance;
            EnemyRangedAiState patrolState = CreateState(
                state,
                EnemyRangedAiMode.Patrolling,
                targetX,
                definition.PatrolTravelTimeout,
                0.0f,
                randomState);

            return CreateMovementStep(patrolState, context.OwnerPosition.X, targetX, context.CurrentFacing);
        }

        /// <summary>
        /// Arrival is tested before the timer, so reaching the target on the tick the timeout would
        /// expire still counts as arrival.
        /// </summary>
        private static EnemyRangedAiStep TickPatrolling(
            EnemyRangedAiDefinition definition,
            EnemyRangedAiState state,
            EnemyRangedAiContext context)
        {
            if (HasReachedPatrolTarget(definition, state, context.OwnerPosition.X))
                return EnterPatrolIdle(definition, state, context);

            float remaining = AdvanceTimer(state.StateTimerRemaining, context.FixedDeltaTime);
            if (remaining <= TimerEpsilon)
                return StartReturningHome(definition, state, context);

            EnemyRangedAiState updatedState = CreateState(
                state,
                EnemyRangedAiMode.Patrolling,
                state.PatrolTargetX,
                remaining,
                0.0f,
                state.RandomState);
            return CreateMovementStep(updatedState, context.OwnerPosition.X, state.PatrolTargetX, context.CurrentFacing);
        }

        /// <summary>
        /// Draws the idle duration, which advances the random state. PatrolTargetX is kept so the
        /// enemy stays stopped where it arrived.
        /// </summary>
        private static EnemyRangedAiStep EnterPatrolIdle(
            EnemyRangedAiDefinition definition,
            EnemyRangedAiState state,
            EnemyRangedAiContext context)
        {
            uint randomState = state.RandomState;
            float idleRemaining = NextRange(
                ref randomState,
                definition.MinimumPatrolIdleDuration,
                definition.MaximumPatrolIdleDuration);
            EnemyRangedAiState idleState = CreateState(
                state,
                EnemyRangedAiMode.PatrolIdle,
                state.PatrolTargetX,
                idleRemaining,
                0.0f,
                randomState);
            return CreateStoppedStep(idleState, context.CurrentFacing);
        }

        /// <summary>
        /// When the idle time expires the enemy always heads home; a new patrol only starts from
        /// HomeIdle.
        /// </summary>
        private static EnemyRangedAiStep TickPatrolIdle(
            EnemyRangedAiDefinition definition,
            EnemyRangedAiState state,
            EnemyRangedAiContext context)
        {
            float remaining = AdvanceTimer(state.StateTimerRemaining, context.FixedDeltaTime);
            if (remaining <= TimerEpsilon)
                return StartReturningHome(definition, state, context);

            EnemyRangedAiState idleState = CreateState(
                state,
                EnemyRangedAiMode.PatrolIdle,
                state.PatrolTargetX,
                remaining,
                0.0f,
                state.RandomState);
            return CreateStoppedStep(idleState, context.CurrentFacing);
        }

        /// <summary>
        /// Sets the target to home X, fills the timer with PatrolTravelTimeout, clears the
        /// lost-sight timer, and ticks at once so this frame already moves or arrives.
        /// </summary>
        private static EnemyRangedAiStep StartReturningHome(
            EnemyRangedAiDefinition definition,
            EnemyRangedAiState state,
            EnemyRangedAiContext context)
        {
            EnemyRangedAiState returningState = CreateState(
                state,
                EnemyRangedAiMode.ReturningHome,
                state.HomePosition.X,
                definition.PatrolTravelTimeout,
                0.0f,
                state.RandomState);
            return TickReturningHome(definition, returningState, context);
        }

        private static EnemyRangedAiStep TickReturningHome(
            EnemyRangedAiDefinition definition,
            EnemyRangedAiState state,
            EnemyRangedAiContext context)
        {
            // PatrolArrivalDistance doubles as the vertical tolerance. When the enemy stands on
            // ground at a height different from home, its current position becomes the new home
            // instead of walking toward an X on another level.
            float verticalDelta = state.HomePosition.Y - context.OwnerPosition.Y;
            if (context.IsGrounded && Math.Abs(verticalDelta) > definition.PatrolArrivalDistance)
                return RebaseHome(definition, state, context);

            float deltaToHome = state.HomePosition.X - context.OwnerPosition.X;
            if (Math.Abs(deltaToHome) <= definition.PatrolArrivalDistance)
                return EnterHomeIdle(definition, state, context);

            // The timer only changes while grounded, so it stays frozen during airborne ticks.
            float remaining = state.StateTimerRemaining;
            if (context.IsGrounded)
            {
                // Real progress refills the timeout, so only stalling or moving away drains it.
                // For example, home X 5 and owner X 8 give a delta of -3: velocity -1 gives a
                // product of 3 and refills, while velocity +1 gives -3 and counts down.
                if (IsMovingTowardHome(deltaToHome, context.HorizontalVelocity))
                    remaining = definition.PatrolTravelTimeout;
                else
                    remaining = AdvanceTimer(remaining, context.FixedDeltaTime);

                if (remaining <= TimerEpsilon)
                    return RebaseHome(definition, state, context);
            }

            EnemyRangedAiState returningState = CreateState(
                state,
                EnemyRangedAiMode.ReturningHome,
                state.HomePosition.X,
                remaining,
                0.0f,
                state.RandomState);
            return CreateMovementStep(returningState, context.OwnerPosition.X, state.HomePosition.X, context.CurrentFacing);
        }

        /// <summary>
        /// Replaces both X and Y of HomePosition with the owner's current position. This and
        /// CreateInitialState are the only places that set a home, because CreateState always
        /// copies it from the source state.
        /// </summary>
        private static EnemyRangedAiStep RebaseHome(
            EnemyRangedAiDefinition definition,
            EnemyRangedAiState state,
            EnemyRangedAiContext context)
        {
            uint randomState = state.RandomState;
            float idleRemaining = NextRange(
                ref randomState,
                definition.MinimumHomeIdleDuration,
                definition.MaximumHomeIdleDuration);
            WorldPosition2D currentPosition = context.OwnerPosition;
            EnemyRangedAiState rebasedState = new EnemyRangedAiState(
                currentPosition,
                EnemyRangedAiMode.HomeIdle,
                currentPosition.X,
                idleRemaining,
                0.0f,
                randomState);

            return CreateStoppedStep(rebasedState, context.CurrentFacing);
        }

        /// <summary>
        /// Velocities below the threshold never count as progress. Otherwise a matching sign of
        /// velocity and home delta means the enemy is heading home.
        /// </summary>
        private static bool IsMovingTowardHome(float deltaToHome, float horizontalVelocity)
        {
            if (Math.Abs(horizontalVelocity) < ReturnProgressSpeedThreshold)
                return false;

            return horizontalVelocity * deltaToHome > 0.0f;
        }

        /// <summary>
        /// Draws a fresh idle duration and snaps the patrol target back to home X.
        /// </summary>
        private static EnemyRangedAiStep EnterHomeIdle(
            EnemyRangedAiDefinition definition,
            EnemyRangedAiState state,
            EnemyRangedAiContext context)
        {
            uint randomState = state.RandomState;
            float idleRemaining = NextRange(
                ref randomState,
                definition.MinimumHomeIdleDuration,
                definition.MaximumHomeIdleDuration);
            EnemyRangedAiState idleState = CreateState(
                state,
                EnemyRangedAiMode.HomeIdle,
                state.HomePosition.X,
                idleRemaining,
                0.0f,
                randomState);
            return CreateStoppedStep(idleState, context.CurrentFacing);
        }

        /// <summary>
        /// Checks run in a fixed order: no target, then outside the disengage radius, then
        /// untracked (grace countdown), then vertical mismatch, then no observation, then
        /// reloading, then in range, then approach. Each refreshed Engaged state keeps
        /// StateTimerRemaining at zero and uses LostSightRemaining as its timer.
        /// </summary>
        private static EnemyRangedAiStep TickEngaged(
            EnemyRangedAiDefinition definition,
            EnemyRangedAiState state,
            EnemyRangedAiContext context)
        {
            if (!context.HasTarget)
                return StartReturningHome(definition, state, context);

            float deltaX = context.Target.TargetPoint.X - context.OwnerPosition.X;
            float deltaY = context.Target.TargetPoint.Y - context.OwnerPosition.Y;
            // Facing uses the observation's horizontal delta when one is present, and the raw
            // target-point X delta otherwise. It is only used if the enemy stays engaged.
            HorizontalFacing facingAfterDecision = ResolveFacing(
                context.HasTargetingObservation
                    ? context.TargetingObservation.HorizontalDelta
                    : deltaX,
                context.CurrentFacing);
            if (!IsInsideRadius(deltaX, deltaY, definition.DisengageRadius))
                return StartReturningHome(definition, state, context);

            if (!context.CanTrackTarget)
            {
                // A failed track drains only the grace timer; while it lasts the enemy stands
                // still and keeps facing the target.
                float remaining = AdvanceTimer(state.LostSightRemaining, context.FixedDeltaTime);
                if (remaining <= TimerEpsilon)
                    return StartReturningHome(definition, state, context);

                EnemyRangedAiState lostSightState = CreateState(
                    state,
                    EnemyRangedAiMode.Engaged,
                    state.PatrolTargetX,
                    0.0f,
                    remaining,
                    state.RandomState);
                return CreateStoppedStep(lostSightState, facingAfterDecision);
            }

            float verticalDelta = Math.Abs(deltaY);
            // Unlike lost sight, a vertical mismatch refills the grace timer. A tracked target
            // outside the vertical band keeps the enemy engaged and stopped until tracking is lost
            // or the target leaves the disengage radius.
            if (verticalDelta > definition.MaximumEngagementVerticalDelta)
            {
                EnemyRangedAiState verticalMismatchState = CreateState(
                    state,
                    EnemyRangedAiMode.Engaged,
                    state.PatrolTargetX,
                    0.0f,
                    definition.LostSightGraceDuration,
                    state.RandomState);
                return CreateStoppedStep(verticalMismatchState, facingAfterDecision);
            }

            // Each fully tracked tick refills the grace timer, so only consecutive untracked ticks
            // can exhaust it.
            EnemyRangedAiState engagedState = CreateState(
                state,
                EnemyRangedAiMode.Engaged,
                state.PatrolTargetX,
                0.0f,
                definition.LostSightGraceDuration,
                state.RandomState);
            if (!context.HasTargetingObservation)
                return CreateStoppedStep(engagedState, facingAfterDecision);

            // Range decisions use the observation's distance, while disengagement uses the
            // target-point delta.
            float targetDistance = context.TargetDistance;
            float horizontalDelta = context.TargetingObservation.HorizontalDelta;

            if (context.IsWeaponReloading)
            {
                return CreateReloadSpacingStep(
                    engagedState,
                    context,
                    targetDistance,
                    horizontalDelta,
                    facingAfterDecision);
            }

            // This is the only place that builds an intent with the flag set to true.
            if (targetDistance <= context.MaxDistance)
                return new EnemyRangedAiStep(engagedState, new EnemyControlIntent(0.0f, true, facingAfterDecision));

            return new EnemyRangedAiStep(
                engagedState,
                new EnemyControlIntent(ResolveMoveToward(horizontalDelta), false, facingAfterDecision));
        }

        /// <summary>
        /// Picks one of three distance bands. For example, MaxDistance 10, preferred 0.8 and
        /// retreat 0.4 mean the enemy moves away below 4, closes in above 8, and stops from 4 to 8.
        /// The context forbids retreat greater than preferred, so the bands cannot overlap.
        /// </summary>
        private static EnemyRangedAiStep CreateReloadSpacingStep(
            EnemyRangedAiState state,
            EnemyRangedAiContext context,
            float targetDistance,
            float horizontalDelta,
            HorizontalFacing facing)
        {
            if (targetDistance < context.RetreatDistance)
            {
                return new EnemyRangedAiStep(
                    state,
                    new EnemyControlIntent(ResolveMoveAway(horizontalDelta), false, facing));
            }

            if (targetDistance > context.PreferredDistance)
            {
                return new EnemyRangedAiStep(
                    state,
                    new EnemyControlIntent(ResolveMoveToward(horizontalDelta), false, facing));
            }

            return CreateStoppedStep(state, facing);
        }

        /// <summary>
        /// Requires a target that can be tracked. The vertical limit is checked first, and the
        /// aggro radius then covers the full 2D distance.
        /// </summary>
        private static bool CanAcquireTarget(
            EnemyRangedAiDefinition definition,
            EnemyRangedAiContext context)
        {
            if (!context.HasTrackableTarget)
                return false;

            float deltaX = context.Target.TargetPoint.X - context.OwnerPosition.X;
            float deltaY = context.Target.TargetPoint.Y - context.OwnerPosition.Y;
            if (Math.Abs(deltaY) > definition.MaximumEngagementVerticalDelta)
                return false;

            return IsInsideRadius(deltaX, deltaY, definition.AggroRadius);
        }

        /// <summary>
        /// The test depends on direction, so overshooting still counts as arrival. For example,
        /// home 10, target 13 and arrival 0.5 count as reached at owner X 12.6 and also at 15. A
        /// target equal to home uses the symmetric distance.
        /// </summary>
        private static bool HasReachedPatrolTarget(
            EnemyRangedAiDefinition definition,
            EnemyRangedAiState state,
            float ownerX)
        {
            float homeX = state.HomePosition.X;
            float targetX = state.PatrolTargetX;
            if (targetX > homeX + TimerEpsilon)
                return ownerX >= targetX - definition.PatrolArrivalDistance;

            if (targetX < homeX - TimerEpsilon)
                return ownerX <= targetX + definition.PatrolArrivalDistance;

            return Math.Abs(ownerX - targetX) <= definition.PatrolArrivalDistance;
        }

        /// <summary>
        /// Faces toward the target and stops only within the epsilon, not within the arrival
        /// distance; arrival is decided by the callers.
        /// </summary>
        private static EnemyRangedAiStep CreateMovementStep(
            EnemyRangedAiState state,
            float ownerX,
            float targetX,
            HorizontalFacing currentFacing)
        {
            float deltaX = targetX - ownerX;
            HorizontalFacing facing = ResolveFacing(deltaX, currentFacing);
            if (Math.Abs(deltaX) <= TimerEpsilon)
                return CreateStoppedStep(state, facing);

            float horizontalIntent = ResolveMoveToward(deltaX);
            return new EnemyRangedAiStep(state, new EnemyControlIntent(horizontalIntent, false, facing));
        }

        private static EnemyRangedAiStep CreateStoppedStep(
            EnemyRangedAiState state,
            HorizontalFacing facing)
        {
            return new EnemyRangedAiStep(state, EnemyControlIntent.Stopped(facing));
        }

        /// <summary>
        /// Always copies HomePosition from the source, so the home cannot change through this
        /// helper.
        /// </summary>
        private static EnemyRangedAiState CreateState(
            EnemyRangedAiState source,
            EnemyRangedAiMode mode,
            float patrolTargetX,
            float stateTimerRemaining,
            float lostSightRemaining,
            uint randomState)
        {
            return new EnemyRangedAiState(
                source.HomePosition,
                mode,
                patrolTargetX,
                stateTimerRemaining,
                lostSightRemaining,
                randomState);
        }

        /// <summary>
        /// Returns -1, 0 or 1; deltas within the epsilon give 0 so the enemy does not jitter.
        /// </summary>
        private static float ResolveMoveToward(float horizontalDelta)
        {
            if (Math.Abs(horizontalDelta) <= TimerEpsilon)
                return 0.0f;

            return horizontalDelta < 0.0f ? -1.0f : 1.0f;
        }

        /// <summary>
        /// Mirrors ResolveMoveToward, pushing the enemy away from the target side.
        /// </summary>
        private static float ResolveMoveAway(float horizontalDelta)
        {
            if (Math.Abs(horizontalDelta) <= TimerEpsilon)
                return 0.0f;

            return horizontalDelta < 0.0f ? 1.0f : -1.0f;
        }

        private static HorizontalFacing ResolveFacing(float deltaX, HorizontalFacing currentFacing)
        {
            if (Math.Abs(deltaX) <= FacingDeadZone)
                return currentFacing;

            return deltaX < 0.0f ? HorizontalFacing.Left : HorizontalFacing.Right;
        }

        /// <summary>
        /// Compares squared values in double, which avoids a square root and float overflow on
        /// large deltas. A negative radius acts like its absolute value.
        /// </summary>
        private static bool IsInsideRadius(float deltaX, float deltaY, float radius)
        {
            double distanceSquared = (double)deltaX * deltaX + (double)deltaY * deltaY;
            double radiusSquared = (double)radius * radius;
            return distanceSquared <= radiusSquared;
        }

        /// <summary>
        /// Clamps at zero so that expiry tests can compare against the epsilon.
        /// </summary>
        private static float AdvanceTimer(float remaining, float fixedDeltaTime)
        {
            return Math.Max(0.0f, remaining - fixedDeltaTime);
        }

        /// <summary>
        /// Maps the unit value linearly from minimum toward maximum, computing in double before the
        /// cast. For example, min 2, max 5 and a unit value of 0.5 give 3.5; the maximum itself is
        /// never returned.
        /// </summary>
        private static float NextRange(ref uint randomState, float minimum, float maximum)
        {
            float normalizedValue = NextRandom01(ref randomState);
            double range = (double)maximum - minimum;
            return (float)(minimum + range * normalizedValue);
        }

        private static float NextRandom01(ref uint randomState)
        {
            uint rawValue = NextRandom(ref randomState);
            // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1) that float
            // represents exactly.
            return (rawValue & 0x00FFFFFFu) / 16777216.0f;
        }

        /// <summary>
        /// Xorshift32 with shifts 13, 17 and 5. A zero state is replaced before and after the
        /// shifts, and the new state is also the returned raw value.
        /// </summary>
        private static uint NextRandom(ref uint randomState)
        {
            uint value = NormalizeRandomState(randomState);
            value ^= value << 13;
            value ^= value >> 17;
            value ^= value << 5;
            randomState = NormalizeRandomState(value);
            return randomState;
        }

        private static uint NormalizeRandomState(uint randomState)
        {
            if (randomState == 0u)
                return DefaultRandomState;

            return randomState;
        }

        /// <summary>
        /// These three guards throw ArgumentException when IsInitialized is false; for the context,
        /// any default-constructed value fails.
        /// </summary>
        private static void EnsureDefinition(EnemyRangedAiDefinition definition)
        {
            if (!definition.IsInitialized)
                throw new ArgumentException("Ranged AI definition должен быть инициализирован.", "definition");
        }

        private static void EnsureState(EnemyRangedAiState state)
        {
            if (!state.IsInitialized)
                throw new ArgumentException("Состояние ranged AI должно быть инициализировано.", "state");
        }

        private static void EnsureContext(EnemyRangedAiContext context)
        {
            if (!context.IsInitialized)
                throw new ArgumentException("Контекст ranged AI должен быть инициализирован.", "context");
        }
    }
}
