/*
 * Lists how a scene light animates: constant, flicker or pulse.
 */
namespace Raid.Unity.Lighting
{
    public enum SceneLightAnimationMode
    {
        Constant = 0,
        Flicker = 1,
        Pulse = 2
    }
}
