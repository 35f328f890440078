/*
 * Declares an async capture of the settlement plan for the stored run, or a failure.
 */
using Raid.Core.Results;
using System.Threading;
using System.Threading.Tasks;

namespace Raid.Application.Save
{
    public interface IStoredRunSettlementPlanProvider
    {
        Task<Result<StoredRunSettlementPlan, RunSessionOperationFailure>> CaptureStoredRunSettlementPlanAsync(
            CancellationToken cancellationToken);
    }
}
