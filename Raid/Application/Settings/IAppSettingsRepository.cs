using Raid.Core.Results;
using System.Threading;
using System.Threading.Tasks;

namespace Raid.Application.Settings
{
    /// <summary>
    /// Asynchronously loads and saves one application settings record.
    /// </summary>
    public interface IAppSettingsRepository
    {
        /// <summary>
        /// Reports load status instead of throwing on missing or invalid data.
        /// </summary>
        Task<AppSettingsLoadResult> LoadAsync(CancellationToken cancellationToken);

        /// <summary>
        /// On success returns the settings that were saved.
        /// </summary>
        Task<Result<AppSettings, AppSettingsSaveFailure>> SaveAsync(
            AppSettings settings,
            CancellationToken cancellationToken);
    }
}
