/*
 * Receives a fixed-step tick that carries the fixed delta time as a float.
 */
namespace Raid.Gameplay.Unity.SceneObjects
{
    public interface ISceneRuntimeFixedTickable
    {
        void FixedTick(float fixedDeltaTime);
    }
}
