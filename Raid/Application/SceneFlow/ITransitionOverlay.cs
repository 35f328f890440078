/*
 * Declares the loading overlay driven by scene transitions: show it with an initial stage, update
 * the stage, show a failure, and hide it. Every call carries the SceneTransitionId and a
 * cancellation token, and each returns a Task for the caller to await.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Raid.Application.SceneFlow
{
    /// <summary>
    /// Presentation service for SceneFlow: loading screen, stage progress and error display.
    /// </summary>
    public interface ITransitionOverlay
    {
        Task ShowLoadingAsync(
            SceneTransitionId transitionId,
            SceneTransitionStage initialStage,
            CancellationToken cancellationToken);

        Task SetStageAsync(
            SceneTransitionId transitionId,
            SceneTransitionStage stage,
            CancellationToken cancellationToken);

        Task ShowErrorAsync(
            SceneTransitionId transitionId,
            SceneTransitionFailure failure,
            CancellationToken cancellationToken);

        Task HideAsync(
            SceneTransitionId transitionId,
            CancellationToken cancellationToken);
    }
}
