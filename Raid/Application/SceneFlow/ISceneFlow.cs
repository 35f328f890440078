/*
 * Declares scene transitions that return either a result or a SceneTransitionFailure, plus a
 * return to the host scene.
 */
using Raid.Core.Results;
using System.Threading;
using System.Threading.Tasks;

namespace Raid.Application.SceneFlow
{
    public delegate void SceneTransitionCommitAction();

    public interface ISceneFlow
    {
        Task<Result<SceneTransitionResult, SceneTransitionFailure>> TransitionAsync(
            SceneTransitionRequest request,
            CancellationToken cancellationToken);

        /// <summary>
        /// commitAction may be omitted; it then defaults to null.
        /// </summary>
        Task<Result<SceneTransitionResult, SceneTransitionFailure>> ReturnToHostAsync(
            CancellationToken cancellationToken,
            SceneTransitionCommitAction commitAction = null);
    }
}
