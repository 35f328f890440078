/*
 * Declares an async load of the stored run session that returns either a result or a
 * RunSessionOperationFailure.
 */
using Raid.Core.Results;
using System.Threading;
using System.Threading.Tasks;

namespace Raid.Application.Save
{
    public interface IRunSessionLoader
    {
        Task<Result<RunSessionLoadResult, RunSessionOperationFailure>> LoadAsync(
            CancellationToken cancellationToken);
    }
}
