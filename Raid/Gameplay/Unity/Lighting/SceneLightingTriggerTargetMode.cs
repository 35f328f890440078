/*
 * Chooses whether a lighting trigger targets a profile or the scene default.
 */
namespace Raid.Gameplay.Unity.Lighting
{
    public enum SceneLightingTriggerTargetMode
    {
        Profile = 0,
        SceneDefault = 1
    }
}
