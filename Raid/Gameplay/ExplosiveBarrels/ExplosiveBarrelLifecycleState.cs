/*
 * Lifecycle of an explosive barrel: ready, triggered, then detonated.
 */
namespace Raid.Gameplay.ExplosiveBarrels;

public enum ExplosiveBarrelLifecycleState
{
    Undefined = 0,
    Ready = 1,
    Triggered = 2,
    Detonated = 3
}
