/*
 * Exposes one call that reports an interact press as a bool.
 */
namespace Raid.Gameplay.Unity.Input
{
    public interface IPlayerInteractionInputSource
    {
        bool ConsumeInteractPressed();
    }
}
