/*
 * Declares low-level scene operations keyed by a SceneTransitionId: a synchronous active-scene
 * lookup, then async additive load, activation and unload, each returning a SceneHandle or a
 * SceneOperationError.
 */
using Raid.Core.Results;
using System.Threading;
using System.Threading.Tasks;

namespace Raid.Application.SceneFlow
{
    /// <summary>
    /// Transition-scoped Unity scene operations.
    /// </summary>
    public interface ISceneBackend
    {
        bool TryGetActiveScene(out SceneHandle activeScene);

        /// <summary>
        /// Additive loads also take the RunSceneParent scope that the scene needs.
        /// </summary>
        Task<Result<SceneHandle, SceneOperationError>> LoadAdditiveAsync(
            SceneId sceneId,
            RunSceneParent runParent,
            SceneTransitionId transitionId,
            CancellationToken cancellationToken);

        Task<Result<SceneHandle, SceneOperationError>> SetActiveAsync(
            SceneHandle scene,
            SceneTransitionId transitionId,
            CancellationToken cancellationToken);

        Task<Result<SceneHandle, SceneOperationError>> UnloadAsync(
            SceneHandle scene,
            SceneTransitionId transitionId,
            CancellationToken cancellationToken);
    }
}
