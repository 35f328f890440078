/*
 * Declares storage of the single run save as a string payload, with async read, write and delete
 * that return a RunSaveStoreFailure on error.
 */
using Raid.Core.Results;
using System.Threading;
using System.Threading.Tasks;

namespace Raid.Application.Save
{
    /// <summary>
    /// Opaque asynchronous boundary for the single current-run save record.
    /// </summary>
    public interface IRunSaveStore
    {
        /// <summary>
        /// Only reads name a file kind; write and delete take none, so the store decides which of
        /// the primary and backup files they affect.
        /// </summary>
        Task<Result<string, RunSaveStoreFailure>> ReadAsync(
            RunSaveFileKind fileKind,
            CancellationToken cancellationToken);

        Task<Result<RunSaveWriteResult, RunSaveStoreFailure>> WriteAsync(
            string payload,
            CancellationToken cancellationToken);

        Task<Result<RunSaveDeleteResult, RunSaveStoreFailure>> DeleteAsync(
            CancellationToken cancellationToken);
    }
}
