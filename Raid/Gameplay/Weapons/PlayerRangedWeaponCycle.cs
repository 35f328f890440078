/*
 * Seven weapon action phases with None as the default, and the two points at which ranged aim
 * commits.
 */
namespace Raid.Gameplay.Weapons
{
    public enum WeaponActionPhase
    {
        None,
        Ready,
        Preparing,
        Active,
        BetweenAttacks,
        Reloading,
        Recovering
    }

    public enum RangedAimCommitTiming
    {
        OnPreparationStart,
        OnFire
    }
}
