/*
 * Scene entity runtime that binds to the SceneWorld, the shared GameplayRuntimeBindings registry
 * and a runtime input sink. It reports whether it is bound and can be unbound.
 */
using Raid.Gameplay.Scene;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Input;

namespace Raid.Gameplay.Unity.SceneObjects
{
    public interface ISceneWorldEntityRuntime
    {
        bool IsSceneWorldBound { get; }

        void BindSceneWorld(
            SceneWorld sceneWorld,
            GameplayRuntimeBindings runtimeBindings,
            IGameplayRuntimeInputSink runtimeInputs);

        void UnbindSceneWorld();
    }
}
