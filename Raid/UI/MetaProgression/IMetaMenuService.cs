/*
 * Opens the meta menu asynchronously with a bool result. IsOpen reports whether it is open.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Raid.UI.MetaProgression
{
    public interface IMetaMenuService
    {
        bool IsOpen { get; }

        Task<bool> OpenAsync(
            CancellationToken cancellationToken);
    }
}
