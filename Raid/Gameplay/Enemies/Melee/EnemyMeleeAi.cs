/*
 * Advances a melee enemy's AI by one fixed tick as a pure function. FixedTick takes the
 * definition, the previous EnemyMeleeAiState and a per-tick context, and returns a step holding
 * the next state and a control intent (horizontal move, attack flag, facing). Engagement is
 * checked first; otherwise the current idle, patrol or return mode is dispatched. Transition
 * helpers such as StartReturningHome build a new state and often tick it at once in the same call.
 * All randomness comes from an xorshift generator whose state is carried in the AI state, so the
 * same seed and inputs replay the same decisions as long as the caller feeds each returned state
 * into the next tick.
 */
using System;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Enemies.Melee
{
    /// <summary>
    /// Виртуальный Behavior Tree для melee-enemy.
    /// Это не движок дерева задач, а лишь детерминированная выраженность узлов:
    /// Root(Selector) -> Engagement | Patrol | HomeReturn, пересчитываемых на каждом fixed-tick.
    /// </summary>
    public static class EnemyMeleeAi
    {
        /// <summary>
        /// Horizontal distance at or below which the current facing is kept and a move target
        /// counts as reached, so the enemy does not flip or jitter when it is exactly aligned.
        /// </summary>
        private const float FacingDeadZone = 0.0001f;
        /// <summary>
        /// Timers at or below this count as expired, so float residue left by repeated subtraction
        /// does not keep a mode alive for an extra tick; HasReachedPatrolTarget reuses it to tell
        /// whether the patrol target lies left of home, right of home or on it.
        /// </summary>
        private const float TimerEpsilon = 0.0001f;
        /// <summary>
        /// Nonzero state substituted whenever the generator state is zero, because an xorshift
        /// state of zero would only ever produce zero.
        /// </summary>
        private const uint DefaultRandomState = 0xA341316Cu;
        /// <summary>
        /// Minimum absolute horizontal speed that counts as progress toward home while returning;
        /// slower motion lets the stuck timer run down.
        /// </summary>
        private const float ReturnProgressSpeedThreshold = 0.05f;

        /// <summary>
        /// Builds the starting state, idling at home for a random duration drawn from the seed; the
        /// advanced generator state is stored so later draws continue the same sequence.
        /// </summary>
        public static EnemyMeleeAiState CreateInitialState(
            EnemyMeleeAiDefinition definition,
            Core.Space.WorldPosition2D homePosition,
            uint randomSeed)
        {
            EnsureDefinition(definition);

            // A zero seed becomes DefaultRandomState here.
            uint normalizedSeed = NormalizeRandomState(randomSeed);
            float idleDuration = NextRange(
                ref normalizedSeed,
                definition.MinimumHomeIdleDuration,
                definition.MaximumHomeIdleDuration);

            return new EnemyMeleeAiState(
                homePosition,
                EnemyMeleeAiMode.HomeIdle,
                homePosition.X,
                idleDuration,
                0f,
                normalizedSeed);
        }

        /// <summary>
        /// Runs one decision. An engaged enemy stays in TickEngaged; otherwise a visible target in
        /// range switches it to Engaged and that state is ticked at once; only then does the
        /// non-combat mode run. Throws ArgumentException if any input reports IsInitialized as
        /// false.
        /// </summary>
        public static EnemyMeleeAiStep FixedTick(
            EnemyMeleeAiDefinition definition,
            EnemyMeleeAiState state,
            EnemyMeleeAiContext context)
        {
            EnsureDefinition(definition);
            EnsureState(state);
            EnsureContext(context);

            if (state.Mode == EnemyMeleeAiMode.Engaged)
            {
                return TickEngaged(definition, state, context);
            }

            if (CanAcquireTarget(definition, context))
            {
                // The grace timer starts full, so lost sight is counted from this tick;
                // PatrolTargetX is carried over unchanged.
                EnemyMeleeAiState engagedState = CreateState(
                    state,
                    EnemyMeleeAiMode.Engaged,
                    state.PatrolTargetX,
                    0f,
                    definition.LostSightGraceDuration,
                    state.RandomState);
                return TickEngaged(definition, engagedState, context);
            }

            switch (state.Mode)
            {
                case EnemyMeleeAiMode.HomeIdle:
                    return TickHomeIdle(definition, state, context);
                case EnemyMeleeAiMode.Patrolling:
                    return TickPatrolling(definition, state, context);
                case EnemyMeleeAiMode.PatrolIdle:
                    return TickPatrolIdle(definition, state, context);
                case EnemyMeleeAiMode.ReturningHome:
                    return TickReturningHome(definition, state, context);
                default:
                    // Engaged is handled above, so only an unlisted enum value reaches this
                    // branch.
                    throw new InvalidOperationException($"Режим AI '{state.Mode}' не поддерживается.");
            }
        }

        private static EnemyMeleeAiStep TickHomeIdle(
            EnemyMeleeAiDefinition definition,
            EnemyMeleeAiState state,
            EnemyMeleeAiContext context)
        {
            // AdvanceTimer clamps at zero, so a delta larger than the time left still ends the
            // idle on this tick.
            float remaining = AdvanceTimer(state.StateTimerRemaining, context.FixedDeltaTime);
            if (remaining > TimerEpsilon)
            {
                EnemyMeleeAiState next = CreateState(
                    state,
                    EnemyMeleeAiMode.HomeIdle,
                    state.HomePosition.X,
                    remaining,
                    0f,
                    state.RandomState);
                return CreateStoppedStep(next, context.CurrentFacing);
            }

            // When the idle ends, the patrol starts on this same tick, so the enemy does not stand
            // still for an extra frame.
            return StartPatrol(definition, state, context);
        }

        private static EnemyMeleeAiStep StartPatrol(
            EnemyMeleeAiDefinition definition,
            EnemyMeleeAiState state,
            EnemyMeleeAiContext context)
        {
            uint randomState = state.RandomState;
            // Direction comes from the low bit of one draw and distance from the next, both
            // advancing the same generator state; e.g. an odd draw and a distance of 3 from home X
            // 10 give target 13.
            bool movesRight = (NextRandom(ref randomState) & 1u) != 0u;
            float distance = NextRange(
                ref randomState,
                definition.MinimumPatrolDistance,
                definition.MaximumPatrolDistance);

            float direction = movesRight ? 1f : -1f;
            float targetX = state.HomePosition.X + (direction * distance);
            // PatrolTravelTimeout bounds how long the walk may take before the enemy gives up and
            // returns home.
            EnemyMeleeAiState patrolState = CreateState(
                state,
                EnemyMeleeAiMode.Patrolling,
                targetX,
                definition.PatrolTravelTimeout,
                0f,
                randomState);

            return CreateMovementStep(
                patrolState,
                context.OwnerPosition.X,
                targetX,
                context.CurrentFacing);
        }

        private static EnemyMeleeAiStep TickPatrolling(
            EnemyMeleeAiDefinition definition,
            EnemyMeleeAiState state,
            EnemyMeleeAiContext context)
        {
            // Arrival is checked before the timeout, so reaching the target on the tick the timer
            // would expire still counts as arrival.
            if (HasReachedPatrolTarget(definition, state, context.OwnerPosition.X))
            {
                return EnterPatrolIdle(definition, state, context);
            }

            float remaining = AdvanceTimer(state.StateTimerRemaining, context.FixedDeltaTime);
            if (remaining <= TimerEpsilon)
            {
                // The target was not reached in time, so the enemy heads home.
                return StartReturningHome(definition, state, context);
            }

            EnemyMeleeAiState nextState = CreateState(
                state,
                EnemyMeleeAiMode.Patrolling,
                state.PatrolTargetX,
                remaining,
                0f,
                state.RandomState);
            return CreateMovementStep(
                nextState,
                context.OwnerPosition.X,
                state.PatrolTargetX,
                context.CurrentFacing);
        }

        /// <summary>
        /// Stops at the patrol point for a random pause; when it ends, TickPatrolIdle sends the
        /// enemy home, so each patrol goes out once and comes back.
        /// </summary>
        private static EnemyMeleeAiStep EnterPatrolIdle(
            EnemyMeleeAiDefinition definition,
            EnemyMeleeAiState state,
            EnemyMeleeAiContext context)
        {
            uint randomState = state.RandomState;
            float idleDuration = NextRange(
                ref randomState,
                definition.MinimumPatrolIdleDuration,
                definition.MaximumPatrolIdleDuration);
            EnemyMeleeAiState idleState = CreateState(
                state,
                EnemyMeleeAiMode.PatrolIdle,
                state.PatrolTargetX,
                idleDuration,
                0f,
                randomState);

            return CreateStoppedStep(idleState, context.CurrentFacing);
        }

        private static EnemyMeleeAiStep TickPatrolIdle(
            EnemyMeleeAiDefinition definition,
            EnemyMeleeAiState state,
            EnemyMeleeAiContext context)
        {
            float remaining = AdvanceTimer(state.StateTimerRemaining, context.FixedDeltaTime);
            if (remaining <= TimerEpsilon)
            {
                return StartReturningHome(definition, state, context);
            }

            EnemyMeleeAiState nextState = CreateState(
                state,
                EnemyMeleeAiMode.PatrolIdle,
                state.PatrolTargetX,
                remaining,
                0f,
                state.RandomState);
            return CreateStoppedStep(nextState, context.CurrentFacing);
        }

        /// <summary>
        /// Switches to ReturningHome with a fresh timeout and evaluates it at once, so this tick
        /// already yields a move toward home, a rebase or home idle.
        /// </summary>
        private static EnemyMeleeAiStep StartReturningHome(
            EnemyMeleeAiDefinition definition,
            EnemyMeleeAiState state,
            EnemyMeleeAiContext context)
        {
            EnemyMeleeAiState returningState = CreateState(
                state,
                EnemyMeleeAiMode.ReturningHome,
                state.HomePosition.X,
                definition.PatrolTravelTimeout,
                0f,
                state.RandomState);
            return TickReturningHome(definition, returningState, context);
        }

        /// <summary>
        /// Walks toward home X, but adopts the current position as the new home in two cases: when
        /// grounded at a height that differs from home by more than PatrolArrivalDistance, or when
        /// grounded without progress until the timeout runs out. While airborne the timer is
        /// frozen.
        /// </summary>
        private static EnemyMeleeAiStep TickReturningHome(
            EnemyMeleeAiDefinition definition,
            EnemyMeleeAiState state,
            EnemyMeleeAiContext context)
        {
            float verticalDelta = state.HomePosition.Y - context.OwnerPosition.Y;
            // E.g. home Y 0, arrival distance 0.5, grounded at Y 2: the gap of 2 exceeds 0.5, so
            // home is rebased at once instead of walking to an X on another level.
            if (context.IsGrounded && Math.Abs(verticalDelta) > definition.PatrolArrivalDistance)
            {
                return RebaseHome(definition, state, context);
            }

            float deltaToHome = state.HomePosition.X - context.OwnerPosition.X;
            if (Math.Abs(deltaToHome) <= definition.PatrolArrivalDistance)
            {
                return EnterHomeIdle(definition, state, context);
            }

            float remaining = state.StateTimerRemaining;
            if (context.IsGrounded)
            {
                // Each tick of real progress refills the timeout, so only an unbroken stretch with
                // no progress for the whole timeout triggers a rebase.
                if (IsMovingTowardHome(deltaToHome, context.HorizontalVelocity))
                {
                    remaining = definition.PatrolTravelTimeout;
                }
                else
                {
                    remaining = AdvanceTimer(remaining, context.FixedDeltaTime);
                }

                if (remaining <= TimerEpsilon)
                {
                    return RebaseHome(definition, state, context);
                }
            }

            EnemyMeleeAiState nextState = CreateState(
                state,
                EnemyMeleeAiMode.ReturningHome,
                state.HomePosition.X,
                remaining,
                0f,
                state.RandomState);
            return CreateMovementStep(
                nextState,
                context.OwnerPosition.X,
                state.HomePosition.X,
                context.CurrentFacing);
        }

        /// <summary>
        /// Replaces home with the owner's current position, Y included, and starts a home idle
        /// there; the state is built directly because CreateState would copy the old home.
        /// </summary>
        private static EnemyMeleeAiStep RebaseHome(
            EnemyMeleeAiDefinition definition,
            EnemyMeleeAiState state,
            EnemyMeleeAiContext context)
        {
            uint randomState = state.RandomState;
            float idleDuration = NextRange(
                ref randomState,
                definition.MinimumHomeIdleDuration,
                definition.MaximumHomeIdleDuration);
            Core.Space.WorldPosition2D rebasedHome = context.OwnerPosition;
            EnemyMeleeAiState rebasedState = new EnemyMeleeAiState(
                rebasedHome,
                EnemyMeleeAiMode.HomeIdle,
                rebasedHome.X,
                idleDuration,
                0f,
                randomState);

            return CreateStoppedStep(rebasedState, context.CurrentFacing);
        }

        /// <summary>
        /// True only when the speed reaches ReturnProgressSpeedThreshold and its sign matches the
        /// direction to home; e.g. delta -4 with velocity -1 gives a positive product, while
        /// velocity 0.01 is too slow to count.
        /// </summary>
        private static bool IsMovingTowardHome(
            float deltaToHome,
            float horizontalVelocity)
        {
            if (Math.Abs(horizontalVelocity) < ReturnProgressSpeedThreshold)
            {
                return false;
            }

            return (horizontalVelocity * deltaToHome) > 0f;
        }

        /// <summary>
        /// Arrived home: picks a new random idle, after which TickHomeIdle starts another patrol.
        /// </summary>
        private static EnemyMeleeAiStep EnterHomeIdle(
            EnemyMeleeAiDefinition definition,
            EnemyMeleeAiState state,
            EnemyMeleeAiContext context)
        {
            uint randomState = state.RandomState;
            float idleDuration = NextRange(
                ref randomState,
                definition.MinimumHomeIdleDuration,
                definition.MaximumHomeIdleDuration);
            EnemyMeleeAiState idleState = CreateState(
                state,
                EnemyMeleeAiMode.HomeIdle,
                state.HomePosition.X,
                idleDuration,
                0f,
                randomState);

            return CreateStoppedStep(idleState, context.CurrentFacing);
        }

        /// <summary>
        /// Handles combat. The enemy leaves for home when the target is gone or outside
        /// DisengageRadius. Without line of sight it stands facing the target until the grace timer
        /// runs out. With too large a vertical gap it stands but keeps full grace. Otherwise it
        /// attacks inside the hold distance or moves toward the target.
        /// </summary>
        private static EnemyMeleeAiStep TickEngaged(
            EnemyMeleeAiDefinition definition,
            EnemyMeleeAiState state,
            EnemyMeleeAiContext context)
        {
            if (!context.HasTarget)
            {
                return StartReturningHome(definition, state, context);
            }

            // Engagement measures to Target.TargetPoint, while CanAcquireTarget measures to
            // Target.Position.
            float deltaX = context.Target.TargetPoint.X - context.OwnerPosition.X;
            float deltaY = context.Target.TargetPoint.Y - context.OwnerPosition.Y;
            // Facing is resolved before any branch, so stopped and attacking results still turn
            // toward the target.
            HorizontalFacing trackingFacing = ResolveFacing(deltaX, context.CurrentFacing);

            if (!IsInsideRadius(deltaX, deltaY, definition.DisengageRadius))
            {
                return StartReturningHome(definition, state, context);
            }

            if (!context.HasLineOfSight)
            {
                float lostSightRemaining = AdvanceTimer(
                    state.LostSightRemaining,
                    context.FixedDeltaTime);
                if (lostSightRemaining <= TimerEpsilon)
                {
                    return StartReturningHome(definition, state, context);
                }

                // Holding is cleared, so once sight returns the enemy must close to the preferred
                // distance again before attacking.
                EnemyMeleeAiState hiddenTargetState = CreateState(
                    state,
                    EnemyMeleeAiMode.Engaged,
                    state.PatrolTargetX,
                    0f,
                    lostSightRemaining,
                    state.RandomState,
                    false);
                return CreateStoppedStep(hiddenTargetState, trackingFacing);
            }

            if (Math.Abs(deltaY) > definition.MaximumEngagementVerticalDelta)
            {
                EnemyMeleeAiState verticalGapState = CreateState(
                    state,
                    EnemyMeleeAiMode.Engaged,
                    state.PatrolTargetX,
                    0f,
                    definition.LostSightGraceDuration,
                    state.RandomState,
                    false);
                return CreateStoppedStep(verticalGapState, trackingFacing);
            }

            // Hysteresis: the enemy must close to PreferredDistance to start attacking, but while
            // holding it keeps attacking out to the full AttackRadius; e.g. radius 2 and fraction
            // 0.75 start attacks at 1.5 and keep them until the target is beyond 2.
            float holdDistance = state.IsHoldingAttackRange
                ? context.AttackRadius
                : context.PreferredDistance;
            // Without a targeting observation the enemy never attacks and keeps approaching.
            bool inAttackWindow = context.HasTargetingObservation &&
                context.TargetDistance <= holdDistance;
            EnemyMeleeAiState nextState = CreateState(
                state,
                EnemyMeleeAiMode.Engaged,
                state.PatrolTargetX,
                0f,
                definition.LostSightGraceDuration,
                state.RandomState,
                inAttackWindow);
            if (inAttackWindow)
            {
                return new EnemyMeleeAiStep(
                    nextState,
                    new EnemyControlIntent(0f, true, trackingFacing));
            }

            // Chases at full speed toward the target, or stands when already aligned within
            // FacingDeadZone.
            float horizontalMove = Math.Abs(deltaX) <= FacingDeadZone
                ? 0f
                : (deltaX < 0f ? -1f : 1f);
            return new EnemyMeleeAiStep(
                nextState,
                new EnemyControlIntent(
                    horizontalMove,
                    false,
                    trackingFacing));
        }

        /// <summary>
        /// Acquisition needs a target with line of sight, a vertical gap within
        /// MaximumEngagementVerticalDelta and distance within AggroRadius; leaving is governed
        /// separately by DisengageRadius.
        /// </summary>
        private static bool CanAcquireTarget(
            EnemyMeleeAiDefinition definition,
            EnemyMeleeAiContext context)
        {
            if (!context.HasVisibleTarget)
            {
                return false;
            }

            float deltaX = context.Target.Position.X - context.OwnerPosition.X;
            float deltaY = context.Target.Position.Y - context.OwnerPosition.Y;
            if (Math.Abs(deltaY) > definition.MaximumEngagementVerticalDelta)
            {
                return false;
            }

            return IsInsideRadius(deltaX, deltaY, definition.AggroRadius);
        }

        /// <summary>
        /// Arrival is one-sided in the direction of travel, so overshooting still counts; e.g. home
        /// 0, target 5, arrival 0.5: any X from 4.5 upward has arrived. A target on home itself
        /// falls back to a symmetric distance check.
        /// </summary>
        private static bool HasReachedPatrolTarget(
            EnemyMeleeAiDefinition definition,
            EnemyMeleeAiState state,
            float ownerX)
        {
            float homeX = state.HomePosition.X;
            float targetX = state.PatrolTargetX;

            if (targetX > homeX + TimerEpsilon)
            {
                return ownerX >= targetX - definition.PatrolArrivalDistance;
            }

            if (targetX < homeX - TimerEpsilon)
            {
                return ownerX <= targetX + definition.PatrolArrivalDistance;
            }

            return Math.Abs(ownerX - targetX) <= definition.PatrolArrivalDistance;
        }

        /// <summary>
        /// Returns a full-speed step toward targetX, or a stopped step within FacingDeadZone;
        /// facing follows the direction of travel.
        /// </summary>
        private static EnemyMeleeAiStep CreateMovementStep(
            EnemyMeleeAiState state,
            float ownerX,
            float targetX,
            HorizontalFacing currentFacing)
        {
            float deltaX = targetX - ownerX;
            HorizontalFacing facing = ResolveFacing(deltaX, currentFacing);
            if (Math.Abs(deltaX) <= FacingDeadZone)
            {
                return CreateStoppedStep(state, facing);
            }

            return new EnemyMeleeAiStep(
                state,
                new EnemyControlIntent(
                    deltaX < 0f ? -1f : 1f,
                    false,
                    facing));
        }

        private static EnemyMeleeAiStep CreateStoppedStep(
            EnemyMeleeAiState state,
            HorizontalFacing facing)
        {
            return new EnemyMeleeAiStep(
                state,
                EnemyControlIntent.Stopped(facing));
        }

        /// <summary>
        /// Keeps the source's home position and clears attack-range holding; only TickEngaged
        /// passes that flag itself.
        /// </summary>
        private static EnemyMeleeAiState CreateState(
            EnemyMeleeAiState source,
            EnemyMeleeAiMode mode,
            float patrolTargetX,
            float stateTimerRemaining,
            float lostSightRemaining,
            uint randomState)
        {
            return CreateState(
                source,
                mode,
                patrolTargetX,
                stateTimerRemaining,
                lostSightRemaining,
                randomState,
                false);
        }

        private static EnemyMeleeAiState CreateState(
            EnemyMeleeAiState source,
            EnemyMeleeAiMode mode,
            float patrolTargetX,
            float stateTimerRemaining,
            float lostSightRemaining,
            uint randomState,
            bool isHoldingAttackRange)
        {
            return new EnemyMeleeAiState(
                source.HomePosition,
                mode,
                patrolTargetX,
                stateTimerRemaining,
                lostSightRemaining,
                randomState,
                isHoldingAttackRange);
        }

        private static HorizontalFacing ResolveFacing(
            float deltaX,
            HorizontalFacing currentFacing)
        {
            if (Math.Abs(deltaX) <= FacingDeadZone)
            {
                return currentFacing;
            }

            return deltaX < 0f ? HorizontalFacing.Left : HorizontalFacing.Right;
        }

        private static bool IsInsideRadius(float deltaX, float deltaY, float radius)
        {
            // Compares squared distances in double, which avoids a square root and keeps large
            // float deltas from overflowing when squared.
            double distanceSquared = ((double)deltaX * deltaX) +
                                     ((double)deltaY * deltaY);
            double radiusSquared = (double)radius * radius;
            return distanceSquared <= radiusSquared;
        }

        private static float AdvanceTimer(float remaining, float fixedDeltaTime)
        {
            return Math.Max(0f, remaining - fixedDeltaTime);
        }

        /// <summary>
        /// Maps a unit draw in [0,1) linearly between minimum and maximum, in double; e.g. 0.5
        /// between 2 and 4 gives 3.
        /// </summary>
        private static float NextRange(ref uint randomState, float minimum, float maximum)
        {
            float unit = NextRandom01(ref randomState);
            double range = (double)maximum - minimum;
            return (float)(minimum + (range * unit));
        }

        private static float NextRandom01(ref uint randomState)
        {
            // Keeps the low 24 bits and divides by 2^24, so the value is exact in float and lies
            // in [0,1).
            return (float)(NextRandom(ref randomState) & 0xFFFFFFu) / 16777216f;
        }

        /// <summary>
        /// Xorshift32 step with shifts 13, 17 and 5; the new state is written back through ref and
        /// also returned as the raw draw.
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
            return randomState == 0 ? DefaultRandomState : randomState;
        }

        private static void EnsureDefinition(EnemyMeleeAiDefinition definition)
        {
            if (!definition.IsInitialized)
            {
                throw new ArgumentException(
                    "Определение AI должно быть инициализировано.",
                    nameof(definition));
            }
        }

        private static void EnsureState(EnemyMeleeAiState state)
        {
            if (!state.IsInitialized)
            {
                throw new ArgumentException(
                    "Состояние AI должно быть инициализировано.",
                    nameof(state));
            }
        }

        private static void EnsureContext(EnemyMeleeAiContext context)
        {
            if (!context.IsInitialized)
            {
                throw new ArgumentException(
                    "Контекст AI должен быть инициализирован.",
                    nameof(context));
            }
        }
    }
}
