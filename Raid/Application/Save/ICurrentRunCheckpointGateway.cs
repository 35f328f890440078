/*
 * Declares access to the current run's checkpoint: a Try-style read of its state snapshot and an
 * async save tagged with a RunCheckpointSaveReason.
 */
using Raid.Core.Results;
using System.Threading;
using System.Threading.Tasks;

namespace Raid.Application.Save
{
    public interface ICurrentRunCheckpointGateway
    {
        bool TryGetCurrentState(out RunCheckpointStateSnapshot snapshot);

        Task<Result<RunSessionSaveResult, RunSessionOperationFailure>> SaveAsync(
            RunCheckpointSaveReason reason,
            CancellationToken cancellationToken);
    }
}
