/*
 * Lists room exit conditions, with None as the zero default.
 */
namespace Raid.Gameplay.Rooms
{
    public enum RoomExitCondition
    {
        None,
        ClearRoom
    }
}
