/*
 * Holds whether dash, primary attack and laser attack are currently allowed; all three start
 * allowed, SetAllowedActions overwrites all three together, and AllowAll restores that default.
 */
namespace Raid.Gameplay.Player
{
    public sealed class PlayerInputRestrictionState
    {
        public void SetAllowedActions(bool allowDash, bool allowPrimaryAttack, bool allowLaserAttack)
        {
            IsDashAllowed = allowDash;
            IsPrimaryAttackAllowed = allowPrimaryAttack;
            IsLaserAttackAllowed = allowLaserAttack;
        }

        public void AllowAll()
        {
            SetAllowedActions(true, true, true);
        }

        public bool IsDashAllowed { get; private set; } = true;

        public bool IsPrimaryAttackAllowed { get; private set; } = true;

        public bool IsLaserAttackAllowed { get; private set; } = true;
    }
}
