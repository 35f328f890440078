/*
 * Opens a static info dialog of the given StaticInfoDialogKind asynchronously and takes a
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Raid.UI.StaticInfo
{
    public interface IStaticInfoDialogService
    {
        Task OpenAsync(
            StaticInfoDialogKind kind,
            CancellationToken cancellationToken);
    }
}
