/*
 * Scene object with runtime initialize and reset calls, plus a flag that shows its initialized
 * state.
 */
namespace Raid.Gameplay.Unity.SceneObjects
{
    public interface ISceneRuntimeInitializable
    {
        bool IsSceneRuntimeInitialized { get; }

        void InitializeSceneRuntime();

        void ResetSceneRuntime();
    }
}
