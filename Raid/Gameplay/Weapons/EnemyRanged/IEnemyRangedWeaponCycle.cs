/*
 * A ranged enemy weapon that advances once per fixed tick, exposes its frame and movement
 * multiplier, and can be reset.
 */
namespace Raid.Gameplay.Weapons.EnemyRanged
{
    public interface IEnemyRangedWeaponCycle
    {
        EnemyRangedWeaponFrame CurrentFrame { get; }
        float CurrentMovementMultiplier { get; }

        EnemyRangedWeaponFrame FixedTick(EnemyRangedWeaponTickContext context);
        void Reset();
    }
}
