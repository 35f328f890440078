/*
 * Wraps another input source and rebuilds each command it reads. Movement, jump and direction
 * intent pass through unchanged, and the dash press is cleared when dash is not allowed. The
 * primary and laser attack channels each go through the same filter with their own neutral flag.
 * Restrictions are read on every call, so a change applies from the next Read.
 */
using System;

namespace Raid.Gameplay.Player
{
    // Отбрасывает удержание входа, которое началось, пока канал оружия был запрещён,
    // пока игрок не отпустит кнопку и канал не вернётся в нейтральное состояние. Так не
    // возникает ложный release старого оружия и ложный press нового без собственного нажатия игрока.
    public sealed class RestrictedPlayerInputSource : IPlayerInputSource
    {
        private readonly IPlayerInputSource _source;
        private readonly PlayerInputRestrictionState _restrictions;
        /// <summary>
        /// These per-channel flags persist across Read calls; true means a hold that began or
        /// continued while the channel was blocked is still being ignored.
        /// </summary>
        private bool _primaryRequiresNeutral;
        private bool _laserRequiresNeutral;

        public RestrictedPlayerInputSource(
            IPlayerInputSource source,
            PlayerInputRestrictionState restrictions)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _restrictions = restrictions
                ?? throw new ArgumentNullException(nameof(restrictions));
        }

        public PlayerInputCommand Read()
        {
            PlayerInputCommand sourceCommand = _source.Read();

            FilterWeaponChannel(
                _restrictions.IsPrimaryAttackAllowed,
                sourceCommand.PrimaryAttackPressed,
                sourceCommand.PrimaryAttackHeld,
                sourceCommand.PrimaryAttackReleased,
                ref _primaryRequiresNeutral,
                out bool primaryPressed,
                out bool primaryHeld,
                out bool primaryReleased);

            FilterWeaponChannel(
                _restrictions.IsLaserAttackAllowed,
                sourceCommand.LaserAttackPressed,
                sourceCommand.LaserAttackHeld,
                sourceCommand.LaserAttackReleased,
                ref _laserRequiresNeutral,
                out bool laserPressed,
                out bool laserHeld,
                out bool laserReleased);

            return new PlayerInputCommand(
                sourceCommand.MoveX,
                sourceCommand.MoveY,
                sourceCommand.JumpPressed,
                sourceCommand.JumpHeld,
                _restrictions.IsDashAllowed && sourceCommand.DashPressed,
                primaryPressed,
                primaryHeld,
                primaryReleased,
                laserPressed,
                laserHeld,
                laserReleased,
                sourceCommand.HasHorizontalDirectionIntent,
                sourceCommand.HorizontalDirectionIntent);
        }

        private static void FilterWeaponChannel(
            bool isAllowed,
            bool sourcePressed,
            bool sourceHeld,
            bool sourceReleased,
            ref bool requiresNeutral,
            out bool attackPressed,
            out bool attackHeld,
            out bool attackReleased)
        {
            attackPressed = false;
            attackHeld = false;
            attackReleased = false;

            // A blocked channel outputs nothing, and its flag is rewritten on every tick, so
            // releasing the button during the block already clears it.
            if (!isAllowed)
            {
                // Release не принимается, пока канал запрещён.
                requiresNeutral = sourceHeld;
                return;
            }

            // For example, holding while blocked sets the flag, and the next allowed ticks with
            // the button still held output nothing. The tick where it is no longer held clears the
            // flag but also outputs nothing, so the release is swallowed. The following press
            // passes through.
            if (requiresNeutral)
            {
                if (!sourceHeld)
                {
                    requiresNeutral = false;
                }

                return;
            }

            // The source flags are copied unchanged only when the channel is allowed and no
            // neutral state is pending.
            attackPressed = sourcePressed;
            attackHeld = sourceHeld;
            attackReleased = sourceReleased;
        }
    }
}
