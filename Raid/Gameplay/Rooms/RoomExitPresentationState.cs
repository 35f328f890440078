/*
 * Immutable value that tells whether a room exit is shown as available.
 */
namespace Raid.Gameplay.Rooms
{
    public readonly struct RoomExitPresentationState
    {
        public RoomExitPresentationState(bool isAvailable)
        {
            IsAvailable = isAvailable;
        }

        public bool IsAvailable { get; }
    }
}
