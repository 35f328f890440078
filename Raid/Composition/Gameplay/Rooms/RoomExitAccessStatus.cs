/*
 * Access states of a room exit, each with an explicit number.
 */
namespace Raid.Composition.Gameplay.Rooms
{
    public enum RoomExitAccessStatus
    {
        None = 0,
        LockedByRoomClear = 1,
        ApproachRequired = 2,
        Open = 3,
        Available = 4
    }
}
