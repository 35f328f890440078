/*
 * Runtime states of a homing projectile, from inactive to completed, stored as a byte.
 */
namespace Raid.Gameplay.Unity.Projectiles.Homing
{
    public enum HomingProjectileRuntimeState : byte
    {
        Inactive = 0,
        Flying = 1,
        Dissolving = 2,
        Completed = 3
    }
}
