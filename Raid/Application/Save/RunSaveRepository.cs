/*
 * Turns a run save document into a payload through the serializer and hands it to the store.
 * Loading walks the reverse path: store read, deserialization, then validation into a
 * RunSaveDocument. Each stage's failure type is translated into this class's own failure values,
 * so callers see one error enum per operation. Loading tries the primary file first and reads the
 * backup only when the primary fails at any stage; availability is answered by running a full
 * load.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Raid.Core.Results;

namespace Raid.Application.Save
{
    /// <summary>
    /// Пишет и читает документ сохранения Run через store, serializer и validator. При чтении
    /// primary, который не удалось прочитать или проверить, заменяется backup-копией.
    /// </summary>
    public sealed class RunSaveRepository : IRunSaveStatusQuery
    {
        private readonly IRunSaveStore _store;
        private readonly IRunSaveSerializer _serializer;
        private readonly IRunSaveValidator _validator;

        public RunSaveRepository(
            IRunSaveStore store,
            IRunSaveSerializer serializer,
            IRunSaveValidator validator)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        }

        public async Task<Result<RunSaveWriteResult, RunSaveSaveFailure>> SaveAsync(
            RunSaveDocument document,
            CancellationToken cancellationToken)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // A serialization failure ends the save before the store is touched, so nothing is
            // written.
            Result<string, RunSaveSerializationFailure> payload = _serializer.Serialize(document);
            if (payload.IsFailure)
            {
                return Result<RunSaveWriteResult, RunSaveSaveFailure>.Failure(
                    RunSaveSaveFailure.SerializationFailed);
            }

            // Every store failure, whatever its kind, is reported as the single StoreFailure
            // value; a success passes the store's write result through unchanged.
            Result<RunSaveWriteResult, RunSaveStoreFailure> writeResult =
                await _store.WriteAsync(payload.Value, cancellationToken);
            return writeResult.IsSuccess
                ? Result<RunSaveWriteResult, RunSaveSaveFailure>.Success(writeResult.Value)
                : Result<RunSaveWriteResult, RunSaveSaveFailure>.Failure(RunSaveSaveFailure.StoreFailure);
        }

        /// <summary>
        /// Reads the primary copy and falls back to the backup. A read failure ranks above
        /// invalid content, since an unreadable file may still hold a good save; NotFound is
        /// returned only when neither copy exists.
        /// </summary>
        public async Task<Result<(RunSaveDocument Document, RunSaveLoadSource Source), RunSaveLoadFailure>> LoadAsync(
            CancellationToken cancellationToken)
        {
            Result<RunSaveDocument, RunSaveLoadFailure> primary =
                await ReadAsync(RunSaveFileKind.Primary, cancellationToken);
            // A valid primary returns at once and the backup is never read.
            if (primary.IsSuccess)
            {
                return LoadSuccess(primary.Value, RunSaveLoadSource.Primary);
            }

            Result<RunSaveDocument, RunSaveLoadFailure> backup =
                await ReadAsync(RunSaveFileKind.Backup, cancellationToken);
            if (backup.IsSuccess)
            {
                return LoadSuccess(backup.Value, RunSaveLoadSource.Backup);
            }

            // Primary NotFound with backup NoValidSave gives NoValidSave; primary NoValidSave with
            // backup StoreFailure gives StoreFailure; both NotFound gives NotFound.
            RunSaveLoadFailure failure =
                primary.Error == RunSaveLoadFailure.StoreFailure || backup.Error == RunSaveLoadFailure.StoreFailure
                    ? RunSaveLoadFailure.StoreFailure
                    : primary.Error == RunSaveLoadFailure.NotFound && backup.Error == RunSaveLoadFailure.NotFound
                        ? RunSaveLoadFailure.NotFound
                        : RunSaveLoadFailure.NoValidSave;
            return Result<(RunSaveDocument Document, RunSaveLoadSource Source), RunSaveLoadFailure>.Failure(failure);
        }

        /// <summary>
        /// Performs a complete load, including deserialization and validation, so a file that
        /// exists but fails its checks reports Invalid rather than available.
        /// </summary>
        public async Task<RunSaveAvailability> GetAvailabilityAsync(CancellationToken cancellationToken)
        {
            var loadResult = await LoadAsync(cancellationToken);
            if (loadResult.IsSuccess)
            {
                return loadResult.Value.Source == RunSaveLoadSource.Primary
                    ? RunSaveAvailability.AvailablePrimary
                    : RunSaveAvailability.AvailableBackup;
            }

            // The default branch covers StoreFailure and any other failure value, mapping them all
            // to ReadFailure.
            switch (loadResult.Error)
            {
                case RunSaveLoadFailure.NotFound:
                    return RunSaveAvailability.Missing;
                case RunSaveLoadFailure.NoValidSave:
                    return RunSaveAvailability.Invalid;
                default:
                    return RunSaveAvailability.ReadFailure;
            }
        }

        /// <summary>
        /// Passes straight to the store with no fallback and no translation of its failure.
        /// </summary>
        public Task<Result<RunSaveDeleteResult, RunSaveStoreFailure>> DeleteAsync(
            CancellationToken cancellationToken)
        {
            return _store.DeleteAsync(cancellationToken);
        }

        /// <summary>
        /// The stage order fixes the mapping: only a store error can yield NotFound or
        /// StoreFailure, while a payload that fails to deserialize or to validate yields
        /// NoValidSave.
        /// </summary>
        private async Task<Result<RunSaveDocument, RunSaveLoadFailure>> ReadAsync(
            RunSaveFileKind fileKind,
            CancellationToken cancellationToken)
        {
            Result<string, RunSaveStoreFailure> payload = await _store.ReadAsync(fileKind, cancellationToken);
            if (payload.IsFailure)
            {
                return Result<RunSaveDocument, RunSaveLoadFailure>.Failure(
                    payload.Error == RunSaveStoreFailure.NotFound
                        ? RunSaveLoadFailure.NotFound
                        : RunSaveLoadFailure.StoreFailure);
            }

            Result<RunSaveData, RunSaveSerializationFailure> data = _serializer.Deserialize(payload.Value);
            if (data.IsFailure)
            {
                return Result<RunSaveDocument, RunSaveLoadFailure>.Failure(RunSaveLoadFailure.NoValidSave);
            }

            Result<RunSaveDocument, RunSaveValidationFailure> document = _validator.Validate(data.Value);
            return document.IsSuccess
                ? Result<RunSaveDocument, RunSaveLoadFailure>.Success(document.Value)
                : Result<RunSaveDocument, RunSaveLoadFailure>.Failure(RunSaveLoadFailure.NoValidSave);
        }

        /// <summary>
        /// Pairs the document with the copy it came from, which GetAvailabilityAsync uses to tell
        /// primary from backup.
        /// </summary>
        private static Result<(RunSaveDocument Document, RunSaveLoadSource Source), RunSaveLoadFailure> LoadSuccess(
            RunSaveDocument document,
            RunSaveLoadSource source)
        {
            return Result<(RunSaveDocument Document, RunSaveLoadSource Source), RunSaveLoadFailure>.Success(
                (document, source));
        }
    }
}
