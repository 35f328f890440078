/*
 * Pairs the scene transition of a room entry that actually happened with the outcome of its
 * checkpoint save. The constructor accepts only initialized values of both, so a result built here
 * never holds default-constructed structs.
 */
using System;
using Raid.Application.SceneFlow;

namespace Raid.Application.Run
{
    /// <summary>
    /// Scene transition и checkpoint outcome одного совершённого room entry.
    /// </summary>
    public sealed class RunSceneEntryResult
    {
        public RunSceneEntryResult(
            SceneTransitionResult transitionResult,
            RunEntryCheckpointOutcome checkpointOutcome)
        {
            // The transition is checked before the checkpoint, so when both are default the
            // exception names transitionResult.
            if (!transitionResult.IsInitialized)
            {
                throw new ArgumentException(
                    "Результат scene transition должен быть инициализирован.",
                    nameof(transitionResult));
            }

            if (!checkpointOutcome.IsInitialized)
            {
                throw new ArgumentException(
                    "Результат room-entry checkpoint должен быть инициализирован.",
                    nameof(checkpointOutcome));
            }

            TransitionResult = transitionResult;
            CheckpointOutcome = checkpointOutcome;
        }

        public SceneTransitionResult TransitionResult { get; }

        /// <summary>
        /// Результат checkpoint действительно посещённого room.
        /// </summary>
        public RunEntryCheckpointOutcome CheckpointOutcome { get; }
    }
}
