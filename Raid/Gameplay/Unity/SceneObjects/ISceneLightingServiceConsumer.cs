/*
 * Lets a scene object be bound to a SceneLightingService, report whether it is bound, and be
 * unbound again.
 */
namespace Raid.Gameplay.Unity.SceneObjects
{
    public interface ISceneLightingServiceConsumer
    {
        bool IsSceneLightingServiceBound { get; }

        void BindSceneLightingService(
            Lighting.SceneLightingService
                lightingService);

        void UnbindSceneLightingService();
    }
}
