using System;
using Raid.Application.Save;

namespace Raid.Application.Run
{
    /// <summary>
    /// Результат Main Menu continuation use case application-слоя.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="loadResult" /> равен null.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="checkpointOutcome" /> не инициализирован.
    /// </exception>
    public sealed class RunContinueEntryResult
    {
        /// <summary>
        /// Both arguments are validated here, so every constructed instance carries a load result
        /// and a checkpoint outcome that is either saved or a named failure.
        /// </summary>
        public RunContinueEntryResult(
            RunSessionLoadResult loadResult,
            RunEntryCheckpointOutcome checkpointOutcome)
        {
            LoadResult = loadResult ?? throw new ArgumentNullException(nameof(loadResult));
            // A default struct reports neither IsSaved nor IsFailure, so it is refused here rather
            // than leaking an unknowable state to callers.
            if (!checkpointOutcome.IsInitialized)
            {
                throw new ArgumentException(
                    "Результат room-entry checkpoint должен быть инициализирован.",
                    nameof(checkpointOutcome));
            }

            CheckpointOutcome = checkpointOutcome;
        }

        public RunSessionLoadResult LoadResult { get; }

        /// <summary>
        /// Результат room-entry checkpoint.
        /// </summary>
        public RunEntryCheckpointOutcome CheckpointOutcome { get; }
    }
}
