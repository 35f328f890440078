/*
 * Asynchronously asks for a decision on a confirm request and takes a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Raid.UI.Confirm
{
    public interface IUiConfirmService
    {
        Task<UiConfirmDecision> ConfirmAsync(
            UiConfirmRequest request,
            CancellationToken cancellationToken);
    }
}
