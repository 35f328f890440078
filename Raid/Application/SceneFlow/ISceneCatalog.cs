/*
 * Declares the scene catalog: the application scene id, membership checks and a gameplay scene
 * test.
 */
namespace Raid.Application.SceneFlow
{
    public interface ISceneCatalog
    {
        SceneId ApplicationSceneId
        {
            get;
        }

        bool Contains(SceneId sceneId);

        bool IsGameplayScene(SceneId sceneId);
    }
}
