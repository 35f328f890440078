using Raid.Core.Results;
using System.Threading;
using System.Threading.Tasks;

namespace Raid.Application.SceneFlow
{
    /// <summary>
    /// Waits for gameplay bootstrap of a scene. The returned lease transfers disposal
    /// responsibility to the caller after successful readiness.
    /// </summary>
    public interface ISceneBootstrapBarrier
    {
        /// <summary>
        /// On failure there is no lease, so the caller has nothing to dispose.
        /// </summary>
        Task<Result<ISceneScopeLease, SceneOperationError>> WaitUntilReadyAsync(
            SceneTransitionId transitionId,
            SceneHandle scene,
            CancellationToken cancellationToken);
    }
}
