/*
 * Advances a summoner's aggro radius and engagement flag one fixed tick at a time, as pure
 * functions over immutable state. CreateInitialState must supply the first state, because
 * FixedTick rejects an uninitialized one. Each FixedTick returns a new state and an attack
 * request, and the caller keeps that state for the next tick. A target is engaged when it lies
 * within the current radius. The radius then moves toward EngagedAggroRadius over ExpandDuration,
 * or back toward BaseAggroRadius over ReturnDuration. Because the test uses the radius as it
 * stands, a growing radius holds an engaged target longer, and a shrinking one can still re-engage
 * it.
 */
using System;
using Raid.Core.Space;

namespace Raid.Gameplay.Enemies.Summoner
{
    /// <summary>
    /// Deterministic aggro-radius state machine for a summoner enemy.
    /// </summary>
    public static class EnemySummonerAi
    {
        /// <summary>
        /// Durations at or below this count as zero, so MoveRadius snaps to the target instead of
        /// dividing by a near-zero value.
        /// </summary>
        private const float DurationEpsilon = 0.0001f;

        /// <summary>
        /// Starts disengaged at BaseAggroRadius, and throws if the definition is uninitialized.
        /// </summary>
        public static EnemySummonerAiState CreateInitialState(EnemySummonerAiDefinition definition)
        {
            EnsureDefinition(definition);

            return new EnemySummonerAiState(
                isEngaged: false,
                currentAggroRadius: definition.BaseAggroRadius);
        }

        public static EnemySummonerAiStep FixedTick(
            EnemySummonerAiDefinition definition,
            EnemySummonerAiState state,
            EnemySummonerAiContext context)
        {
            EnsureDefinition(definition);
            if (!state.IsInitialized)
            {
                throw new ArgumentException("Summoner AI state должен быть инициализирован.", "state");
            }

            // Engagement is tested against this tick's starting radius, not the radius being moved
            // toward.
            bool isEngaged = IsTargetInsideRadius(context, state.CurrentAggroRadius);
            float targetRadius = isEngaged
                ? definition.EngagedAggroRadius
                : definition.BaseAggroRadius;
            float duration = isEngaged
                ? definition.ExpandDuration
                : definition.ReturnDuration;

            float nextRadius = MoveRadius(
                state.CurrentAggroRadius,
                targetRadius,
                definition,
                duration,
                context.FixedDeltaTime);

            // The attack request is exactly the engagement flag, which meets the step
            // constructor's rule that an attack requires an engaged state.
            return new EnemySummonerAiStep(new EnemySummonerAiState(isEngaged, nextRadius), isEngaged);
        }

        private static bool IsTargetInsideRadius(EnemySummonerAiContext context, float radius)
        {
            // A missing target never engages.
            if (!context.Target.IsInitialized)
            {
                return false;
            }

            // Coordinates are widened to double before subtracting and squaring, so large values
            // lose less precision. Comparing squares avoids a square root, and a target exactly on
            // the edge counts as inside.
            double deltaX = (double)context.Target.Position.X - (double)context.OwnerPosition.X;
            double deltaY = (double)context.Target.Position.Y - (double)context.OwnerPosition.Y;
            double distanceSquared = deltaX * deltaX + deltaY * deltaY;
            double radiusSquared = (double)radius * (double)radius;
            return distanceSquared <= radiusSquared;
        }

        private static float MoveRadius(
            float current,
            float target,
            EnemySummonerAiDefinition definition,
            float duration,
            float fixedDeltaTime)
        {
            // Already at the goal, so nothing moves.
            if (current == target)
            {
                return current;
            }

            if (duration <= DurationEpsilon)
            {
                return target;
            }

            float radiusRange = definition.EngagedAggroRadius - definition.BaseAggroRadius;
            // When the engaged radius is not larger than the base, there is no span to spread over
            // time, so the radius jumps straight to the target.
            if (radiusRange <= 0f)
            {
                return target;
            }

            // Speed is the full base-to-engaged span divided by the duration, so a complete
            // transition takes that long in either direction. Example: base 5, engaged 8,
            // ExpandDuration 0.5 and dt 0.02 give 3 / 0.5 * 0.02 = 0.12 per tick, reaching 8 after
            // 25 ticks. Min and Max clamp the last step so it never overshoots.
            float maximumStep = radiusRange / duration * fixedDeltaTime;
            if (current < target)
            {
                return Math.Min(target, current + maximumStep);
            }

            return Math.Max(target, current - maximumStep);
        }

        private static void EnsureDefinition(EnemySummonerAiDefinition definition)
        {
            if (!definition.IsInitialized)
            {
                throw new ArgumentException("Summoner AI definition должен быть инициализирован.", "definition");
            }
        }
    }

    /// <summary>
    /// Per-tick inputs for FixedTick: elapsed time, the summoner's position and the target
    /// snapshot. A zero delta leaves the radius unchanged unless one of MoveRadius's snap cases
    /// applies.
    /// </summary>
    public readonly struct EnemySummonerAiContext
    {
        public EnemySummonerAiContext(
            float fixedDeltaTime,
            WorldPosition2D ownerPosition,
            EnemyTargetSnapshot target)
        {
            // Rejects NaN, infinities and negative values, which would otherwise feed straight
            // into the radius step.
            if (!IsNonNegativeFinite(fixedDeltaTime))
            {
                throw new ArgumentOutOfRangeException(
                    "fixedDeltaTime",
                    fixedDeltaTime,
                    "Fixed delta time должен быть конечным и неотрицательным.");
            }

            FixedDeltaTime = fixedDeltaTime;
            OwnerPosition = ownerPosition;
            Target = target;
        }

        public float FixedDeltaTime
        {
            get;
        }

        public WorldPosition2D OwnerPosition
        {
            get;
        }

        public EnemyTargetSnapshot Target
        {
            get;
        }

        private static bool IsNonNegativeFinite(float value)
        {
            return !float.IsNaN(value)
                && !float.IsInfinity(value)
                && value >= 0f;
        }
    }

    /// <summary>
    /// Result of one AI tick: the next state to keep and whether an attack is requested.
    /// </summary>
    public readonly struct EnemySummonerAiStep
    {
        public EnemySummonerAiStep(EnemySummonerAiState state, bool attackRequested)
        {
            if (!state.IsInitialized)
            {
                throw new ArgumentException("Summoner AI state должен быть инициализирован.", "state");
            }

            // An attack request may only come with an engaged state.
            if (attackRequested && !state.IsEngaged)
            {
                throw new ArgumentException("Атака Summoner-а требует активного aggro-state.", "attackRequested");
            }

            State = state;
            AttackRequested = attackRequested;
        }

        public EnemySummonerAiState State
        {
            get;
        }

        public bool AttackRequested
        {
            get;
        }
    }
}
