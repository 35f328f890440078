/*
 * Waits for a newly loaded scene's VContainer lifetime scope to finish bootstrapping, then returns
 * a lease that owns that scope. WaitUntilReadyAsync looks up the handle in the registry and
 * requires exactly one SceneLifetimeScope and one SceneBootstrapMarker, both on the same
 * GameObject. It then polls once per frame, first for scope.IsReady and then for
 * Context.IsRuntimeReady, with both waits sharing a single real-time deadline. Every failure after
 * the lease is created disposes it, which terminates the scope, and is reported as a
 * SceneOperationError result instead of an exception. On success the caller owns the lease and
 * ends the scope through Dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.SceneFlow;
using Raid.Core.Results;
using Raid.Unity.SceneFlow;
using Raid.Composition.Lifetime;
using Raid.Application.Lifetime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Composition.SceneFlow
{
    public sealed class VContainerSceneBootstrapBarrier : ISceneBootstrapBarrier
    {
        /// <summary>
        /// One budget covers both wait loops together. It is measured in real time, so
        /// Time.timeScale does not stretch it.
        /// </summary>
        private const double BootstrapTimeoutSeconds = 10d;

        private readonly Raid.Unity.SceneFlow.UnitySceneRegistry _sceneRegistry;

        public VContainerSceneBootstrapBarrier(Raid.Unity.SceneFlow.UnitySceneRegistry sceneRegistry)
        {
            _sceneRegistry = sceneRegistry ?? throw new ArgumentNullException(nameof(sceneRegistry));
        }

        public async Task<Result<ISceneScopeLease, SceneOperationError>> WaitUntilReadyAsync(
            SceneTransitionId transitionId,
            SceneHandle scene,
            CancellationToken cancellationToken)
        {
            // Default handles are rejected before any scene lookup.
            if (!transitionId.IsInitialized || !scene.IsInitialized)
            {
                return Failure(SceneOperationError.InvalidHandle);
            }

            if (!_sceneRegistry.TryGetScene(scene, out UnityEngine.SceneManagement.Scene targetScene))
            {
                return Failure(SceneOperationError.InvalidHandle);
            }

            // Finding no scope and finding several scopes both report BootstrapFailed.
            if (!TryFindSingleComponent(targetScene, out SceneLifetimeScope sceneScope))
            {
                return Failure(SceneOperationError.BootstrapFailed);
            }

            // The lease is created before the remaining checks so that every later failure can
            // terminate the scope through the same Dispose path.
            var sceneScopeLease = new VContainerSceneScopeLease(scene, sceneScope);
            try
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    DisposeLease(sceneScopeLease, sceneScope);
                    return Failure(SceneOperationError.Cancelled);
                }

                if (!TryFindSingleComponent(targetScene, out SceneBootstrapMarker marker))
                {
                    DisposeLease(sceneScopeLease, sceneScope);
                    return Failure(SceneOperationError.BootstrapFailed);
                }

                // Exactly one marker is not enough: it must sit on the scope's own GameObject.
                if (sceneScope.gameObject != marker.gameObject)
                {
                    DisposeLease(sceneScopeLease, sceneScope);
                    return Failure(SceneOperationError.BootstrapFailed);
                }

                // The marker can force the BootstrapFailed path, which also disposes the lease.
                if (marker.SimulateFailure)
                {
                    DisposeLease(sceneScopeLease, sceneScope);
                    return Failure(SceneOperationError.BootstrapFailed);
                }

                // The deadline is computed once. Example: if IsReady takes 4 seconds, the
                // runtime-ready loop has about 6 seconds left.
                double timeoutAt = Time.realtimeSinceStartupAsDouble + BootstrapTimeoutSeconds;
                while (!sceneScope.IsReady)
                {
                    SceneOperationError waitError = ResolveWaitFailure(sceneScope, cancellationToken, timeoutAt);
                    if (waitError != SceneOperationError.None)
                    {
                        DisposeLease(sceneScopeLease, sceneScope);
                        return Failure(waitError);
                    }

                    // Resumes on the next frame, so the readiness flags and failure conditions are
                    // checked again once per frame.
                    await Awaitable.NextFrameAsync();
                }

                var context = sceneScope.Context;
                while (!context.IsRuntimeReady)
                {
                    // A reported initialization failure takes precedence over cancellation,
                    // termination and timeout in this loop.
                    if (context.HasRuntimeInitializationFailed)
                    {
                        DisposeLease(sceneScopeLease, sceneScope);
                        return Failure(SceneOperationError.BootstrapFailed);
                    }

                    SceneOperationError waitError = ResolveWaitFailure(sceneScope, cancellationToken, timeoutAt);
                    if (waitError != SceneOperationError.None)
                    {
                        DisposeLease(sceneScopeLease, sceneScope);
                        return Failure(waitError);
                    }

                    await Awaitable.NextFrameAsync();
                }

                // A token cancelled during the last frame wait still gives Cancelled and
                // terminates the scope, even though the runtime became ready.
                if (cancellationToken.IsCancellationRequested)
                {
                    DisposeLease(sceneScopeLease, sceneScope);
                    return Failure(SceneOperationError.Cancelled);
                }

                return Result<ISceneScopeLease, SceneOperationError>.Success(sceneScopeLease);
            }
            catch (Exception error)
            {
                // Exceptions from the awaits or from reading the scope are logged against the
                // scope and turned into BootstrapFailed.
                Debug.LogException(error, sceneScope);
                DisposeLease(sceneScopeLease, sceneScope);
                return Failure(SceneOperationError.BootstrapFailed);
            }
        }

        private static SceneOperationError ResolveWaitFailure(
            SceneLifetimeScope sceneScope,
            CancellationToken cancellationToken,
            double timeoutAt)
        {
            // Priority is cancellation, then termination, then timeout; None means keep waiting.
            if (cancellationToken.IsCancellationRequested)
            {
                return SceneOperationError.Cancelled;
            }

            if (sceneScope.IsTerminated)
            {
                return SceneOperationError.BootstrapFailed;
            }

            return Time.realtimeSinceStartupAsDouble >= timeoutAt
                ? SceneOperationError.BootstrapTimedOut
                : SceneOperationError.None;
        }

        /// <summary>
        /// Disposal errors are logged and swallowed so the caller still gets the original failure
        /// code.
        /// </summary>
        private static void DisposeLease(VContainerSceneScopeLease sceneScopeLease, SceneLifetimeScope logContext)
        {
            try
            {
                sceneScopeLease?.Dispose();
            }
            catch (Exception error)
            {
                Debug.LogException(error, logContext);
            }
        }

        /// <summary>
        /// Searches every root and its children, including inactive objects. As soon as a second
        /// match appears, even under another root, it returns false with result reset to null; one
        /// match under each of two roots therefore fails.
        /// </summary>
        private static bool TryFindSingleComponent<TComponent>(
            UnityEngine.SceneManagement.Scene scene,
            out TComponent result)
            where TComponent : Component
        {
            result = null;
            GameObject[] roots = scene.GetRootGameObjects();
            for (int rootIndex = 0; rootIndex < roots.Length; rootIndex++)
            {
                TComponent[] components = roots[rootIndex].GetComponentsInChildren<TComponent>(true);
                for (int componentIndex = 0; componentIndex < components.Length; componentIndex++)
                {
                    if (result != null)
                    {
                        result = null;
                        return false;
                    }

                    result = components[componentIndex];
                }
            }

            return result != null;
        }

        private static Result<ISceneScopeLease, SceneOperationError> Failure(SceneOperationError error)
        {
            return Result<ISceneScopeLease, SceneOperationError>.Failure(error);
        }
    }

    /// <summary>
    /// Owns one scene lifetime scope until it is disposed.
    /// </summary>
    internal sealed class VContainerSceneScopeLease : ISceneScopeLease
    {
        private SceneLifetimeScope _sceneScope;

        public VContainerSceneScopeLease(SceneHandle scene, SceneLifetimeScope sceneScope)
        {
            if (!scene.IsInitialized)
            {
                throw new ArgumentException("Дескриптор сцены должен быть инициализирован.", nameof(scene));
            }

            Scene = scene;
            // Unity's overloaded != also rejects a destroyed scope.
            _sceneScope = sceneScope != null ? sceneScope : throw new ArgumentNullException(nameof(sceneScope));
        }

        public SceneHandle Scene { get; }

        public void Dispose()
        {
            // Clearing the field at the end makes Dispose idempotent: a second call, or a call
            // after the scope was destroyed, returns early here.
            SceneLifetimeScope scope = _sceneScope;
            if (scope == null)
            {
                return;
            }

            // A scope already terminated elsewhere is not terminated twice.
            if (!scope.IsTerminated)
            {
                scope.Terminate();
            }

            _sceneScope = null;
        }
    }
}
