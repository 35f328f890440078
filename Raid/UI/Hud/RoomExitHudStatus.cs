/*
 * HUD statuses of a room exit. None is zero and is the default.
 */
namespace Raid.UI.Hud
{
    public enum RoomExitHudStatus
    {
        None = 0,
        LockedByRoomClear = 1,
        ApproachRequired = 2,
        Open = 3,
        Available = 4
    }
}
