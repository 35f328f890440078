/*
 * Remembers which scene the App host expects and binds at most one matching SceneHandle to it;
 * TryBind checks the handle and TryGetScene returns whatever was bound.
 */
namespace Raid.Application.SceneFlow
{
    /// <summary>Пустой доверенный owner для долгоживущих App-ресурсов.</summary>
    public sealed class AppSceneHost
    {
        private SceneHandle _scene;

        public AppSceneHost(SceneId sceneId)
        {
            if (!sceneId.IsInitialized)
                throw new System.ArgumentException("Идентификатор App host-сцены должен быть инициализирован.", nameof(sceneId));

            SceneId = sceneId;
        }

        public SceneId SceneId { get; }
        public bool IsBound => _scene.IsInitialized;

        public bool TryBind(SceneHandle scene)
        {
            if (!scene.IsInitialized || scene.SceneId != SceneId)
                return false;

            // Once a handle is bound, a different handle is refused, while binding the same handle
            // again still returns true, so repeated binds of one scene are harmless.
            if (_scene.IsInitialized)
                return _scene == scene;

            _scene = scene;
            return true;
        }

        public bool TryGetScene(out SceneHandle scene)
        {
            scene = _scene;
            return scene.IsInitialized;
        }
    }
}
