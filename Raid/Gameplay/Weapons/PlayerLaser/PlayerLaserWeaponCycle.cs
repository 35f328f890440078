/*
 * Declares an internal laser cost resolver that answers with a bool, and four laser phases with
 * Ready as the default.
 */
namespace Raid.Gameplay.Weapons.PlayerLaser
{
    internal interface IPlayerLaserCostResolver
    {
        bool TrySpendBloodThenHealth(
            float healthCost,
            int bloodStacksForFullCost,
            float minimumRemainingHealth);
    }

    public enum PlayerLaserWeaponPhase
    {
        Ready,
        Preparing,
        Active,
        Cooldown
    }
}
