/*
 * Declares an async query that reports whether a run save exists and where.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Raid.Application.Save
{
    public interface IRunSaveStatusQuery
    {
        Task<RunSaveAvailability> GetAvailabilityAsync(CancellationToken cancellationToken);
    }
}
