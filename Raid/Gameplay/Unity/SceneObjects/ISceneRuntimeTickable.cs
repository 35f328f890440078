/*
 * Receives a tick that carries a float delta time.
 */
namespace Raid.Gameplay.Unity.SceneObjects
{
    public interface ISceneRuntimeTickable
    {
        void Tick(float deltaTime);
    }
}
