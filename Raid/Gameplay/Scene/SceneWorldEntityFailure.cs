/*
 * Failure kinds for scene world entity operations; None is zero and so the default value.
 */
namespace Raid.Gameplay.Scene
{
    public enum SceneWorldEntityFailure
    {
        None,
        EntityNotFound,
        WouldReplaceUndeliveredHitObservation
    }
}
