/*
 * Runtime states of an explosive projectile, stored as a byte.
 */
namespace Raid.Gameplay.Unity.Explosions
{
    public enum ExplosiveProjectileRuntimeState : byte
    {
        Inactive = 0,
        Physical = 1,
        PostDetonation = 2,
        Completed = 3
    }
}
