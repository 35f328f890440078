using Raid.Core.Results;
using System.Threading;
using System.Threading.Tasks;

namespace Raid.Application.MetaProgression
{
    /// <summary>
    /// Asynchronously loads and saves one meta progression record with primary/backup recovery.
    /// </summary>
    public interface IMetaProgressionRepository
    {
        /// <summary>
        /// Reports whether the record came from primary, backup, or could not be read.
        /// </summary>
        Task<MetaProgressionLoadResult> LoadAsync(CancellationToken cancellationToken);

        /// <summary>
        /// The long on success comes from the repository's result.
        /// </summary>
        Task<Result<long, MetaProgressionSaveFailure>> SaveAsync(
            MetaProgressionSnapshot snapshot,
            CancellationToken cancellationToken);

        /// <summary>
        /// The bool on success comes from the repository's result.
        /// </summary>
        Task<Result<bool, MetaProgressionSaveFailure>> DeleteAsync(
            CancellationToken cancellationToken);
    }
}
