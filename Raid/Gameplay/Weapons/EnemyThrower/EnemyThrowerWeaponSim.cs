using Raid.Gameplay.Weapons.EnemyRanged;

namespace Raid.Gameplay.Weapons.EnemyThrower
{
    /// <summary>
    /// Thin wrapper over EnemyRangedWeaponSim; all cycle state lives in _rangedSim, so the wrapper
    /// adds no state of its own.
    /// </summary>
    public sealed class EnemyThrowerWeaponSim : IEnemyRangedWeaponCycle
    {
        private readonly EnemyRangedWeaponSim _rangedSim;

        public EnemyThrowerWeaponSim(int magazineSize)
        {
            // Throwers release the projectile at the actual throw moment, so aim stays
            // uncommitted until OnFire.
            _rangedSim = new EnemyRangedWeaponSim(magazineSize, RangedAimCommitTiming.OnFire);
        }

        /// <summary>
        /// Wraps a fresh frame on every read; the thrower frame is built from the ranged frame each
        /// time.
        /// </summary>
        public EnemyThrowerWeaponFrame CurrentFrame => new EnemyThrowerWeaponFrame(_rangedSim.CurrentFrame);

        public float CurrentMovementMultiplier => _rangedSim.CurrentMovementMultiplier;

        public EnemyThrowerWeaponFrame FixedTick(EnemyRangedWeaponTickContext context)
        {
            return new EnemyThrowerWeaponFrame(_rangedSim.FixedTick(context));
        }

        public void Reset()
        {
            _rangedSim.Reset();
        }

        // Explicit so FixedTick/CurrentFrame calls on a TYPED EnemyThrowerWeaponSim bind to the
        // thrower frame return types rather than the interface ones.
        EnemyRangedWeaponFrame IEnemyRangedWeaponCycle.CurrentFrame => _rangedSim.CurrentFrame;

        /// <summary>
        /// Interface callers get the unwrapped ranged frame, while both paths advance the same
        /// _rangedSim.
        /// </summary>
        EnemyRangedWeaponFrame IEnemyRangedWeaponCycle.FixedTick(EnemyRangedWeaponTickContext context)
        {
            return _rangedSim.FixedTick(context);
        }
    }
}
