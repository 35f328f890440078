/*
 * Opens the settings dialog asynchronously and takes a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Raid.UI.Settings
{
    public interface ISettingsDialogService
    {
        Task OpenAsync(
            CancellationToken cancellationToken);
    }
}
