/*
 * Declares creation of a fresh RunRoute for a new run.
 */
namespace Raid.Application.SceneFlow
{
    public interface IRunRouteFactory
    {
        RunRoute CreateNew();
    }
}
