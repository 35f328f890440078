/*
 * Runtime phases of a blood crystal: returned, in the world, or in pickup and HUD steps.
 */
namespace Raid.Gameplay.Unity.BloodCrystals
{
    public enum BloodCrystalRuntimePhase
    {
        Returned = 0,
        World = 1,
        PendingPickup = 2,
        WorldFadeOut = 3,
        HudLift = 4,
        FlyingToHud = 5,
        HudAbsorb = 6
    }
}
