/*
 * Declares synchronous capture of checkpoint state and an async save driven by a request object,
 * returning either a result or a failure.
 */
using Raid.Core.Results;
using System.Threading;
using System.Threading.Tasks;

namespace Raid.Application.Save
{
    public interface IRunCheckpointService
    {
        RunCheckpointStateSnapshot CaptureState();

        Task<Result<RunSessionSaveResult, RunSessionOperationFailure>> SaveAsync(
            RunCheckpointSaveRequest request,
            CancellationToken cancellationToken);
    }
}
