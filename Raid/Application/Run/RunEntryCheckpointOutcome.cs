/*
 * A small value result for a room-entry checkpoint, either saved or failed with a failure
 * category. Initialized values come only from Saved and Failed. A default-constructed value
 * reports neither saved nor failed, and reading its Failure throws.
 */
using System;

namespace Raid.Application.Run
{
    /// <summary>
    /// Компактный результат попытки сохранить adjusted Run перед входом в room.
    /// </summary>
    /// <remarks>
    /// Failure несёт только category ошибки; пути и internal exception presentation не раскрываются.
    /// </remarks>
    public readonly struct RunEntryCheckpointOutcome
    {
        /// <summary>
        /// Stays false in default(RunEntryCheckpointOutcome), which tells an unset value apart from
        /// Saved, whose failure is None.
        /// </summary>
        private readonly bool _isInitialized;
        private readonly RunEntryCheckpointFailure _failure;

        private RunEntryCheckpointOutcome(RunEntryCheckpointFailure failure)
        {
            _failure = failure;
            _isInitialized = true;
        }

        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// For a default value, both IsSaved and IsFailure are false.
        /// </summary>
        public bool IsSaved => _isInitialized && _failure == RunEntryCheckpointFailure.None;

        public bool IsFailure =>
            _isInitialized && _failure != RunEntryCheckpointFailure.None;

        /// <exception cref="InvalidOperationException">
        /// Результат default-constructed или успешен.
        /// </exception>
        public RunEntryCheckpointFailure Failure
        {
            get
            {
                // The initialization check runs first, so a default value reports that it was
                // never set rather than that it succeeded.
                EnsureInitialized();
                if (!IsFailure)
                {
                    throw new InvalidOperationException(
                        "Ошибка недоступна для успешного checkpoint.");
                }

                return _failure;
            }
        }

        public static RunEntryCheckpointOutcome Saved => new RunEntryCheckpointOutcome(
            RunEntryCheckpointFailure.None);

        /// <exception cref="ArgumentException">
        /// <paramref name="failure" /> равен <see cref="RunEntryCheckpointFailure.None" />.
        /// </exception>
        public static RunEntryCheckpointOutcome Failed(RunEntryCheckpointFailure failure)
        {
            // None is reserved for Saved, so a Failed value can never read as saved.
            if (failure == RunEntryCheckpointFailure.None)
            {
                throw new ArgumentException(
                    "Ошибка checkpoint должна быть определена.",
                    nameof(failure));
            }

            return new RunEntryCheckpointOutcome(failure);
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    "Результат room-entry checkpoint не был инициализирован.");
            }
        }
    }
}
