/*
 * Whether a creature effect is cleared on scene change or kept for the run.
 */
namespace Raid.Gameplay.Effects;

public enum CreatureEffectPersistencePolicy
{
    ResetOnSceneChange = 0,
    PersistWithinRun = 1
}
