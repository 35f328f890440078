/*
 * Performs scene state changes through Unity's SceneManager and hands out SceneHandle values only
 * through the shared UnitySceneRegistry. LoadAdditiveAsync resolves a SceneId to a path via the
 * catalog and holds the parent scope only while Unity loads. It then identifies the newly created
 * instance and registers it; on failure after loading starts, it tries to unload that instance
 * instead. SetActiveAsync and UnloadAsync resolve handles through the registry first, and
 * UnloadAsync tells the registry to forget the handle once unloading finishes. Failures come back
 * as SceneOperationError results, and unexpected exceptions are logged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.SceneFlow;
using Raid.Core.Results;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Unity.SceneFlow
{
    /// <summary>
    /// Конкретный backend состояний Unity Scene. Интерфейс остается async:
    /// Unity additive loading относится к ожидаемым асинхронным состояниям.
    /// </summary>
    public sealed class UnitySceneBackend : ISceneBackend
    {
        private readonly ISceneScopeParentContext _parentContext;
        /// <summary>
        /// Handles resolve only inside the registry that issued them, so this instance must be the
        /// same one used by everything else that looks handles up.
        /// </summary>
        private readonly UnitySceneRegistry _sceneRegistry;
        private readonly SceneCatalogSO _sceneCatalog;

        public UnitySceneBackend(
            ISceneScopeParentContext parentContext,
            UnitySceneRegistry sceneRegistry,
            SceneCatalogSO sceneCatalog)
        {
            _parentContext = parentContext ??
                throw new ArgumentNullException(nameof(parentContext));
            _sceneRegistry = sceneRegistry ??
                throw new ArgumentNullException(nameof(sceneRegistry));
            _sceneCatalog = sceneCatalog ??
                throw new ArgumentNullException(nameof(sceneCatalog));
        }

        /// <summary>
        /// Распознаёт активную Unity-сцену по её scene path через каталог
        /// и регистрирует для неё handle.
        /// </summary>
        public bool TryGetActiveScene(out SceneHandle activeScene)
        {
            // Returns true only for a valid, loaded active scene with a saved path the catalog
            // knows. For example, a scene with an empty path yields false without touching the
            // registry.
            activeScene = default;
            Scene unityScene = SceneManager.GetActiveScene();
            if (!unityScene.IsValid() ||
                !unityScene.isLoaded ||
                string.IsNullOrWhiteSpace(unityScene.path))
            {
                return false;
            }

            if (!_sceneCatalog.TryGetByScenePath(
                    unityScene.path,
                    out _))
            {
                return false;
            }

            // Calling this again for the same active scene returns the handle issued the first
            // time, not a new one.
            activeScene = _sceneRegistry.GetOrRegister(unityScene);
            return true;
        }

        /// <summary>
        /// Загружает additive-сцену из каталога и возвращает handle, выданный registry.
        /// Scope родителя удерживается только на время загрузки.
        ///
        /// Новая сцена определяется как экземпляр с запрошенным path, которого не было
        /// среди сцен, загруженных до вызова. При любом отказе после загрузки этот
        /// экземпляр выгружается без регистрации.
        /// </summary>
        public async Task<Result<SceneHandle, SceneOperationError>> LoadAdditiveAsync(
            SceneId sceneId,
            RunSceneParent runParent,
            SceneTransitionId transitionId,
            CancellationToken cancellationToken)
        {
            // These checks run before any Unity call or parent scope, so they fail without side
            // effects. Cancellation is checked only here; the token is never passed to Unity's
            // load.
            if (!sceneId.IsInitialized)
                return Failure(SceneOperationError.SceneNotFound);

            if (!transitionId.IsInitialized)
                return Failure(SceneOperationError.InvalidHandle);

            if (cancellationToken.IsCancellationRequested)
                return Failure(SceneOperationError.Cancelled);

            if (!_sceneCatalog.TryGet(
                    sceneId,
                    out SceneCatalogEntry catalogEntry))
            {
                return Failure(SceneOperationError.SceneNotFound);
            }

            string scenePath = catalogEntry.ScenePath;

            // The scope is taken before the snapshot and disposed by the using block right after
            // the load operation finishes, so registration and rollback run outside it.
            if (!_parentContext.TryEnter(
                    runParent,
                    out IDisposable parentScope))
            {
                return Failure(SceneOperationError.ParentScopeUnavailable);
            }

            // This snapshot records the scenes open before loading. Any instance in it counts as
            // pre-existing, so loading a path that is already open is recognized by a new Scene
            // value rather than by path alone.
            List<Scene> previousScenes = CaptureLoadedScenes();
            Scene loadedScene = default;
            bool handleIssued = false;

            // This local handler is attached to sceneLoaded. It keeps the first additive scene
            // with the requested path that was absent from the snapshot, and it ignores later
            // matches and unrelated loads that complete meanwhile.
            void captureLoadedScene(
                Scene scene,
                LoadSceneMode mode)
            {
                if (mode != LoadSceneMode.Additive ||
                    loadedScene.IsValid() ||
                    !IsRequestedSceneInstance(
                        scenePath,
                        previousScenes,
                        scene))
                {
                    return;
                }

                loadedScene = scene;
            }

            SceneManager.sceneLoaded += captureLoadedScene;

            // Early returns inside this try still run the finally block, which detaches the
            // handler and rolls back when no handle was issued.
            try
            {
                using (parentScope)
                {
                    AsyncOperation operation =
                        SceneManager.LoadSceneAsync(
                            scenePath,
                            LoadSceneMode.Additive);

                    // A null operation is reported as SceneNotFound.
                    if (operation == null)
                        return Failure(SceneOperationError.SceneNotFound);

                    await UnityAsyncOperation.WaitAsync(operation);
                }

                // Uses the instance captured by the callback if it is now loaded. Otherwise it
                // scans all open scenes for a loaded, new instance at the path, which covers the
                // case where the callback captured nothing.
                if (!IsLoadedRequestedScene(
                        scenePath,
                        previousScenes,
                        loadedScene) &&
                    !TryFindNewScene(
                        scenePath,
                        previousScenes,
                        out loadedScene))
                {
                    return Failure(SceneOperationError.LoadFailed);
                }

                SceneHandle handle =
                    _sceneRegistry.GetOrRegister(loadedScene);
                // This is set only after registration returns, so an exception thrown by
                // GetOrRegister still leads to rollback.
                handleIssued = true;
                return Result<SceneHandle, SceneOperationError>.Success(handle);
            }
            catch (ArgumentException)
            {
                return Failure(SceneOperationError.SceneNotFound);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogException(exception);
                return Failure(SceneOperationError.LoadFailed);
            }
            finally
            {
                // The handler is detached on every path, so it and its captured locals do not
                // outlive this call.
                SceneManager.sceneLoaded -= captureLoadedScene;
                if (!handleIssued)
                {
                    // The rollback is awaited inside finally, so the returned task completes only
                    // after the rollback unload ends. It does nothing when no new loaded instance
                    // was captured, for example after a null operation.
                    await TryRollbackUnregisteredSceneAsync(
                        loadedScene,
                        previousScenes);
                }
            }
        }

        public Task<Result<SceneHandle, SceneOperationError>> SetActiveAsync(
            SceneHandle scene,
            SceneTransitionId transitionId,
            CancellationToken cancellationToken)
        {
            // SetActiveAsync completes synchronously and wraps each outcome in an already finished
            // task.
            if (!scene.IsInitialized || !transitionId.IsInitialized)
                return CompletedFailure(SceneOperationError.InvalidHandle);

            if (cancellationToken.IsCancellationRequested)
                return CompletedFailure(SceneOperationError.Cancelled);

            // A handle whose scene is no longer loaded fails here, and as a side effect the
            // registry drops its record.
            if (!_sceneRegistry.TryGetScene(scene, out Scene unityScene))
                return CompletedFailure(SceneOperationError.InvalidHandle);

            if (!SceneManager.SetActiveScene(unityScene))
                return CompletedFailure(SceneOperationError.ActivationFailed);

            return CompletedSuccess(scene);
        }

        public async Task<Result<SceneHandle, SceneOperationError>> UnloadAsync(
            SceneHandle scene,
            SceneTransitionId transitionId,
            CancellationToken cancellationToken)
        {
            if (!scene.IsInitialized || !transitionId.IsInitialized)
                return Failure(SceneOperationError.InvalidHandle);

            if (cancellationToken.IsCancellationRequested)
                return Failure(SceneOperationError.Cancelled);

            if (!_sceneRegistry.TryGetScene(scene, out Scene unityScene))
                return Failure(SceneOperationError.InvalidHandle);

            try
            {
                AsyncOperation operation =
                    SceneManager.UnloadSceneAsync(unityScene);
                if (operation == null)
                    return Failure(SceneOperationError.UnloadFailed);

                await UnityAsyncOperation.WaitAsync(operation);
                // The handle is forgotten only after Unity finishes unloading. If waiting throws,
                // the record stays, and a later TryGetScene removes it once the scene is no longer
                // valid or loaded.
                _sceneRegistry.Forget(scene);
                return Result<SceneHandle, SceneOperationError>.Success(scene);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogException(exception);
                return Failure(SceneOperationError.UnloadFailed);
            }
        }

        /// <summary>
        /// Copies SceneManager's current scenes by index. Later checks compare Scene values, so the
        /// snapshot distinguishes instances rather than paths.
        /// </summary>
        private static List<Scene> CaptureLoadedScenes()
        {
            List<Scene> scenes =
                new List<Scene>(SceneManager.sceneCount);
            for (int index = 0;
                 index < SceneManager.sceneCount;
                 index++)
            {
                scenes.Add(SceneManager.GetSceneAt(index));
            }

            return scenes;
        }

        /// <summary>
        /// This is the fallback search. It returns the first loaded scene, in SceneManager order,
        /// that passes IsLoadedRequestedScene.
        /// </summary>
        private static bool TryFindNewScene(
            string scenePath,
            List<Scene> previousScenes,
            out Scene loadedScene)
        {
            loadedScene = default;
            for (int index = 0;
                 index < SceneManager.sceneCount;
                 index++)
            {
                Scene candidate = SceneManager.GetSceneAt(index);
                if (IsLoadedRequestedScene(
                        scenePath,
                        previousScenes,
                        candidate))
                {
                    loadedScene = candidate;
                    return true;
                }
            }

            return false;
        }

        private static bool IsLoadedRequestedScene(
            string scenePath,
            List<Scene> previousScenes,
            Scene candidate)
        {
            return IsRequestedSceneInstance(
                       scenePath,
                       previousScenes,
                       candidate) &&
                   candidate.isLoaded;
        }

        /// <summary>
        /// Matches a valid scene whose path equals the requested path ordinally and that is not one
        /// of the snapshot's instances. Loaded state is checked separately, by
        /// IsLoadedRequestedScene.
        /// </summary>
        private static bool IsRequestedSceneInstance(
            string scenePath,
            List<Scene> previousScenes,
            Scene candidate)
        {
            return candidate.IsValid() &&
                   string.Equals(
                       candidate.path,
                       scenePath,
                       StringComparison.Ordinal) &&
                   !ContainsScene(
                       previousScenes,
                       candidate);
        }

        /// <summary>
        /// Unloads a scene only if it is valid, loaded and new relative to the snapshot, so a
        /// failed load never removes a scene that was already open. Errors are logged, not thrown,
        /// so the caller's failure result stays as it was.
        /// </summary>
        private static async Task TryRollbackUnregisteredSceneAsync(
            Scene loadedScene,
            List<Scene> previousScenes)
        {
            if (!loadedScene.IsValid() ||
                !loadedScene.isLoaded ||
                ContainsScene(previousScenes, loadedScene))
            {
                return;
            }

            try
            {
                AsyncOperation operation =
                    SceneManager.UnloadSceneAsync(loadedScene);
                if (operation == null)
                {
                    UnityEngine.Debug.LogError(
                        "Не удалось запустить rollback незарегистрированной Unity-сцены.");
                    return;
                }

                await UnityAsyncOperation.WaitAsync(operation);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Linear search using Scene's == operator, which tells apart two open instances of the
        /// same path.
        /// </summary>
        private static bool ContainsScene(
            List<Scene> scenes,
            Scene target)
        {
            for (int index = 0; index < scenes.Count; index++)
            {
                if (scenes[index] == target)
                    return true;
            }

            return false;
        }

        private static Result<SceneHandle, SceneOperationError> Failure(
            SceneOperationError error)
        {
            return Result<SceneHandle, SceneOperationError>.Failure(error);
        }

        /// <summary>
        /// Used by SetActiveAsync, which is not async and so must return finished tasks directly.
        /// </summary>
        private static Task<Result<SceneHandle, SceneOperationError>> CompletedFailure(
            SceneOperationError error)
        {
            return Task.FromResult(Failure(error));
        }

        private static Task<Result<SceneHandle, SceneOperationError>> CompletedSuccess(
            SceneHandle scene)
        {
            return Task.FromResult(
                Result<SceneHandle, SceneOperationError>
                    .Success(scene));
        }
    }
}
