/*
 * Keeps one run save as JSON text in a root directory, with a primary file, a backup and a
 * temporary file side by side. A write goes to the temporary file first, is flushed to disk and is
 * then swapped into the primary. When a primary already exists, File.Replace moves the old one to
 * the backup, so the backup holds the save before the latest write. Reads open the primary or the
 * backup depending on the kind asked for, and deletion removes all three files. The expected
 * file-system exceptions become RunSaveStoreFailure values, while bad arguments and cancellation
 * are thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.Save;
using Raid.Core.Results;

namespace Raid.Infrastructure.Save
{
    /// <summary>
    /// Файловое хранилище сохранения забега.
    /// </summary>
    public sealed class FileRunSaveStore :
        IRunSaveStore
    {
        private const string PrimaryFileName =
            "run.json";

        private const string TemporaryFileName =
            "run.tmp.json";

        private const string BackupFileName =
            "run.backup.json";

        private const int BufferSize = 4096;

        /// <summary>
        /// Files are written as UTF-8 with no byte order mark; on reading, the StreamReader is
        /// created with BOM detection on, so a file that does start with a mark is still decoded.
        /// </summary>
        private static readonly Encoding
            Utf8WithoutBom =
                new UTF8Encoding(false);

        public FileRunSaveStore(
            string rootDirectoryPath)
        {
            if (string.IsNullOrWhiteSpace(
                    rootDirectoryPath))
            {
                throw new ArgumentException(
                    "Путь хранилища не может быть пустым.",
                    nameof(rootDirectoryPath));
            }

            // GetFullPath resolves a relative path against the current directory once, here, so
            // the three derived paths stay fixed even if the process later changes its current
            // directory.
            RootDirectoryPath =
                Path.GetFullPath(
                    rootDirectoryPath);

            PrimaryPath =
                Path.Combine(
                    RootDirectoryPath,
                    PrimaryFileName);

            TemporaryPath =
                Path.Combine(
                    RootDirectoryPath,
                    TemporaryFileName);

            BackupPath =
                Path.Combine(
                    RootDirectoryPath,
                    BackupFileName);
        }

        public string RootDirectoryPath
        {
            get;
        }

        public string PrimaryPath
        {
            get;
        }

        public string TemporaryPath
        {
            get;
        }

        public string BackupPath
        {
            get;
        }

        public async Task<
            Result<
                string,
                RunSaveStoreFailure
            >
        > ReadAsync(
            RunSaveFileKind fileKind,
            CancellationToken cancellationToken)
        {
            // ReadAsync is async, so this cancellation and the ArgumentOutOfRangeException from
            // GetPath reach the caller through the returned task rather than as a failure result.
            cancellationToken.ThrowIfCancellationRequested();

            string path =
                GetPath(fileKind);

            try
            {
                // FileShare.Read lets other readers open the file, but a writer holding it
                // exclusively makes this throw an IOException, reported as IoFailure.
                using (
                    FileStream stream =
                        new FileStream(
                            path,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.Read,
                            BufferSize,
                            FileOptions.Asynchronous |
                            FileOptions.SequentialScan))
                using (
                    StreamReader reader =
                        new StreamReader(
                            stream,
                            Utf8WithoutBom,
                            true,
                            BufferSize,
                            false))
                {
                    // The token is not passed to the read, so the whole file is read first and
                    // cancellation is only noticed by the check below, which discards the payload.
                    // An empty file comes back as a successful empty string.
                    string payload =
                        await reader.ReadToEndAsync();

                    cancellationToken
                        .ThrowIfCancellationRequested();

                    return
                        Result<
                                string,
                                RunSaveStoreFailure
                            >
                            .Success(payload);
                }
            }
            catch (FileNotFoundException)
            {
                // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
                // these handlers must stay ahead of the IOException one, or a missing file would
                // be reported as IoFailure.
                return
                    CreateReadFailure(
                        RunSaveStoreFailure.NotFound);
            }
            catch (DirectoryNotFoundException)
            {
                return
                    CreateReadFailure(
                        RunSaveStoreFailure.NotFound);
            }
            catch (UnauthorizedAccessException)
            {
                return
                    CreateReadFailure(
                        RunSaveStoreFailure.AccessDenied);
            }
            catch (IOException)
            {
                return
                    CreateReadFailure(
                        RunSaveStoreFailure
                            .IoFailure);
            }
        }

        public Task<
            Result<
                RunSaveWriteResult,
                RunSaveStoreFailure
            >
        > WriteAsync(
            string payload,
            CancellationToken cancellationToken)
        {
            // WriteAsync is not async: it does all its work synchronously and returns a completed
            // task, so this argument check and the cancellation check below throw directly at the
            // call.
            if (string.IsNullOrWhiteSpace(
                    payload))
            {
                throw new ArgumentException(
                    "Записываемые данные не могут быть пустыми.",
                    nameof(payload));
            }

            // Cancellation is checked only here; once the try block starts, the write and the swap
            // run to the end.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                Directory.CreateDirectory(
                    RootDirectoryPath);

                // Removes a temporary file left by an earlier interrupted write. Its errors are
                // ignored, and FileMode.Create below truncates any file that remains.
                TryDeleteTemporaryFile();

                byte[] bytes =
                    Utf8WithoutBom.GetBytes(
                        payload);

                using (
                    FileStream stream =
                        new FileStream(
                            TemporaryPath,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.None,
                            BufferSize,
                            FileOptions.None))
                {
                    stream.Write(
                        bytes,
                        0,
                        bytes.Length);

                    // Flush(true) asks the OS to push the bytes to disk before the swap, so the
                    // swap does not put in place a file whose contents are still only in OS
                    // buffers.
                    stream.Flush(true);
                }

                // The check and the swap are two separate steps; another process creating or
                // deleting the primary in between makes Replace or Move throw an IOException,
                // which is reported as IoFailure.
                bool hadPrimary =
                    File.Exists(PrimaryPath);

                if (hadPrimary)
                {
                    // Replace puts the temporary file at PrimaryPath and moves the previous
                    // primary to BackupPath, overwriting any older backup; the final true ignores
                    // errors in merging file metadata. Example: saves A and then B leave primary B
                    // and backup A, and a third save C leaves primary C and backup B.
                    File.Replace(
                        TemporaryPath,
                        PrimaryPath,
                        BackupPath,
                        true);
                }
                else
                {
                    // With no primary there is nothing to back up, so any backup left from earlier
                    // saves stays as it is.
                    File.Move(
                        TemporaryPath,
                        PrimaryPath);
                }

                // hadPrimary is true only when the Replace branch ran, and that is the only branch
                // that writes BackupPath.
                return
                    Task.FromResult(
                        Result<
                                RunSaveWriteResult,
                                RunSaveStoreFailure
                            >
                            .Success(
                                new RunSaveWriteResult(
                                    hadPrimary)));
            }
            catch (OperationCanceledException)
            {
                TryDeleteTemporaryFile();

                throw;
            }
            catch (UnauthorizedAccessException)
            {
                // Each failure path deletes the temporary file so that a half-written file is not
                // left next to the primary.
                TryDeleteTemporaryFile();

                return
                    Task.FromResult(
                        CreateWriteFailure(
                            RunSaveStoreFailure
                                .AccessDenied));
            }
            catch (PlatformNotSupportedException)
            {
                // File.Replace can throw PlatformNotSupportedException where the platform lacks
                // the operation; it is reported as a plain IoFailure.
                TryDeleteTemporaryFile();

                return
                    Task.FromResult(
                        CreateWriteFailure(
                            RunSaveStoreFailure
                                .IoFailure));
            }
            catch (IOException)
            {
                TryDeleteTemporaryFile();

                return
                    Task.FromResult(
                        CreateWriteFailure(
                            RunSaveStoreFailure
                                .IoFailure));
            }
        }

        public Task<
            Result<
                RunSaveDeleteResult,
                RunSaveStoreFailure
            >
        > DeleteAsync(
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Deletion goes primary, backup, then temporary. If a later step throws, the
                // earlier deletions stay done and a failure is still returned, for example with
                // the primary gone but AccessDenied on the backup.
                bool primaryDeleted =
                    DeleteIfExists(PrimaryPath);

                bool backupDeleted =
                    DeleteIfExists(BackupPath);

                // The result for the temporary file is dropped; only the primary and backup flags
                // go into RunSaveDeleteResult.
                DeleteIfExists(TemporaryPath);

                return
                    Task.FromResult(
                        Result<
                                RunSaveDeleteResult,
                                RunSaveStoreFailure
                            >
                            .Success(
                                new RunSaveDeleteResult(
                                    primaryDeleted,
                                    backupDeleted)));
            }
            catch (UnauthorizedAccessException)
            {
                return
                    Task.FromResult(
                        Result<
                                RunSaveDeleteResult,
                                RunSaveStoreFailure
                            >
                            .Failure(
                                RunSaveStoreFailure
                                    .AccessDenied));
            }
            catch (IOException)
            {
                return
                    Task.FromResult(
                        Result<
                                RunSaveDeleteResult,
                                RunSaveStoreFailure
                            >
                            .Failure(
                                RunSaveStoreFailure
                                    .IoFailure));
            }
        }

        private string GetPath(
            RunSaveFileKind fileKind)
        {
            // Only Primary and Backup can be read. Any other value, including an undefined integer
            // cast to the enum, throws instead of falling back to some file.
            switch (fileKind)
            {
                case RunSaveFileKind.Primary:
                    return PrimaryPath;

                case RunSaveFileKind.Backup:
                    return BackupPath;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(fileKind),
                        fileKind,
                        "Неизвестный тип файла сохранения.");
            }
        }

        /// <summary>
        /// Returns whether the file existed at the check. File.Delete does not throw for a file
        /// that vanished between the check and the call, so that race still returns true.
        /// </summary>
        private static bool DeleteIfExists(
            string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            File.Delete(path);

            return true;
        }

        /// <summary>
        /// Best-effort cleanup used both before writing and on failure. It swallows access and I/O
        /// errors so that cleanup never replaces the result or exception being returned.
        /// </summary>
        private void TryDeleteTemporaryFile()
        {
            try
            {
                DeleteIfExists(TemporaryPath);
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
        }

        private static Result<
            string,
            RunSaveStoreFailure
        > CreateReadFailure(
            RunSaveStoreFailure failure)
        {
            return
                Result<
                        string,
                        RunSaveStoreFailure
                    >
                    .Failure(failure);
        }

        private static Result<
            RunSaveWriteResult,
            RunSaveStoreFailure
        > CreateWriteFailure(
            RunSaveStoreFailure failure)
        {
            return
                Result<
                        RunSaveWriteResult,
                        RunSaveStoreFailure
                    >
                    .Failure(failure);
        }
    }
}
