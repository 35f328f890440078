/*
 * Lists scene locations, with None as the default 0.
 */
namespace Raid.Application.SceneFlow
{
    public enum SceneLocationId
    {
        None = 0,
        Location01 = 1,
        Location02 = 2
    }
}
